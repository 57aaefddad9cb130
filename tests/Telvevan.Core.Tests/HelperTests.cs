/*
 * Exercises a set of core helpers through their public calls and checks fixed results. It covers
 * AES round trips and known digests, the FSCache get-or-add contract including cached empty
 * results, dictionary and template value reading, embedded SQL scripts and resources, typed
 * message delivery, the export service with a test renderer, and enum descriptions read from
 * resources. Each test builds its own inputs; the cache tests use GUID-based keys so that entries
 * from other tests cannot answer for them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Enums;
using Telvevan.Core.Helpers;
using Telvevan.Core.MessageEvent;
using Xunit;

namespace Telvevan.Core.Tests
{
    public class HelperTests
    {
        [Fact]
        public void Aes_RoundTripsWithTheCallersKey_AndHashesAndGZipMatch()
        {
            const string key = "unit-test-key-16";
            const string plain = "Server=127.0.0.1;Uid=telvevan";

            var cipher = plain.AESEncrypt(key);
            Assert.NotEqual(cipher, plain.AESEncrypt(key)); // a random IV each time
            Assert.Equal(plain, cipher.AESDecrypt(key));
            // Decrypting with the wrong key must not give back the plaintext; the test does not
            // require a null here.
            Assert.NotEqual(plain, cipher.AESDecrypt("another-key-0000"));
            // Input that is not base64 yields null rather than an exception.
            Assert.Null("not base64!".AESDecrypt(key));

            // Both digests are the well-known values for "abc", written as lowercase hex.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", SHA2.SHA256Encrypt("abc"));
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Md5.MD5Str("abc"));
            Assert.Equal(plain, GZip.DecompressString(GZip.CompressString(plain)));
        }

        [Fact]
        public void FSCache_GetOrAddRunsTheQueryOnce_AndCachesAnEmptyResult()
        {
            // A fresh GUID key means the first GetOrAdd always misses.
            var key = "core-tests-" + Guid.NewGuid().ToString("N");
            var calls = 0;
            Assert.Equal("first", FSCache.GetOrAdd(key, () => { calls++; return "first"; }));
            Assert.Equal("first", FSCache.GetOrAdd(key, () => { calls++; return "second"; }));
            // The second factory would return "second" but never runs, because the first value was
            // cached.
            Assert.Equal(1, calls);
            Assert.Equal(7, FSCache.GetOrAdd(key + "-int", () => 7));
            // Value types are cached the same way: 7 stays and the factory returning 8 is ignored.
            Assert.Equal(7, FSCache.GetOrAdd(key + "-int", () => 8));

            var empty = key + "-empty";
            Assert.Null(FSCache.GetOrAdd<string>(empty, () => { calls++; return null; }));
            // A null result is stored as an empty entry, so the "late" factory is not called
            // either.
            Assert.Null(FSCache.GetOrAdd<string>(empty, () => { calls++; return "late"; }));
            FSCache.Get<string>(empty, out var noData);
            Assert.True(noData);
            // Two calls in all: one from the first key and one from the first null factory.
            Assert.Equal(2, calls);

            FSCache.Remove(key);
            // Removing the base key clears Contains for it.
            Assert.False(FSCache.Contains(key));
        }

        [Fact]
        public void FSCache_GenericGet_ReadsAStoredEmptyResultAsNoValue()
        {
            var key = "core-tests-" + Guid.NewGuid().ToString("N");
            Assert.Null(FSCache.GetOrAdd<string>(key, () => null));
            // The generic Get reads the stored empty result as null.
            Assert.Null(FSCache.Get<string>(key));
        }

        [Fact]
        public void GetBoolValue_ReadsBoolsAndTextualBooleans_AndGivesNullForAMissingKey()
        {
            var dic = new Dictionary<string, object> { ["flag"] = true, ["text"] = "true" };
            Assert.True(dic.GetBoolValue("flag"));
            Assert.True(dic.GetBoolValue("text"));
            // GetBoolValue returns a nullable bool: the string "true" parses, and a missing key
            // gives null.
            Assert.Null(dic.GetBoolValue("missing"));
        }

        [Fact]
        public void MessageTemplateParser_RendersDotLiquidFromJsonAndFromMessageData()
        {
            const string template = "{{ Patient.Name }}/{{ Exam.Items[1] }}";
            // Items[1] is zero-based, so the JSON array ["A","B"] renders B.
            Assert.Equal("Li/B", MessageTemplateParser.Parse("{\"Patient\":{\"Name\":\"Li\"},\"Exam\":{\"Items\":[\"A\",\"B\"]}}", template, TemplateEngineType.DotLiquid));

            var data = new MessageData(new Dictionary<string, object>
            {
                { "Patient", new Dictionary<string, object> { { "Name", "Wang" } } },
                { "Exam", new Dictionary<string, object> { { "Items", new List<object> { "C", "D" } } } }
            });
            Assert.Equal("Wang/D", MessageTemplateParser.Parse(data, template, TemplateEngineType.DotLiquid));
            // Null data leaves the template text unrendered.
            Assert.Equal(template, MessageTemplateParser.Parse((string)null, template, TemplateEngineType.DotLiquid));
        }

        [Fact]
        public void EmbedScripts_AreReadPerVersion_AndResourcesBySuffix()
        {
            var asm = typeof(HelperTests).Assembly;
            var scripts = new EmbedScriptProvider(asm, "db/sqlite/sample", null, ".sql");

            // Version 0 gives two scripts in order, table before index; version 1 has one and
            // version 2 none.
            var create = scripts.GetScripts(0).ToList();
            Assert.Equal(2, create.Count);
            Assert.StartsWith("CREATE TABLE sample", create[0]);
            Assert.StartsWith("CREATE INDEX", create[1]);
            Assert.Single(scripts.GetScripts(1));
            Assert.Empty(scripts.GetScripts(2));

            Assert.StartsWith("ALTER TABLE sample", ResourceHelper.GetEmbededResourceAsString("sample/_1/001_name.sql", asm));
            // A resource name that matches nothing yields null.
            Assert.Null(ResourceHelper.GetEmbededResourceAsString("missing.sql", asm));
        }

        [Fact]
        public void MessageManager_DeliversToSubscribersOfTheMessageType()
        {
            var manager = new MessageManager();
            var received = new List<string>();
            Action<MessageEventModel> handler = m => received.Add("a:" + m.Message);
            manager.Register(handler);
            // Registering the same delegate twice still delivers once, as "a:1" appears only once
            // below.
            manager.Register(handler);
            manager.Register<MessageEventModel>(m => received.Add("b:" + m.Message));
            // This subscriber listens for string messages and never fires for MessageEventModel.
            manager.Register<string>(s => received.Add("other"));

            manager.Send(new MessageEventModel { Message = "1" });
            // After Unregister only the lambda "b" still gets the second message.
            manager.Unregister(handler);
            manager.Send(new MessageEventModel { Message = "2" });

            // Sorted because the order in which subscribers run is not asserted.
            Assert.Equal(new[] { "a:1", "b:1", "b:2" }, received.OrderBy(r => r));
        }

        [Fact]
        public async Task StreamExportService_RendersWithTheNamedRenderer_AndClosesTheStream()
        {
            var service = new StreamExportService(new Configuration());
            service.RegisterRenderer("csv", new CsvRenderer(), "CSV");
            // GetSupported filters registered renderers by IsSupport, so int finds none.
            Assert.Equal("CSV", service.GetSupported(typeof(string[])).Single().DisplayName);
            Assert.Empty(service.GetSupported(typeof(int)));

            var output = new MemoryStream();
            var progress = new List<int>();
            // The renderer reads these options back from its configuration and reports 100 through
            // the progress callback.
            await service.Export(new[] { "a", "b" }, new ExportOptions { Renderer = "csv", Stream = output, Format = "csv" }, progress.Add);
            Assert.Equal("a,b;csv", System.Text.Encoding.UTF8.GetString(output.ToArray()));
            Assert.Equal(new[] { 100 }, progress);
            // The export closes the output stream once rendering finishes.
            Assert.False(output.CanWrite);

            var unused = new MemoryStream();
            // An unknown renderer name writes nothing and does not throw, yet the stream is still
            // closed.
            await service.Export(new[] { "a" }, new ExportOptions { Renderer = "pdf", Stream = unused });
            Assert.Empty(unused.ToArray());
            Assert.False(unused.CanWrite);
            // The int array reaches CsvRenderer, whose string[] cast throws, and the exception
            // surfaces from Export.
            await Assert.ThrowsAsync<InvalidCastException>(() => service.Export(new[] { 1 }, new ExportOptions { Renderer = "csv", Stream = new MemoryStream() }));
        }

        /// <summary>
        /// Test renderer that joins a string array with commas and appends the requested format
        /// after a semicolon.
        /// </summary>
        private class CsvRenderer : IReportRenderer
        {
            public bool IsSupport(Type type) => type == typeof(string[]);

            public Task Render(RendererContext context)
            {
                // The export options arrive in the renderer's configuration under the key
                // "options".
                var options = context.Configuration.GetValue<ExportOptions>("options");
                var bytes = System.Text.Encoding.UTF8.GetBytes(string.Join(",", (string[])context.Data) + ";" + options.Format);
                context.Output.Write(bytes, 0, bytes.Length);
                context.ReportProgress(100);
                return Task.CompletedTask;
            }
        }

        [Fact]
        public void EnumDescriptions_ComeFromTheEmbeddedResources_AlsoForAliases()
        {
            // Invariant UI culture makes the descriptions come from the neutral resources.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            Assert.Equal("File System Pickup", InBoundMethod.FileSystem.GetDescription());
            Assert.Equal("Processed", JobStatus.Success.GetDescription());
            // The Unknow member shares the "Unspecified" text with the connectivity field
            // resource.
            Assert.Equal("Unspecified", Gender.Unknow.GetDescription());
            Assert.Equal("Unspecified", Telvevan.Core.Properties.Resources.Connectivity_Field_Unspecified);
        }
    }
}
