/*
 * Patient block of a MirthWorkList. born is a non-nullable DateTime, unlike
 * TransfertModelPatient.Born, so an unset value stays DateTime.MinValue.
 */
using System;

namespace Telvevan.FibroViewLite.DS.Entities
{
    public class MirthPatient
    {
        public string pidPatient { get; set; }
        public string givenName { get; set; }

        public string lastName { get; set; }

        public DateTime born { get; set; }

        public PatientCivility civility { get; set; }

        public PatientGender gender { get; set; }

        public MirthDoctor doctor { get; set; }

    }

}
