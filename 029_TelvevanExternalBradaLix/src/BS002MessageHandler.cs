/*
 * Builds the BS002 message body by rendering a Razor template, read from the application's base
 * directory, against the input dictionary. It builds the headers from the dictionary's nested
 * MESSAGEDATA entry and a header file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Telvevan.FsConnect.OpenAPI.Connectivity;
using Newtonsoft.Json;
using RazorEngine;
using RazorEngine.Templating;

namespace Telvevan.External.BradaLix
{
    public partial class BS002MessageHandler : IMessageHandler
    {
        public string Id => "EC1D8DA9-2806-431B-80C7-AA4997A90CC9";

        public string DisplayName => "BS002 检查申请";

        public string Build(IDictionary<string, object> dic)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"External/Templates/BS002_Template.cshtml");
            var template = File.ReadAllText(path);

            // Round-tripping through JSON turns the dictionary into a Json.NET object, which is
            // passed as the template model.
            object model = JsonConvert.DeserializeObject(JsonConvert.SerializeObject(dic));

            // This Id is the template cache key, so later calls reuse the first compiled template.
            return Engine.Razor.RunCompile(template, this.Id, model.GetType(), model);
        }

        public IDictionary<string, string> BuildHeaders(IDictionary<string, object> dic)
        {
            object messageData;
            dic.TryGetValue("MESSAGEDATA", out messageData);
            // A missing key and a value that is not a dictionary both end up null here, so both
            // cases throw.
            IDictionary<string, object> data = messageData as IDictionary<string, object>;
            if (data == null)
            {
                throw new Exception("MESSAGEDATA not exists or is null in parameter dictionary");
            }
            string headerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "External/Headers/BS002_Headers.header");
            return MessageHeaderBuilder.Build(data, headerPath);
        }
    }
}
