/*
 * Tests dictionaries and their items through the dictionary and item proxies and one raw HTTP
 * route on the shared server host. Dictionaries are created with items inline, then read, queried,
 * updated and deleted, with the item table checked directly after a delete. The item tests cover
 * lookups between keys, values and display names, and the next-code helper. That helper splits the
 * highest numbered item value into a letter header and the next zero-padded number.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.Server.Tests;
using Xunit;

namespace Telvevan.Modules.Tests
{
    /// <summary>027: dictionaries and their items through the 021 proxies and the module's routes.</summary>
    [Collection("server")]
    public class DictionaryTests
    {
        private readonly ServerHost _host;
        public DictionaryTests(ServerHost host) => _host = host;

        [Fact]
        public async Task Dictionary_AddReadQueryUpdateAndDelete()
        {
            var dictionaries = new DictionaryServiceProxy(_host.Http, _host.ServiceManager);
            // The items are created together with the dictionary and come back in the answer with
            // it.
            var created = await dictionaries.Create(new Dictionary
            {
                Name = "Organ", DisplayName = "Organ",
                Items = new List<DictionaryItem> { new DictionaryItem { Key = "O1", Value = "B001", DisplayValue = "Liver" } },
            });
            var id = created.ID;

            Assert.Equal("Liver", created.Items.Single().DisplayValue);
            Assert.Equal("Organ", (await dictionaries.GetById(id.ToString())).Name);
            Assert.Contains(await dictionaries.GetAll(false), d => d.ID == id);
            Assert.Equal("O1", (await dictionaries.Query(d => d.Name == "Organ")).Single().Items.Single().Key);

            created.DisplayName = "Organs";
            // The dictionary update also writes the changed item.
            created.Items[0].DisplayValue = "Spleen";
            Assert.True(await dictionaries.Update(created));
            Assert.Equal("Spleen", (await dictionaries.GetById(id.ToString())).Items.Single().DisplayValue);

            Assert.True(await dictionaries.Delete(id.ToString()));
            Assert.Empty(await dictionaries.Query(d => d.ID == id));
            // Deleting a dictionary removes its items from fsconnect_dictionary_item as well.
            Assert.Empty(_host.Query<int>("select ID from fsconnect_dictionary_item where DictionaryID = @id", new { id }));
        }

        [Fact]
        public async Task Items_CrudLookupsAndNextCode_RefusingATakenLabel()
        {
            var dictionaries = new DictionaryServiceProxy(_host.Http, _host.ServiceManager);
            var items = new DictionaryItemServiceProxy(_host.Http, _host.ServiceManager);
            var dic = await dictionaries.Create(new Dictionary
            {
                Name = "Indication", DisplayName = "Indication",
                Items = new List<DictionaryItem>
                {
                    new DictionaryItem { Key = "I001", Value = "A001", DisplayValue = "Hepatitis B" },
                    new DictionaryItem { Key = "I002", Value = "A002", DisplayValue = "Fatty liver" },
                },
            });
            var dicId = dic.ID;

            await items.Create(new DictionaryItem { DictionaryID = dicId, Key = "I003", Value = "A003", DisplayValue = "Cirrhosis" });
            // A second item whose display value is already taken in this dictionary is refused.
            // This is why the count below stays 3 and the Cirrhosis query finds one item, I003.
            await items.Create(new DictionaryItem { DictionaryID = dicId, Key = "I009", Value = "A009", DisplayValue = "Cirrhosis" });
            var cirrhosis = (await items.Query(i => i.DictionaryID == dicId && i.DisplayValue == "Cirrhosis")).Single();

            Assert.Equal(3, (await items.Query(i => i.DictionaryID == dicId)).Count());
            Assert.Contains(await items.GetAll(false), i => i.ID == cirrhosis.ID);
            Assert.Equal("I003", (await items.GetById(cirrhosis.ID.ToString())).Key);
            // Looked up across dictionaries by display value, the label resolves to the stored key
            // I003.
            Assert.Equal("I003", (await items.GetKeyByDisplayValue("Cirrhosis")).Single().Key);
            // Takes comma-separated keys. The answer's order is not fixed, so it is sorted before
            // comparing.
            Assert.Equal(new[] { "Fatty liver", "Hepatitis B" }, (await items.CodeToIndicationNameConvert("I001,I002")).Select(i => i.DisplayValue).OrderBy(v => v));
            // The string mixes a key (I001) and a value (A002). Both resolve to display names,
            // joined by a comma in input order under the same dictionary key.
            Assert.Equal("Hepatitis B,Fatty liver", (await items.CodeToIndicationNamesConvert(new Dictionary<string, string> { ["x"] = "I001,A002" }))["x"]);
            var next = await items.QueryLastItemByDictionaryID(dicId);
            // Values A001 to A003 give the header "A" and the number 003 + 1 padded to three
            // digits, "004". The dictionary id is answered as a string.
            Assert.Equal(("A", "004", dicId.ToString()), (next.ValueHeader, next.Number, next.DictionaryID));

            cirrhosis.DisplayValue = "Liver cirrhosis";
            Assert.True(await items.Update(cirrhosis));
            Assert.Equal("Liver cirrhosis", (await items.GetById(cirrhosis.ID.ToString())).DisplayValue);
            Assert.True(await items.Delete(cirrhosis.ID.ToString()));
            // After Delete the item proxy answers null.
            Assert.Null(await items.GetById(cirrhosis.ID.ToString()));
        }

        [Fact]
        public async Task NextCode_FollowsTheHighestNumber_WhenTwoItemsShareIt()
        {
            var dictionaries = new DictionaryServiceProxy(_host.Http, _host.ServiceManager);
            var items = new DictionaryItemServiceProxy(_host.Http, _host.ServiceManager);
            var dic = await dictionaries.Create(new Dictionary
            {
                Name = "Modality", DisplayName = "Modality",
                Items = new List<DictionaryItem>
                {
                    new DictionaryItem { Key = "M1", Value = "CT001", DisplayValue = "CT" },
                    new DictionaryItem { Key = "M2", Value = "MR001", DisplayValue = "MR" },
                },
            });

            // CT001 and MR001 both end in 1, so the next number is "002" whichever header is
            // taken.
            var next = await items.QueryLastItemByDictionaryID(dic.ID);
            Assert.Equal("002", next.Number);
        }

        [Fact]
        public async Task NextCode_AnswersNoItem_WhenNoValueHasANumber()
        {
            var dictionaries = new DictionaryServiceProxy(_host.Http, _host.ServiceManager);
            var dic = await dictionaries.Create(new Dictionary
            {
                Name = "Region", DisplayName = "Region",
                Items = new List<DictionaryItem> { new DictionaryItem { Key = "R1", Value = "North", DisplayValue = "North" } },
            });

            // The 021 proxy hands on only the value, so the answer itself is read: no item, and no server error.
            var answer = await _host.Http.Get<DictionaryItemHelper>(_host.Url + "/api/dictitem/queryLastItemByDictionaryID/" + dic.ID);
            // A dictionary whose values carry no number still gets a normal answer without error;
            // only its value is null.
            Assert.False(answer.HasError, answer.Error);
            Assert.Null(answer.Value);
        }
    }
}
