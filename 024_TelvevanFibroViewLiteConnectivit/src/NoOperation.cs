/*
 * Inbound listener and outbound processor that does no transport work. Its only effect is in
 * Process: for a non-empty HL7 v2 raw message, it converts the text to JSON, deserializes that
 * into a string-keyed dictionary and stores it as the message's Data. Start, Stop and Dispose are
 * empty, and RunOnce only yields.
 */
using Telvevan.Core.Connectivity;
using Telvevan.FibroViewLite.Connectivity.Tasks.MLLP;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Connectivity
{
  internal class NoOperation : IOutBoundProcessor, IInBoundListener
  {
    public string Name => "NoOperation";

    /// <summary>
    /// Both Type properties return the zero value of their enum.
    /// </summary>
    public OutBoundMethod Type => 0;

    InBoundMethod IInBoundListener.Type => 0;

    public void Dispose()
    {
    }

    public object GetSetting()
    {
      return new object();
    }

    public async Task Process(ChannelContext context, JobMessage message)
    {
      // Messages of any other content type, or with empty raw text, leave Data unchanged.
      if (!string.IsNullOrEmpty(message.RawMessage) && message.RawContentType == ContentTypes.HL7V2)
      {
        HL7V2ParameterDictionary paras;
        var json = HL7V2MessageHelper.ToJson(message.RawMessage, out paras);
        var data = JsonConvert.DeserializeObject<IDictionary<string, object>>(json);
        message.Data = new MessageData(data);
      }
    }

    public async Task RunOnce(ChannelContext context, JobMessage message)
    {
      await Task.Yield();
    }

    public void Start(ChannelContext context)
    {
    }

    public void Stop()
    {
    }
  }
}
