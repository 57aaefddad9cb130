/*
 * Carries the editable fields of an institution, including its device list, logo and image path,
 * with no logic.
 */
using System.Collections.Generic;

namespace Telvevan.Core.Data
{
    public class InstitutionEditModel
    {
        public int ID { get; set; }
        public string Address { get; set; }
        public string Title { get; set; }
        public string ExternalCode { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Initialized empty, so Devices is not null unless a caller sets it to null.
        /// </summary>
        public List<string> Devices { get; set; } = new List<string>();
        public string Logo { get; set; }
        public string ImagePath { get; set; }
    }
}
