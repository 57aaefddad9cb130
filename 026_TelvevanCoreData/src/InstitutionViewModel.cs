/*
 * Read-side shape of an institution with its issue target, creation and optional update times and
 * display fields; no logic.
 */
using System;

namespace Telvevan.Core.Data
{
    public class InstitutionViewModel
    {
        public int ID { get; set; }
        public string InstitutionId { get; set; }
        public string IssueTo { get; set; }
        public string Title { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// A single string here, while the edit model keeps a list of strings.
        /// </summary>
        public string Devices { get; set; }
        public string ExternalCode { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime? UpdateTime { get; set; }
        public string Logo { get; set; }
        public string ImagePath { get; set; }
    }
}
