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
            Assert.Equal((int)Telvevan.Core.Licensing.LicenseStatus.Missing, (int)info.Status);

            // A signed licence cannot be checked without the issuer's certificate: it is refused and not stored.
            var licence = "{\"Data\":\"e30=\",\"Signature\":\"AAAA\"}";
            var applied = await _host.Http.Post<ActivationInfo>(_host.Url + "/setlicense", new System.Net.Http.StringContent(licence));
            Assert.NotEqual(ActivationStatus.VALID, applied.Value.Status);
            Assert.False(System.IO.File.Exists(System.IO.Path.Combine(_host.ServerWorkspace.ConfigRoot.FullName, "License.lic")));
        }
    }
}
