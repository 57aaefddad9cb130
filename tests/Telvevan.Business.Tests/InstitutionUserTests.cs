/*
 * Tests for institutions, institution images, users and user-to-institution links, run against one
 * shared BusinessHost fixture. Each test resolves its services through the host, seeds rows with
 * raw SQL where a service cannot create them, reads generated IDs back by query, then checks
 * results through the same services. Distinct institution ids per test keep each test's lookups on
 * its own rows. Some checks read host state directly: the content root for saved files and the
 * recorded server events.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Data;
using Telvevan.FibroViewLite.Service;
using Xunit;

namespace Telvevan.Business.Tests
{
    /// <summary>Institutions and their images, users and the user/institution links.</summary>
    public class InstitutionUserTests : IClassFixture<BusinessHost>
    {
        private readonly BusinessHost _host;
        public InstitutionUserTests(BusinessHost host) => _host = host;

        /// <summary>
        /// IssueTo is "Clinic " plus the id, which lets the name filter "Clinic NEW" match both
        /// NEW-A and NEW-B.
        /// </summary>
        private static Institution NewInstitution(string id) => new Institution { InstitutionId = id, IssueTo = "Clinic " + id, Title = id, Address = "Street 1" };

        /// <summary>Institutions added as the institution route adds them (no licence import, so no serial numbers): a new
        /// list leaves the previous institutions inactive, and no device is licensed.</summary>
        [Fact]
        public async Task AddedInstitutions_ReplaceThePreviousOnes_AndPageWithTheirState()
        {
            var institutions = _host.Get<IInstitutionBIService>();
            // Two separate Add calls: the test expects the second list to replace the first, so
            // Query returns only NEW-B while pagination still lists NEW-A as inactive.
            await institutions.Add(new[] { NewInstitution("NEW-A") });
            await institutions.Add(new[] { NewInstitution("NEW-B") });

            Assert.Equal(new[] { "NEW-B" }, (await institutions.Query()).Select(i => i.InstitutionId));
            Assert.Empty(await institutions.GetLicDevices());
            var page = await institutions.QueryInstitutionPagination(new InstitutionFilter { PageIndex = 0, PageSize = 10, InstitutionName = "Clinic NEW" });
            Assert.Equal(2, page.ItemsCount);
            // Ordered by id, NEW-A comes before NEW-B, so the expected flags read inactive then
            // active.
            Assert.Equal(new[] { false, true }, page.Data.OrderBy(i => i.InstitutionId).Select(i => i.IsActive));
            // With a null filter every matching row is expected in one page, so ItemsCount must
            // equal the rows returned.
            var all = await institutions.QueryInstitutionPagination(null);
            Assert.Equal(all.ItemsCount, all.Data.Count());
            Assert.Contains("NEW-B", all.Data.Select(i => i.InstitutionId));
        }

        [Fact]
        public async Task UpdateInstitutionInfo_SavesTheLogoAsPng_AndLinksTheDevices()
        {
            var institutions = _host.Get<IInstitutionBIService>();
            // The row is inserted by SQL and its generated ID read back, because
            // UpdateInstitutionInfo finds the institution by ID.
            _host.Execute("insert into institutions (IssueTo, Title, InstitutionId, IsActive, CreateTime) values ('Clinic E', 'E', 'EDIT-1', 1, UTC_TIMESTAMP())");
            var id = _host.Query<int>("select ID from institutions where InstitutionId = 'EDIT-1'").Single();
            string logo;
            // A 4x4 bitmap saved as PNG gives real image bytes, sent base64-encoded as the logo.
            using (var bmp = new Bitmap(4, 4))
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                logo = Convert.ToBase64String(ms.ToArray());
            }

            var result = await institutions.UpdateInstitutionInfo(new InstitutionEditModel { ID = id, Title = "Clinic E2", IsActive = true, Logo = logo, Devices = new System.Collections.Generic.List<string> { "SN-E" } });

            // The result pairs a success flag with a message, and the message is shown if the
            // assertion fails.
            Assert.True(result.Key, result.Value);
            var stored = (await institutions.Query()).Single(i => i.InstitutionId == "EDIT-1");
            Assert.Equal("Clinic E2", stored.Title);
            // ImagePath is stored relative to the workspace content root.
            Assert.True(File.Exists(Path.Combine(_host.Workspace.ContentRoot.FullName, stored.ImagePath)));
            Assert.Equal(new[] { "SN-E" }, (await institutions.GetByInstitutionId("EDIT-1")).Where(d => d.IsValid).Select(d => d.SerialNumber));
        }

        /// <summary>The logo is read after the commit: a logo that is no image gives the error result.</summary>
        [Fact]
        public async Task UpdateInstitutionInfo_LogoThatIsNoImage_ReturnsTheError()
        {
            _host.Execute("insert into institutions (IssueTo, Title, InstitutionId, IsActive, CreateTime) values ('Clinic F', 'F', 'EDIT-2', 1, UTC_TIMESTAMP())");
            var id = _host.Query<int>("select ID from institutions where InstitutionId = 'EDIT-2'").Single();

            // Three bytes are valid base64 but not an image, so the update is expected to report
            // failure.
            var result = await _host.Get<IInstitutionBIService>().UpdateInstitutionInfo(new InstitutionEditModel { ID = id, Title = "F", IsActive = true, Logo = Convert.ToBase64String(new byte[] { 1, 2, 3 }) });

            Assert.False(result.Key);
        }

        [Fact]
        public async Task InstitutionImage_OnePerInstitution_EditedInPlace()
        {
            var images = _host.Get<IInstitutionImageService>();
            var added = await images.Add(new InstitutionImage { InstitutionId = "IMG-1", ImageType = InstitutionImageTypeEnum.Logo, ImageStr = "first" });
            // A second logo for the same institution is expected to be refused, with -1 in place
            // of a new row id.
            var again = await images.Add(new InstitutionImage { InstitutionId = "IMG-1", ImageType = InstitutionImageTypeEnum.Logo, ImageStr = "other" });

            // added.Key is itself a pair holding a message and a success flag. added.Value is the
            // new row id, used again at the end of this test.
            Assert.True(added.Key.Value, added.Key.Key);
            Assert.Equal(-1, again.Value);
            // Edit is given only the institution id, so the existing image is found by institution
            // rather than by row id.
            Assert.True(await images.Edit(new InstitutionImage { InstitutionId = "IMG-1", ImageStr = "second" }));
            Assert.Equal("second", await images.GetImageStrByInstitutionId("IMG-1"));
            Assert.Equal("second", (await images.GetByIdAsync(added.Value)).ImageStr);
        }

        [Fact]
        public async Task Users_LookUpEditAndBindToInstitutions()
        {
            _host.Execute("insert into institutions (IssueTo, InstitutionId, IsActive, CreateTime) values ('Clinic U', 'USR-A', 1, UTC_TIMESTAMP())");
            // doc1 is linked to USR-A through its InstitutionId column, and doc2 has no
            // institution.
            _host.Execute(@"insert into user (Account, Name, Password, RoleCode, InstitutionId, CreateTime, UpdateTime, IsValid, ESPassID) values
                ('doc1', 'Doctor One', 'hash', 'doctor', 'USR-A', UTC_TIMESTAMP(), UTC_TIMESTAMP(), 1, '-1'),
                ('doc2', 'Doctor Two', 'hash', 'doctor', NULL, UTC_TIMESTAMP(), UTC_TIMESTAMP(), 1, '7')");
            var users = _host.Get<IUserService>();
            var doc1 = await users.GetUserByAccount("doc1");
            var doc2 = await users.GetUserByAccount("doc2");

            Assert.Equal("Clinic U", doc1.Institution.Single().IssueTo);
            Assert.True(await users.ExistUser("doc2"));
            Assert.Equal("admin", (await users.GetDefaultUserByRoleCode("doctor")).Password);
            // Renaming doc2 to the account doc1 already uses is expected to fail.
            Assert.False((await users.EditAsync(new UserViewModel { ID = doc2.ID, Account = "doc1", Name = "x" })).Key);
            Assert.True((await users.EditAsync(new UserViewModel { ID = doc2.ID, Account = "doc2", Name = "Doctor 2", RoleCode = "doctor", IsValid = true })).Key);
            Assert.Equal("Doctor 2", (await users.GetUserById(doc2.ID.ToString())).Name);

            var links = _host.Get<IInstitutionUserService>();
            // Institutions are passed as one comma-separated string that includes an unknown id,
            // and the call is expected to return the user's ID.
            Assert.Equal(doc2.ID, await links.BindAsync("USR-A,NOPE", doc2.ID.ToString()));
            Assert.Equal(new[] { doc2.ID }, (await links.GetByInstitutionIdAsync("USR-A")).Select(l => l.UserID));
            // Binding is expected to record an InstitutionUsersChanged server event on the host.
            Assert.Contains(ServerEventType.InstitutionUsersChanged, _host.Notifications.ServerEvents);
            // Deleting by user id is expected to remove every link for that user.
            Assert.True(await links.DeleteAsync(doc2.ID.ToString()));
            Assert.Empty(await links.GetByUserIdAsync(doc2.ID.ToString()));
        }
    }
}
