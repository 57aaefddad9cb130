using Telvevan.FsConnect.OpenAPI.Connectivity;
using Newtonsoft.Json;
using RazorEngine;
using RazorEngine.Templating;
using System;
using System.Collections.Generic;
using System.IO;

namespace Telvevan.External.BradaLix
{
    public partial class BS320MessageHandler : IMessageHandler
    {
        public string Id
        {
            get
            {
                return "BS320";
            }
        }

        private string GenerateXML(IDictionary<string, object> dic)
        {
            var templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "External/Templates/BS320_Template.cshtml");
            string template = File.ReadAllText(templatePath);

            // The JSON round trip turns the dictionary into a JObject, so the template gets one
            // object holding every field.
            object model = JsonConvert.DeserializeObject(JsonConvert.SerializeObject(dic));

            // Id is the cache key, so the template compiled first keeps being used for the rest of
            // the process.
            return Engine.Razor.RunCompile(template, this.Id, model.GetType(), model, (DynamicViewBag)null);
        }
    }
}
