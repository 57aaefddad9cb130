/*
 * Renders the BS004 XML by running a Razor template file over a dictionary of values.
 */
using Telvevan.FsConnect.OpenAPI.Connectivity;
using Newtonsoft.Json;
using RazorEngine;
using RazorEngine.Templating;
using System;
using System.Collections.Generic;
using System.IO;

namespace Telvevan.External.BradaLix
{
	public partial class BS004MessageHandler : IMessageHandler
	{
		private string GenerateXML(IDictionary<string, object> dic)
		{
			string template = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "External/Templates/BS004_Template.cshtml"));
			// The JSON round trip turns the dictionary into a JObject the template can read
			// dynamically.
			object model = JsonConvert.DeserializeObject(JsonConvert.SerializeObject(dic));
			// The compiled template is cached under the key Id and reused on later calls.
			return Engine.Razor.RunCompile(template, Id, model.GetType(), model, null);
		}
	}
}
