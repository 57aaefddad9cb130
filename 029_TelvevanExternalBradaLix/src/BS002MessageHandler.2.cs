using Telvevan.FsConnect.OpenAPI.Connectivity;

namespace Telvevan.External.BradaLix {
    public partial class BS002MessageHandler : IMessageHandler {
        public BS002MessageHandler() { }        
    }    
}
