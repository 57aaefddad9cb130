/*
 * Holds a probe record with its model, serial number and calibration state. CalibrationDate may be
 * null, while UpdatedAt always holds a value, DateTimeOffset.MinValue if it is never set.
 */
using System;


namespace Telvevan.FibroViewLite.Connectivity.Model
{
    public class Probe
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Model { get; set; }

        public string SerialNumber { get; set; }

        public string CalibrationStatus { get; set; }

        public DateTimeOffset? CalibrationDate { get; set; }

        public DateTimeOffset UpdatedAt { get; set; }

        public string UpdatedBy { get; set; }

    }
}
