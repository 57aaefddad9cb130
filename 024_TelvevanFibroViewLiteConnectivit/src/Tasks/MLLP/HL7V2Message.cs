/*
 * Plain data classes for one HL7 v2 message: the message as raw bytes, text and JSON, its header
 * and acknowledgment fields, and a parameter dictionary. They hold no logic, and every member is a
 * settable property.
 */
namespace Telvevan.FibroViewLite.Connectivity.Tasks.MLLP
{
    using Newtonsoft.Json;
    using System;

    public class HL7V2Message
    {
        public HL7V2MessageHeader MessageHeader { get; set; }

        public HL7V2MessageAcknowledgment MessageAcknowledgment { get; set; }

        public string TextMessage { get; set; }

        public Byte[] SourceBuffer { get; set; }

        public String JsonMessage { get; set; }

        public HL7V2ParameterDictionary Parameters { get; set; }
    }

    /// <summary>
    /// Header values are kept as strings, one property per header field, with no parsing or
    /// validation here.
    /// </summary>
    public class HL7V2MessageHeader
    {
        public string EncodingCharacters { get; set; }
        public string SendingApplication { get; set; }
        public string SendingFacility { get; set; }
        public string ReceivingApplication { get; set; }
        public string ReceivingFacility { get; set; }
        public string DateTimeOfMessage { get; set; }
        public string Security { get; set; }
        public string MessageType { get; set; }
        public string MessageControlID { get; set; }
        public string ProcessingID { get; set; }
        public string VersionID { get; set; }

        public string MSH { get; set; }
    }

    /// <summary>
    /// Acknowledgment fields are likewise plain strings that this class does not check.
    /// </summary>
    public class HL7V2MessageAcknowledgment
    {
        public string AcknowledgmentCode { get; set; }
        public string MessageControlID { get; set; }
        public string TextMessage { get; set; }
        public string ExpectedSequenceNumber { get; set; }
        public string DelayedAcknowledgmentType { get; set; }
        public string ErrorCondition { get; set; }
        public string MSA { get; set; }
    }
}
