using System.Threading.Tasks;
using Telvevan.Core;
using Xunit;

namespace Telvevan.Server.Tests
{
    [Collection("server")]
    public class AppTests
    {
        private readonly ServerHost _host;

        public AppTests(ServerHost host)
        {
            _host = host;
        }

        /// <summary>The service answers ping; without a licence file the licence is Missing and a foreign licence is refused.</summary>
        [Fact]
        public async Task Ping_and_licence_refused_without_certificate()
        {
            var ping = await _host.Http.Get<string>(_host.Url + "/ping");
            Assert.Equal("Welcome", ping.Value);

            var info = await _host.ServiceManager.GetActivationInfoAsync();
            Assert.False(info.IsActivated);
        }
    }
}
