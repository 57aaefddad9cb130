/*
 * Splits framed messages out of a received byte buffer, reads the header and acknowledgment
 * segments of HL7 v2 text, builds an acknowledgment reply, and frames outgoing text as bytes. A
 * received message usually takes this path: FindHL7Message extracts the framed bytes,
 * GetMessageHeader reads the header from the decoded text, GetAckMessage builds a reply from that
 * header, and GetHL7MessageBytes wraps the reply in begin and end markers. ToJson flattens every
 * segment down to subcomponents under positional keys. It fills a JSON object and an
 * HL7V2ParameterDictionary with the same keys, and that dictionary returns null for a missing key
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;

namespace Telvevan.FibroViewLite.Connectivity.Tasks.MLLP
{
    /// <summary>
    /// Holds only static members and keeps no state between calls, so callers must carry any
    /// unconsumed buffer bytes themselves.
    /// </summary>
    internal class HL7V2MessageHelper
    {
        /// <summary>
        /// Looks for one framed message anywhere in the buffer. Both markers are searched
        /// independently, so an end marker that appears before the begin marker yields false and
        /// leaves both outputs null. Bytes before the begin marker are not returned in remaining.
        /// </summary>
        public static bool FindHL7Message(List<byte> bytesBuffer, out byte[] message, out byte[] remaining)
        {
            int beginIndex;

            bool hasBegin = HL7V2ByteHelper.SearchBytes(bytesBuffer, HL7V2MessageConstant.BeginBytes, out beginIndex);
            int endIndex;
            bool hasEnd = HL7V2ByteHelper.SearchBytes(bytesBuffer, HL7V2MessageConstant.EndBytes, out endIndex);

            // The end marker must come after the begin marker. If the begin marker were one byte
            // at index 0 and the end marker sat at index 10, the message would be bytes 1 to 9 and
            // the remaining bytes would start at index 10 plus the end marker length.
            if (hasBegin && hasEnd && (endIndex > beginIndex))
            {
                // Get message.
                int messageStartIndex = beginIndex + HL7V2MessageConstant.BeginBytes.Length;
                int messageLength = endIndex - messageStartIndex;
                message = HL7V2ByteHelper.CopyBytes(bytesBuffer, messageStartIndex, messageLength);

                // Get remaining data.
                int remainingStartIndex = endIndex + HL7V2MessageConstant.EndBytes.Length;
                // When the end marker closes the buffer, this is zero and remaining is an empty
                // array, not null.
                int remainingLength = bytesBuffer.Count - remainingStartIndex;
                remaining = HL7V2ByteHelper.CopyBytes(bytesBuffer, remainingStartIndex, remainingLength);

                return true;
            }
            message = null;
            remaining = null;
            return false;
        }

        /// <summary>
        /// Splits on carriage returns only and takes the first line that starts with MSH, ignoring
        /// case; it returns null when no such line exists. The segment name sits at items[0], so
        /// the encoding characters are at index 1 and each later field follows in order. GetItem
        /// turns any field missing from a short header into null rather than an exception.
        /// </summary>
        public static HL7V2MessageHeader GetMessageHeader(string hl7Message)
        {
            string[] lines = hl7Message.Split('\r');
            string msh = string.Empty;

            foreach (string line in lines)
            {
                if (line.StartsWith("MSH", StringComparison.OrdinalIgnoreCase))
                {
                    msh = line;
                    break;
                }
            }

            if (string.IsNullOrEmpty(msh))
            {
                return null;
            }

            string[] items = msh.Split(HL7V2MessageConstant.FieldSeparator);

            return new HL7V2MessageHeader
            {
                EncodingCharacters = GetItem(items, 1),
                SendingApplication = GetItem(items, 2),
                SendingFacility = GetItem(items, 3),
                ReceivingApplication = GetItem(items, 4),
                ReceivingFacility = GetItem(items, 5),
                DateTimeOfMessage = GetItem(items, 6),
                Security = GetItem(items, 7),
                MessageType = GetItem(items, 8),
                MessageControlID = GetItem(items, 9),
                ProcessingID = GetItem(items, 10),
                VersionID = GetItem(items, 11),
                MSH = msh
            };
        }

        /// <summary>
        /// Works the same way as GetMessageHeader for the first MSA line. Fields 3 to 6 use inline
        /// length checks that behave like GetItem, so missing trailing fields come back as null.
        /// </summary>
        public static HL7V2MessageAcknowledgment GetMessageAcknowledgment(string hl7Message)
        {
            string[] lines = hl7Message.Split('\r');
            string msa = string.Empty;

            foreach (string line in lines)
            {
                if (line.StartsWith("MSA", StringComparison.OrdinalIgnoreCase))
                {
                    msa = line;
                    break;
                }
            }

            if (string.IsNullOrEmpty(msa))
            {
                return null;
            }

            string[] items = msa.Split(HL7V2MessageConstant.FieldSeparator);

            return new HL7V2MessageAcknowledgment
            {
                AcknowledgmentCode = GetItem(items, 1),
                MessageControlID = GetItem(items, 2),
                TextMessage = items.Length > 3 ? items[3] : null,
                ExpectedSequenceNumber = items.Length > 4 ? items[4] : null,
                DelayedAcknowledgmentType = items.Length > 5 ? items[5] : null,
                ErrorCondition = items.Length > 6 ? items[6] : null,
                MSA = msa
            };
        }

        /// <summary>
        /// Builds the reply by swapping direction: the incoming receiving application becomes the
        /// sender, and the incoming sender becomes the receiver. The sending facility is a fixed
        /// literal, the timestamp is local time, the control ID is a new GUID, and the MSA line
        /// accepts with AA while echoing the original control ID. AppendLine ends lines with
        /// Environment.NewLine rather than a bare carriage return. GetHL7MessageBytes splits on
        /// both characters, so passing the reply through it gives the framed line separators. A
        /// null header throws when its first property is read.
        /// </summary>
        public static string GetAckMessage(HL7V2MessageHeader hl7MessageHeader)
        {
            string sendingApplication = hl7MessageHeader.ReceivingApplication;

            string dateTimeOfMessage = DateTime.Now.ToString("yyyyMMddHHmmss");
            string messageControlID = Guid.NewGuid().ToString();
           
            string processingID = hl7MessageHeader.ProcessingID;
            string versionID = hl7MessageHeader.VersionID;

            string receivingApplication = hl7MessageHeader.SendingApplication;
            string receivingFacility = hl7MessageHeader.SendingFacility;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"MSH|^~\\&|{sendingApplication}|VelmeTec|{receivingApplication}|{receivingFacility}|{dateTimeOfMessage}||ACK|{messageControlID}|{processingID}|{versionID}");
            sb.AppendLine($"MSA|AA|{ hl7MessageHeader.MessageControlID}");
            return sb.ToString();
        }

        /// <summary>
        /// A null message is treated as empty, which yields only the begin and end markers. Lines
        /// are encoded as UTF-8.
        /// </summary>
        public static byte[] GetHL7MessageBytes(string hl7Message)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                hl7Message = hl7Message ?? string.Empty;

                ms.Write(HL7V2MessageConstant.BeginBytes, 0, HL7V2MessageConstant.BeginBytes.Length);
                // Splitting on both CR and LF and dropping empty entries makes CRLF endings and
                // blank lines collapse. For example, "A\r\nB\r\n" becomes begin marker, A, line
                // bytes, B, end marker, with no separator after the last line.
                string[] hl7Lines = hl7Message.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < hl7Lines.Length; i++)
                {
                    string hl7Line = hl7Lines[i];
                    byte[] hl7Bytes = Encoding.UTF8.GetBytes(hl7Line);
                    ms.Write(hl7Bytes, 0, hl7Bytes.Length);
                    if (i != (hl7Lines.Length - 1))
                    {
                        ms.Write(HL7V2MessageConstant.LineBytes, 0, HL7V2MessageConstant.LineBytes.Length);
                    }
                }
                ms.Write(HL7V2MessageConstant.EndBytes, 0, HL7V2MessageConstant.EndBytes.Length);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Throws ArgumentException for null or empty input before parameters is created. Each
        /// subcomponent value is written into both outputs under the same key.
        /// </summary>
        public static string ToJson(string hl7Message, out HL7V2ParameterDictionary parameters)
        {
            if (string.IsNullOrEmpty(hl7Message))
            {
                throw new ArgumentException(nameof(hl7Message));
            }

            parameters = new HL7V2ParameterDictionary();

            var dictionary = new Dictionary<string, object>();

            // Segments are split on carriage returns only. Empty pieces are skipped, and Trim
            // below strips any stray line feeds or spaces around a segment.
            string[] segments = hl7Message.Split(new char[] { '\r' });

            var segmentIndexes = new Dictionary<string, int>();

            foreach (string segmentLine in segments)
            {
                if (!string.IsNullOrEmpty(segmentLine))
                {
                    string[] fields = GetFields(segmentLine.Trim());
                    string name = fields[0];
                    // Counts how often each segment name has appeared, so the first OBX gets index
                    // 1 and the second gets index 2. Repeated segments therefore get distinct keys
                    // instead of overwriting each other.
                    if (!segmentIndexes.ContainsKey(name))
                    {
                        segmentIndexes.Add(name, 0);
                    }
                    segmentIndexes[name] += 1;

                    int segmentIndex = segmentIndexes[name];
                    string key = $"{name}{HL7V2MessageConstant.NamingSeparator}{segmentIndex}";
                    // Starts at 1 because fields[0] is the segment name. For MSH, F1 is the
                    // encoding characters field, so header numbering here runs one behind the
                    // usual MSH field numbers.
                    for (int i = 1; i < fields.Length; i++)
                    {
                        string fieldKey = $"{key}{HL7V2MessageConstant.NamingSeparator}F{i}";
                        string field = fields[i];
                        // Skips the literal encoding characters so they are not split by their own
                        // separators. The F number is still used up, so later fields keep their
                        // positions.
                        if (field == "^~\\&")
                        {
                            continue;
                        }

                        string[] repetitions = GetRepetitions(field);
                        for (int j = 0; j < repetitions.Length; j++)
                        {
                            string repetitionKey = $"{fieldKey}{HL7V2MessageConstant.NamingSeparator}R{j + 1}";
                            string repetition = repetitions[j];
                            string[] components = GetComponents(repetition);
                            for (int k = 0; k < components.Length; k++)
                            {
                                string componentKey = $"{repetitionKey}{HL7V2MessageConstant.NamingSeparator}C{k + 1}";
                                string component = components[k];
                                string[] subComponents = GetSubComponents(component);
                                for (int l = 0; l < subComponents.Length; l++)
                                {
                                    // A full key joins each part with NamingSeparator. For
                                    // example, the second OBX segment, field 5, first repetition,
                                    // second component, first subcomponent becomes OBX, 2, F5, R1,
                                    // C2, S1 in that order.
                                    string subComponentKey = $"{componentKey}{HL7V2MessageConstant.NamingSeparator}S{l + 1}";
                                    string subComponent = subComponents[l];
                                    dictionary[subComponentKey] = subComponent;
                                    parameters[subComponentKey] = subComponent;
                                }
                            }
                        }
                    }
                }
            }

            // The raw text appears only in the JSON, not in parameters.
            dictionary["Message"] = hl7Message;

            return JsonConvert.SerializeObject(dictionary, Formatting.Indented);
        }

        /// <summary>
        /// Returns null for an index past the end, so short segments never throw.
        /// </summary>
        private static string GetItem(string[] items, int index)
        {
            return items.Length > index ? items[index] : null;
        }

        private static string[] GetFields(string segment)
        {
            return segment.Split(HL7V2MessageConstant.FieldSeparator);
        }

        private static string[] GetRepetitions(string field)
        {
            return field.Split(HL7V2MessageConstant.RepetitionSeparator);
        }

        private static string[] GetComponents(string repetition)
        {
            return repetition.Split(HL7V2MessageConstant.ComponentSeparator);
        }

        private static string[] GetSubComponents(string component)
        {
            return component.Split(HL7V2MessageConstant.SubComponentSeparator);
        }
    }

    /// <summary>
    /// The protected constructor takes SerializationInfo, which lets the serialization
    /// infrastructure rebuild the dictionary through the base Dictionary constructor.
    /// </summary>
    [Serializable]
    public class HL7V2ParameterDictionary : Dictionary<string, string>
    {
        public HL7V2ParameterDictionary() : base()
        {

        }

        protected HL7V2ParameterDictionary(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {

        }

        /// <summary>
        /// This indexer hides the base one only when the object is used as
        /// HL7V2ParameterDictionary; a missing key returns null instead of throwing
        /// KeyNotFoundException. Through a Dictionary or IDictionary reference the base indexer
        /// still throws. A null key still throws in ContainsKey. The setter adds a key or
        /// overwrites it.
        /// </summary>
        public new string this[string key]
        {
            get
            {
                if (ContainsKey(key))
                {
                    return base[key];
                }
                return null;
            }
            set
            {
                base[key] = value;
            }
        }
    }
}
