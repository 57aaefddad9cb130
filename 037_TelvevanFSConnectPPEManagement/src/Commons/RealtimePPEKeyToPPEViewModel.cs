/*
 * Maps a realtime PPE key payload onto a new PPEViewModel, copying each field and turning every
 * nullable timestamp into local time so dates show in the machine's time zone.
 */
using Telvevan.Core;
using Telvevan.Core.Data.PPEModel;
using Telvevan.FSConnect.PPEManagement.Model;

namespace Telvevan.FSConnect.PPEManagement.Commons
{
    public static class RealtimePPEKeyToPPEViewModel
    {
        public static PPEViewModel ToPPEViewModel(this RealtimePPEKeyPayload realtimePPEKeyPayload)
        {
            // Passes null as the container. The ?. before each ToLocalTime keeps a missing date
            // null instead of converting it, and a UTC value such as 08:00Z becomes 16:00 on a
            // UTC+8 machine.
            var viewModel = new PPEViewModel(null)
            {
                UID = realtimePPEKeyPayload.UID,
                IssueTo = realtimePPEKeyPayload.IssueTo,
                InstitutionId = realtimePPEKeyPayload.InstitutionId,
                InstitutionName = realtimePPEKeyPayload.InstitutionName,
                VelmeTecDevice = realtimePPEKeyPayload.VelmeTecDevice,
                ExpireOn = realtimePPEKeyPayload.ExpireOn?.ToLocalTime(),
                ExamCount = realtimePPEKeyPayload.ExamCount,
                CreatedOn = realtimePPEKeyPayload.CreatedOn?.ToLocalTime(),
                RemainingTimes = realtimePPEKeyPayload.RemainingTimes,
                DeviceSystemVersion = realtimePPEKeyPayload.DeviceSystemVersion,
                FileExpireOn = realtimePPEKeyPayload.FileExpireOn?.ToLocalTime(),
                ImportedAt = realtimePPEKeyPayload.ImportedAt?.ToLocalTime(),
                Imported = realtimePPEKeyPayload.Imported,

            };

            return viewModel;
        }
    }





}
