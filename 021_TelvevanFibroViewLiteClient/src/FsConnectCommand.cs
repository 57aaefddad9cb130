/*
 * Carries one command with its exam, patient, worklist and channel identifiers. The constructor
 * takes the user from the supplied extended properties, and ToString gives a one-line summary for
 * output.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using System;

namespace Telvevan.FibroViewLite.Client
{
    public class FsConnectCommand
    {
        public CommandType Type { get; set; }

        public string CommandName{ get; set; }

        public object Parameter { get; set; }

        public string ExamUid { get; set; }

        public string PatientUid { get; set; }

        public string WorklistId { get; set; }


        public int ChannelId { get; set; }

        public UserInfo UserInfo { get; set; }

        public ExtendProperty ExtendAdditional { get; set; }

        /// <summary>
        /// With null, both ExtendAdditional and UserInfo stay null. UserInfo is copied once here,
        /// so later changes to ExtendAdditional do not update it.
        /// </summary>
        public FsConnectCommand(ExtendProperty extendAdditional)
        {
            if(extendAdditional!=null)
            {
                this.ExtendAdditional = extendAdditional;
                this.UserInfo = extendAdditional.User;
            }
        }

        public override string ToString()
        {
            // WorklistId, Parameter and the user are left out, and a null ExamUid prints as
            // "ExamUid:" with nothing after it.
            return $"{Type},{CommandName},ExamUid:{ExamUid},PatientUid:{PatientUid},ChannelId:{ChannelId}";
        }


    }
}
