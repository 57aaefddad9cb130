/*
 * Declares an empty ChannelViewModel that has only a parameterless constructor and holds no state
 * or behaviour.
 */
using Telvevan.Business.Interface;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Logging;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    public class ChannelViewModel
    {
        public ChannelViewModel()
        {

        }
    }
}
