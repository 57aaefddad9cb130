/*
 * Exercises the reference-data services of the shared BusinessHost: dictionaries and their items,
 * configuration parameters looked up by key, report templates, and device properties that bind
 * devices to institutions. Each test resolves its service through _host.Get, and some tests seed
 * rows with raw SQL through _host.Execute so that reads go against data the service did not write.
 * xUnit builds one BusinessHost for the whole class through IClassFixture. Tests that expect an
 * empty table therefore hold only while no other test in this class leaves rows in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Core.Data;
using Xunit;

namespace Telvevan.Business.Tests
{
    /// <summary>Dictionaries, configuration parameters, report templates and device properties.</summary>
    public class ReferenceDataTests : IClassFixture<BusinessHost>
    {
        /// <summary>
        /// Supplied by xUnit through the class fixture, so its database keeps rows written by
        /// earlier tests in this class.
        /// </summary>
        private readonly BusinessHost _host;
        public ReferenceDataTests(BusinessHost host) => _host = host;

        /// <summary>The code conversions and the next item code go through the server's routes in Modules DictionaryTests.</summary>
        [Fact]
        public async Task Dictionary_AddItems_RefusingATakenLabel()
        {
            var dictionaries = _host.Get<IDictionaryService>();
            var items = _host.Get<IDictionaryItemService>();
            // The two inline items are stored together with the dictionary, and the count of 2
            // below finds them by the new dictionary's ID.
            var dic = await dictionaries.Add(new Dictionary
            {
                Name = "Indication", DisplayName = "Indication",
                Items = new List<DictionaryItem>
                {
                    new DictionaryItem { Key = "I001", Value = "A001", DisplayValue = "Hepatitis B" },
                    new DictionaryItem { Key = "I002", Value = "A002", DisplayValue = "Fatty liver" },
                },
            });

            Assert.Equal(2, (await items.Query(i => i.DictionaryID == dic.ID)).Count());

            // AddItem is expected to return -1 because the display value repeats one already in
            // the dictionary, even though the key and value are new.
            Assert.Equal(-1, await dictionaries.AddItem(new DictionaryItem { DictionaryID = dic.ID, Key = "I009", Value = "A009", DisplayValue = "Hepatitis B" }));
            // Create goes through the item service rather than the dictionary service, and its
            // returned ID is then read back with GetById.
            var created = await items.Create(new DictionaryItem { DictionaryID = dic.ID, Key = "I003", Value = "A003", DisplayValue = "Cirrhosis" });
            Assert.Equal("Cirrhosis", (await items.GetById(created.ID.ToString())).DisplayValue);
            Assert.Contains("I003", await items.GetDicItem("Indication", "Cirrhosis"));
            // With three items now stored (I001, I002, I003), the item QueryLastItemByDictionaryID
            // returns is expected to carry Number "004".
            Assert.Equal("004", (await items.QueryLastItemByDictionaryID(dic.ID)).Number);
            // An ID 1000 past the new dictionary is expected to match no items, so the query
            // returns null.
            Assert.Null(await items.QueryLastItemByDictionaryID(dic.ID + 1000));
        }

        [Fact]
        public async Task ConfigParameters_ReadUpdateAndDeleteByKey()
        {
            var config = _host.Get<IConfigParameterService>();
            // The row is inserted with SQL and stamped with the server's UTC time, so the read
            // below checks the service against data it did not write.
            _host.Execute("insert into config_parameters (KeyName, ConfigValue, Timestamp) values ('ReportPublishFormat', 'PDF', UTC_TIMESTAMP())");

            Assert.Equal("PDF", (await config.GetConfigParameterByKey("ReportPublishFormat")).ConfigValue);
            Assert.True(await config.UpdateConfigParameter(new ConfigParameters { KeyName = "ReportPublishFormat", ConfigValue = "JPEG", Timestamp = DateTime.UtcNow }));
            Assert.Equal("JPEG", (await config.GetConfigParameterByKey("ReportPublishFormat")).ConfigValue);
            Assert.True(await config.DeleteConfigParameter("ReportPublishFormat"));
            // Empty after one delete holds only because this key is the only configuration row the
            // class creates.
            Assert.Empty(await config.GetAllConfigParameters());
        }

        [Fact]
        public async Task ReportTemplate_AddUpdateFindAndDelete()
        {
            var templates = _host.Get<IReportTemplateService>();
            // With no ID set, AddOrUpdateSingle inserts and returns a positive ID; the template
            // read back by file name carries that ID, so passing it in again updates the row and
            // returns the same ID.
            var id = await templates.AddOrUpdateSingle(new ReportTemplateModelV1 { DisplayName = "Standard", FileName = "Standard.trdp", IsActivate = true });
            var template = await templates.GetByFileName("Standard.trdp");
            template.DisplayName = "Standard v2";

            Assert.True(id > 0);
            Assert.Equal(id, await templates.AddOrUpdateSingle(template));
            Assert.Equal("Standard v2", (await templates.GetById(id)).DisplayName);
            Assert.True(await templates.Delete(id));
            Assert.Empty(await templates.GetAll());
        }

        /// <summary>Each call runs in a transaction of its own; its connection goes back when the transaction ends.</summary>
        [Fact]
        public async Task ReportTemplate_ReadsLeaveNoConnectionOpen()
        {
            var templates = _host.Get<IReportTemplateService>();
            // Counts the server connections whose current database is the test database, read from
            // MySQL's process list.
            int Connections() => _host.Query<int>("select count(1) from information_schema.processlist where db = @db", new { db = _host.Database }).Single();
            // One read before taking the baseline, so a connection the first call opens for the
            // pool is already counted in before and not in the difference.
            await templates.GetByFileName("Standard.trdp");
            var before = Connections();
            for (var i = 0; i < 20; i++)
                Assert.Null(await templates.GetByFileName("Missing.trdp"));
            // Twenty reads that each left a connection open would raise the count by about 20; a
            // rise below 3 leaves room only for a couple of pooled connections.
            Assert.True(Connections() - before < 3, $"{Connections() - before} more connections");
        }

        [Fact]
        public async Task DeviceProperty_BindsDevicesToActiveInstitutions()
        {
            var properties = _host.Get<IDevicePropertyService>();
            // INST-B is inserted with IsActive 0, so the lookups below can show that devices bound
            // to an inactive institution are left out.
            _host.Execute("insert into institutions (IssueTo, InstitutionId, IsActive, CreateTime) values ('Clinic A', 'INST-A', 1, UTC_TIMESTAMP()), ('Clinic B', 'INST-B', 0, UTC_TIMESTAMP())");
            await properties.Add(new DeviceProperty { Device = "SN-A", Property = "BindInstitutionID", Value = "INST-A" });
            await properties.Add(new DeviceProperty { Device = "SN-B", Property = "BindInstitutionID", Value = "INST-B" });

            Assert.Equal("INST-A", (await properties.GetByDeviceAndProperty("SN-A", "BindInstitutionID")).Value);
            // The device numbers go in as one comma-separated string; SN-B drops out because its
            // institution is inactive, leaving one tuple of institution name, institution ID and
            // device.
            Assert.Equal(new[] { ("Clinic A", "INST-A", "SN-A") }, await properties.GetIssToAndInstitutionIDByDeviceNumber("SN-A,SN-B"));
            Assert.Equal(new[] { "SN-A" }, await properties.GetDevicesByValues("BindInstitutionID", "INST-A"));
            // The delete takes the same comma-separated device list and removes the property from
            // both devices, so nothing with that property remains.
            Assert.True(await properties.DeleteByDeviceAndProperty("SN-A,SN-B", "BindInstitutionID"));
            Assert.Empty(await properties.GetByProperty("BindInstitutionID"));
        }
    }
}
