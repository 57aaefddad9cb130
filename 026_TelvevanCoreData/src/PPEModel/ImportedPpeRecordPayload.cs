/*
 * A MessagePack record of the PPE keys that one device, named by serial number, has imported, with
 * each key id mapped to a DateTime.
 */
using MsgPack.Serialization;
using System;
using System.Collections.Generic;

namespace Telvevan.Core.Data.PPEModel
{
    public class ImportedPpeRecordPayload
    {
        [MessagePackMember(0)]
        public string DeviceSN { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so a new record never holds a null map.
        /// </summary>
        [MessagePackMember(1)]
        public Dictionary<string, DateTime> ImportedPpeKeys { get; set; } = new Dictionary<string, DateTime>();
    }
}
