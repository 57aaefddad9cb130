/*
 * Turns a parameter dictionary into an XML message body through GetObject and GenerateXML, and
 * builds headers from the nested MESSAGEDATA dictionary and a header file.
 */
using Telvevan.FsConnect.OpenAPI.Connectivity;
using RazorEngine;
using RazorEngine.Templating;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;

namespace Telvevan.External.BradaLix
{
    public partial class BS004MessageHandler : IMessageHandler
    {
        public string Id
        {
            get { return "83FE6EC9-ABFD-41AD-A83C-A2A7AEA081EA"; }
        }
        public string DisplayName
        {
            get { return "BS004 医嘱执行状态"; }
        }

        public string Build(IDictionary<string, object> dic)
        {
            return GenerateXML(GetObject(dic));
        }

        public IDictionary<string, string> BuildHeaders(IDictionary<string, object> dic)
        {
            object messageData;
            // A missing key leaves messageData null, so a missing key, a null value and a
            // non-dictionary value all lead to the exception below.
            dic.TryGetValue("MESSAGEDATA", out messageData);
            IDictionary<string, object> data = messageData as IDictionary<string, object>;
            if (data == null)
            {
                throw new Exception("MESSAGEDATA not exists or is null in parameter dictionary");
            }
            // The header file is located relative to the application base directory, not the
            // current working directory.
            string headerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "External/Headers/BS004_Headers.header");
            return MessageHeaderBuilder.Build(data, headerPath);
        }
    }
}
