// Stand-in for IBM MQ's .NET client (IBM.WMQ): the constants the code uses, with IBM MQ's values.
namespace IBM.WMQ
{
    public class MQC
    {
        public const string MQFMT_STRING = "MQSTR   ";
        public const string MQFMT_NONE = "        ";
        public const int MQEI_UNLIMITED = -1;

        public const int MQCC_OK = 0;
        public const int MQCC_WARNING = 1;
        public const int MQCC_FAILED = 2;

        public const int MQRC_NONE = 0;
        public const int MQRC_HCONN_ERROR = 2018;
        public const int MQRC_NO_MSG_AVAILABLE = 2033;
        public const int MQRC_NOT_OPEN_FOR_INPUT = 2037;
        public const int MQRC_NOT_OPEN_FOR_INQUIRE = 2038;
        public const int MQRC_NOT_OPEN_FOR_OUTPUT = 2039;
        public const int MQRC_Q_MGR_NAME_ERROR = 2058;
        public const int MQRC_OBJECT_NAME_ERROR = 2152;
        public const int MQRC_HOST_NOT_AVAILABLE = 2538;

        public const int MQOO_INPUT_AS_Q_DEF = 0x00000001;
        public const int MQOO_INPUT_SHARED = 0x00000002;
        public const int MQOO_INPUT_EXCLUSIVE = 0x00000004;
        public const int MQOO_BROWSE = 0x00000008;
        public const int MQOO_OUTPUT = 0x00000010;
        public const int MQOO_INQUIRE = 0x00000020;
        public const int MQOO_SET = 0x00000040;
        public const int MQOO_SAVE_ALL_CONTEXT = 0x00000080;
        public const int MQOO_PASS_IDENTITY_CONTEXT = 0x00000100;
        public const int MQOO_PASS_ALL_CONTEXT = 0x00000200;
        public const int MQOO_FAIL_IF_QUIESCING = 0x00002000;

        /// <summary>
        /// Not an IBM MQ constant: this stub's own mask of the three input open options.
        /// MQQueue.Get needs at least one of them set.
        /// </summary>
        internal const int InputOptions = MQOO_INPUT_AS_Q_DEF | MQOO_INPUT_SHARED | MQOO_INPUT_EXCLUSIVE;
    }

    public class MQConstants : MQC
    {
    }
}
