/*
 * Enums classifying MLLP messages as send, receive or log, and by client or server side.
 */
namespace HL7Plugins
{
	public enum MLLPMessageType
	{
		Send,
		Receive,
		Log
	}

	public enum MLLPMessageSource
	{
		Client,
		Server
	}
}
