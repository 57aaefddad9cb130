/*
 * Supplies the parameterless constructor for a partial message handler class that implements
 * IMessageHandler.
 */
using System.Dynamic;
using System.Timers;
using Telvevan.FsConnect.OpenAPI.Connectivity;
using Newtonsoft.Json;
using RazorEngine;
using RazorEngine.Templating;
using Timer = System.Timers.Timer;


namespace Telvevan.External.BradaLix
{
    public partial class BS004MessageHandler :IMessageHandler
    {
        #region Constructor
        /// <summary>
        /// Performs no initialization, so every field keeps its declared initial value after
        /// construction.
        /// </summary>
        public BS004MessageHandler()
        {
           
        }
       
        #endregion
    }

   
}
