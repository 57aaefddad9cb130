/*
 * Builds the body and headers of an outgoing message from one parameter dictionary: Build converts
 * the dictionary through GetObject and renders it with GenerateXML, while BuildHeaders fills a
 * header template file from the nested MESSAGEDATA dictionary.
 */
using System;
using System.Collections.Generic;
using Telvevan.FsConnect.OpenAPI.Connectivity;
using System.IO;
using System.Dynamic;
using RazorEngine;
using RazorEngine.Templating;
using Newtonsoft.Json;

namespace Telvevan.External.BradaLix
{
    public partial class BS320MessageHandler : IMessageHandler
    {
        public string Id
        {
            get { return "F94218B5-2A2F-4934-AA6A-92F44D2EB4C3"; }
        }

        public string DisplayName
        {
            get { return "BS320 检查报告"; }
        }

        public string Build(IDictionary<string, object> dic)
        {
            return GenerateXML(GetObject(dic));
        }

        public IDictionary<string, string> BuildHeaders(IDictionary<string, object> dic)
        {
            // If the value is not an IDictionary<string, object>, the as cast also gives null and
            // reaches the exception below.
            var messageData = dic["MESSAGEDATA"] as IDictionary<string, object>;
            if (messageData == null)
            {
                throw new Exception("MESSAGEDATA not exists or is null in parameter dictionary");
            }

            // The path is resolved from the application base directory, not the current working
            // directory.
            var headerTemplateFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"External/Headers/BS320_Headers.header");
            return MessageHeaderBuilder.Build(messageData, headerTemplateFile);
        }
    }
}
