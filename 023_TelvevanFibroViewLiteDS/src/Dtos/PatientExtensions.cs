/*
 * Copies a transfer-model patient into the core Patient type. It fills a new Patient, or
 * overwrites fields on the one passed in, and returns it.
 */
using System;
using Telvevan.FibroViewLite.DS.Entities;

namespace Telvevan.FibroViewLite.DS.Dtos
{
    public static class PatientExtensions
    {
        public static Telvevan.Core.Data.Patient ToPatient(this TransfertModelPatient p, Telvevan.Core.Data.Patient patient = null)
        {
            patient = patient ?? new Telvevan.Core.Data.Patient();
            // Example: if DsPatientUid is null and DicomPatientUid is "d", the result is "d". Uid
            // is used only when both are null.
            patient.DsPatientUid = p.DsPatientUid ?? p.DicomPatientUid ?? p.Uid;
            patient.DicomAeTitle = p.DicomAeTitle;
            patient.DicomPatientUid = p.DicomPatientUid;
            patient.LastName = p.LastName;
            patient.FirstName = p.Name;
            // A null Origin formats as an empty string, not null.
            patient.Origin = string.Format("{0}", p.Origin);

            // Matches by enum name. A null Gender gives an empty string, TryParse fails, and any
            // Gender already on the target stays unchanged.
            if (Enum.TryParse<Telvevan.Core.Data.Gender>(p.Gender.ToString(), out Telvevan.Core.Data.Gender gen))
            {
                patient.Gender = gen;
            }
            patient.Doctor = p.Doctor?.Name;
            patient.DateOfBirth = p.Born;
            patient.Code = p.Code;
            return patient;
        }
    }
}
