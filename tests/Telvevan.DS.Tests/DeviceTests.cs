using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using Telvevan.Core.Data;
using Telvevan.Server.Tests;
using Xunit;

namespace Telvevan.DS.Tests
{
    /// <summary>The VelmeTec device protocol (restvelmetec/*, XML): sign-in, token check, sign-out, chunked fibx upload.</summary>
    [Collection("server")]
    public class DeviceTests
    {
        /// <summary>
        /// The namespace used by every request's root element.
        /// </summary>
        public const string Ns = "http://www.telvevan.com/hr/definition";
        private readonly ServerHost _host;
        private readonly ServerNotices _events;
        /// <summary>
        /// ServerNotices.Of sets up its listeners only on the first call in a run; later test
        /// classes get the same instance.
        /// </summary>
        public DeviceTests(ServerHost host) => (_host, _events) = (host, ServerNotices.Of(host));

        /// <summary>
        /// Matches on local name only, so the reply's namespace does not matter. First throws when
        /// no element has that name.
        /// </summary>
        public static string Value(string xml, string name) => XDocument.Parse(xml).Descendants().First(e => e.Name.LocalName == name).Value;

        public static async Task<string> SignIn(ServerHost host, string sn)
        {
            // Version 1 nests the hardware under DeviceData/Hardware and adds a Culture; the V2
            // and V3 bodies use a different layout.
            var r = await host.Device(HttpMethod.Post, "restvelmetec/V1/signin",
                $"<FibxSigninRequest xmlns='{Ns}'><DeviceData><Hardware><Model>FT502</Model><SerialNumber>{sn}</SerialNumber><SoftwareVersion>1.0</SoftwareVersion></Hardware><Culture>fr-FR</Culture></DeviceData></FibxSigninRequest>");
            // Passing the body as the message shows the server's reply when the assertion fails.
            Assert.True(r.Status == HttpStatusCode.OK, r.Body);
            return Value(r.Body, "Token");
        }

        /// <summary>
        /// Single demands exactly one row per serial number, so repeated sign-ins must update the
        /// row rather than insert a new one.
        /// </summary>
        private dynamic DeviceRow(string sn) => _host.Query<dynamic>("select * from fsconnect_device where SerialNumber = @sn", new { sn }).Single();

        [Fact]
        public async Task SignInV1V2V3_GiveANewTokenEachTime_UpsertOneUnlicensedDevice_AndGateThePolling()
        {
            // A random serial number keeps this device's row apart from others in the shared
            // database.
            var sn = "SN" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var token1 = await SignIn(_host, sn);
            var row = DeviceRow(sn);
            Assert.Equal(token1, (string)row.SigninToken);
            // DisplayName is the model followed by the serial number in parentheses, for example
            // "FT502(SNab12cd34)".
            Assert.Equal(("fr-FR", "1.0", $"FT502({sn})"), ((string)row.Culture, (string)row.SoftwareVersion, (string)row.DisplayName));
            Assert.False(Convert.ToBoolean(row.Active)); // no licence: the device is not licensed
            // The event arrives asynchronously over SignalR. Eventually polls up to 100 times, 100
            // ms apart (about 10 s), and works on a copy of the list; the following Contains
            // assertion fails if the event never arrived.
            ServerNotices.Eventually(() => _events.ServerEvents.ToList().Contains(ServerEventType.DeviceChange));
            Assert.Contains(ServerEventType.DeviceChange, _events.ServerEvents);

            var v2 = await _host.Device(HttpMethod.Post, "restvelmetec/V2/signin",
                $"<FibxSigninRequest xmlns='{Ns}'><DataVelmetec><HardwareData><Model>FT502</Model><SerialNumber>{sn}</SerialNumber><SoftwareVersion>2.0</SoftwareVersion></HardwareData></DataVelmetec></FibxSigninRequest>");
            // The V2 reply reports success and a polling value of 60.
            Assert.Equal(("true", "60"), (Value(v2.Body, "IsSignInSuccess"), Value(v2.Body, "Pooling")));
            // V3 also carries an IP address under ConfigFile, which is stored in the row's
            // IPAddress.
            var v3 = await _host.Device(HttpMethod.Post, "restvelmetec/V3/signin",
                $"<FibxSigninRequest xmlns='{Ns}'><DataVelmetec><HardwareData><Model>FT502</Model><SerialNumber>{sn}</SerialNumber><SoftwareVersion>3.0</SoftwareVersion></HardwareData>" +
                "<ConfigFile><EthernetSettings><NetworkSettings><IpAddress>10.0.0.7</IpAddress></NetworkSettings></EthernetSettings></ConfigFile></DataVelmetec></FibxSigninRequest>");
            var token3 = Value(v3.Body, "Token");
            row = DeviceRow(sn);
            Assert.Equal((token3, "3.0", "10.0.0.7"), ((string)row.SigninToken, (string)row.SoftwareVersion, (string)row.IPAddress));
            // Every sign-in issues a fresh token, so the V1, V2 and V3 tokens all differ.
            Assert.NotEqual(token1, token3);
            Assert.NotEqual(Value(v2.Body, "Token"), token3);

            // Polling accepts only the current token, sent in the Telvevan-Token header.
            var polling = await _host.Device(HttpMethod.Get, "restvelmetec/V2/polling", token: token3);
            Assert.Equal((HttpStatusCode.OK, "OK"), (polling.Status, polling.Body));
            // An unknown token gets 401 with the text "not signed".
            var unsigned = await _host.Device(HttpMethod.Post, "restvelmetec/V1/polling", "<x/>", token: Guid.NewGuid().ToString());
            Assert.Equal((HttpStatusCode.Unauthorized, "not signed"), (unsigned.Status, unsigned.Body));

            var signout = await _host.Device(HttpMethod.Post, "restvelmetec/V1/signout", $"<FibxSignoutRequest xmlns='{Ns}'><Model>FT502</Model><SerialNumber>{sn}</SerialNumber></FibxSignoutRequest>");
            Assert.Equal("true", Value(signout.Body, "IsSignOutSuccess"));
            // Signing out clears SigninToken to NULL.
            Assert.Null((string)DeviceRow(sn).SigninToken);
        }

        [Fact]
        public async Task UploadFibxChunck_JoinsThePartsInTheStagingFolder_AndRefusesANameOutsideIt()
        {
            var token = await SignIn(_host, "UP" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var name = Guid.NewGuid().ToString("N") + ".fibx";
            string Part(string file, int order, int total, byte[] bytes) =>
                $"<FibxUploadRequest xmlns='{Ns}'><FibxStream>{Convert.ToBase64String(bytes)}</FibxStream><FileName>{file}</FileName><Total>{total}</Total><Order>{order}</Order></FibxUploadRequest>";

            // Part 1 of 2 arrives first: it is stored, but the upload is not yet complete.
            var second = await _host.Device(HttpMethod.Post, "restvelmetec/V1/uploadfibxchunck", Part(name, 1, 2, new byte[] { 3, 4 }), token);
            Assert.Equal(("true", "false"), (Value(second.Body, "IsUploadSuccess"), Value(second.Body, "IsUploadCompleted")));
            // Sending part 0 completes the file even though it arrived last, so parts are joined
            // by Order, not by arrival; the V1 and V3 routes feed the same upload.
            var first = await _host.Device(HttpMethod.Post, "restvelmetec/V3/uploadfibxchunck", Part(name, 0, 2, new byte[] { 1, 2 }), token);
            Assert.Equal(("true", "true"), (Value(first.Body, "IsUploadSuccess"), Value(first.Body, "IsUploadCompleted")));
            // The joined file lies in the staging root under the given name, holding bytes 1, 2,
            // 3, 4.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(Path.Combine(_host.ServerWorkspace.StagingRoot.FullName, name)));

            // A "../" prefix would place the file in the workspace root, one level above staging;
            // the server refuses it and writes nothing there.
            var escape = await _host.Device(HttpMethod.Post, "restvelmetec/V2/uploadfibx", Part("../" + name, 0, 1, new byte[] { 9 }), token);
            Assert.Equal("false", Value(escape.Body, "IsUploadSuccess"));
            Assert.False(File.Exists(Path.Combine(_host.ServerWorkspace.Root.FullName, name)));
        }
    }
}
