/*
 * Checks the IUserService that the user management module registers, resolved from the server
 * container, against users seeded directly. InstitutionId holds comma-separated lists.
 * GetAllAccount for INST-1 must therefore match alice's "INST-1,INST-2", skip carol because
 * IsValid is 0, and not take dave's INST-12 as a prefix match.
 */
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.FSConnect.UserManagement.Services;
using Telvevan.Server.Tests;
using Xunit;

namespace Telvevan.ManagementModules.Tests
{
    /// <summary>035: the user service the module registers (the screens' other calls go to 008's UserManager routes).</summary>
    [Collection("server")]
    public class UserManagementTests
    {
        private readonly ServerHost _host;
        public UserManagementTests(ServerHost host) => _host = host;

        [Fact]
        public async Task UserService_ReadsAUserAndTheValidAccountsOfAnInstitution()
        {
            _host.Execute(@"insert into user (Account, Name, InstitutionId, IsValid) values
                ('alice', 'Alice', 'INST-1,INST-2', 1), ('bob', 'Bob', 'INST-2', 1), ('carol', 'Carol', 'INST-1', 0), ('dave', 'Dave', 'INST-12', 1)");
            var users = _host.Get<IUserService>();
            // GetUserById takes the ID as a string, so the generated ID is read back first.
            var alice = _host.Query<int>("select ID from user where Account = 'alice'").Single();

            Assert.Equal("Alice", (await users.GetUserById(alice.ToString())).Name);
            Assert.Equal(new[] { "alice" }, await users.GetAllAccount(new Institution { InstitutionId = "INST-1" }));
        }
    }
}
