/*
 * Carries one command with the exam, patient, worklist, channel, user and record identifiers it
 * applies to, plus an optional extension object whose user becomes the command's UserInfo.
 */
using System;

namespace Telvevan.Core
{
    public class FsConnectCommand
    {

        public CommandType Type { get; set; }
        public string CommandName { get; set; }
        public object Parameter { get; set; }
        public string ExamUid { get; set; }
        public string PatientUid { get; set; }
        public string WorklistId { get; set; }
        public int ChannelId { get; set; }

        public UserInfo UserInfo { get; set; }
        public int RecordId { get; set; }

        public bool IsQuartz { get; set; }

        public ExtendProperty ExtendAdditional { get; set; }

        public FsConnectCommand()
        {
        }

        /// <summary>
        /// With null, every property keeps its default; otherwise UserInfo is taken from
        /// extendAdditional.User, so both refer to the same user.
        /// </summary>
        public FsConnectCommand(ExtendProperty extendAdditional)
        {
            if (extendAdditional != null)
            {
                this.ExtendAdditional = extendAdditional;
                this.UserInfo = extendAdditional.User;
            }
        }

        public override string ToString()
        {
            // Example: CommandName "Open", ExamUid "E1", PatientUid "P1", ChannelId 2 gives
            // "<Type>,Open,ExamUid:E1,PatientUid:P1,ChannelId:2"; the other properties are left
            // out.
            return $"{Type},{CommandName},ExamUid:{ExamUid},PatientUid:{PatientUid},ChannelId:{ChannelId}";
        }
    }
}
