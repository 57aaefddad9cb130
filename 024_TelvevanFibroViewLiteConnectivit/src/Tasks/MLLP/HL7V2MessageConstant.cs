/*
 * Fixed byte markers for message framing and the characters used to split HL7 v2 text, shared as
 * static readonly values.
 */
namespace Telvevan.FibroViewLite.Connectivity.Tasks.MLLP
{
    using System;

    public class HL7V2MessageConstant
    {

        //消息头   Start Block
        public static readonly Byte[] BeginBytes = new Byte[] { 0x0B };
        // 段分隔符 Segment terminator即<CR> 回车符
        public static readonly Byte[] LineBytes = new Byte[] { 0x0D };
        // 尾部 End Block即<FS><CR>
        public static readonly Byte[] EndBytes = new Byte[] { 0x1C, 0x0D };

        /// <summary>
        /// The separators are fixed here and do not depend on any EncodingCharacters value a
        /// message header carries.
        /// </summary>
        public static readonly char FieldSeparator = '|';
        public static readonly char RepetitionSeparator = '~';
        public static readonly char ComponentSeparator = '^';
        public static readonly char SubComponentSeparator = '&';
        public static readonly char NamingSeparator = '_';
    }
}
