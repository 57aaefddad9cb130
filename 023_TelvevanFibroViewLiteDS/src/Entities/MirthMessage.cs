/*
 * Message shape with the raw text, its type and a metadata block. The metadata holds the sending
 * application, id, type, event and a dictionary of extra fields, and lines up with the EmrMessage
 * and EmrMessageAdditionalField mappings.
 */
using System.Collections.Generic;

namespace Telvevan.FibroViewLite.DS.Entities
{
    public class MirthMessage
    {
        public string raw { get; set; }

        public MirthMetaDataMessage metaData { get; set; }

        public string messageType { get; set; }

    }

    public class MirthMetaDataMessage
    {
        public string sendingApplication { get; set; }

        public string messageId { get; set; }

        public string messageType { get; set; }

        public string messageEvent { get; set; }

        public Dictionary<string, string> additionalFields { get; set; }
    }
}
