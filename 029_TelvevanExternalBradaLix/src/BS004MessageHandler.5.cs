using System.Dynamic;
using System.Timers;
using Telvevan.FsConnect.OpenAPI;
using Telvevan.FsConnect.OpenAPI.Connectivity;
using Telvevan.FsConnect.OpenAPI.Util;
using Telvevan.FsConnect.OpenAPI.XmlHL7;
using Telvevan.FsConnect.OpenAPI.XmlHL7.Builders;
using Telvevan.FsConnect.OpenAPI.XmlHL7.QueryBuilders;
using Newtonsoft.Json;
using RazorEngine;
using RazorEngine.Templating;
using Attachment = Telvevan.FsConnect.OpenAPI.XmlHL7.Attachment;
using Timer = System.Timers.Timer;


namespace Telvevan.External.BradaLix
{
    public partial class BS004MessageHandler :IMessageHandler
    {
        #region Constructor
        /// <summary>
        /// Does nothing. Declaring it keeps a public parameterless constructor available even if
        /// other constructors are added later.
        /// </summary>
        public BS004MessageHandler()
        {
           
        }
       
        #endregion
    }

   
}
