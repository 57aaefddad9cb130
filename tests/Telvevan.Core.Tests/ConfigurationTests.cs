/*
 * Tests the JSON configuration classes using files in a temporary folder. xUnit builds a new
 * instance of this class for each test, so the constructor and Dispose run around every test. The
 * tests cover merging an instance file with a defaults file, leaving an unparsable instance file
 * untouched, cloning and applying changes with a change event, recovering from a backup after the
 * file is deleted, and building SQLite connection strings from the configured roots.
 */
using System;
using System.IO;
using Telvevan.Core;
using Telvevan.Core.Data;
using Xunit;

namespace Telvevan.Core.Tests
{
    public class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, so tests never see each other's files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));

        public ConfigurationTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void HybridConfiguration_KeepsInstanceValues_AddsMissingDefaults_AndSavesWithBackups()
        {
            var defaults = Path.Combine(_dir, "defaults.json");
            var instance = Path.Combine(_dir, "conf", "config.json");
            // Keys are read as dotted paths into the JSON tree; for example, "Server.Db.Type" is
            // Server → Db → Type.
            File.WriteAllText(defaults, "{\"Server\":{\"WorkspaceRoot\":\"/default\",\"Db\":{\"Type\":\"SQLite\"}},\"DPI\":96}");
            // The instance file sits in its own "conf" folder, which must exist before the file
            // can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(instance));
            File.WriteAllText(instance, "{\"Server\":{\"WorkspaceRoot\":\"/custom\"}}");

            var config = new HybridConfiguration(instance, defaults);

            // The instance value wins; Db.Type and DPI are present only in the defaults and are
            // filled in from there.
            Assert.Equal("/custom", config.GetStringValue("Server.WorkspaceRoot"));
            Assert.Equal("SQLite", config.GetStringValue("Server.Db.Type"));
            Assert.Equal(96, config.GetIntValue("DPI"));
            // The merged tree was written back, beside a .bak and a timestamped .bak.
            Assert.Equal("SQLite", new Configuration(instance).GetStringValue("Server.Db.Type"));
            // Saving leaves a plain .bak, and Single asserts exactly one timestamped .bak beside
            // it.
            Assert.True(File.Exists(instance + ".bak"));
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(instance), "config.json.*.bak"));
        }

        [Fact]
        public void HybridConfiguration_UnreadableInstanceFile_IsNotOverwrittenWithDefaults()
        {
            var defaults = Path.Combine(_dir, "defaults.json");
            var instance = Path.Combine(_dir, "config.json");
            File.WriteAllText(defaults, "{\"DPI\":96}");
            // This JSON is cut off before its closing braces, so it cannot be parsed.
            File.WriteAllText(instance, "{\"Server\":{\"WorkspaceRoot\":\"/custom\"");

            Assert.ThrowsAny<Exception>(() => new HybridConfiguration(instance, defaults));
            // The file is compared as text, so any rewrite by the constructor, even of equal
            // content, would fail the test.
            Assert.Equal("{\"Server\":{\"WorkspaceRoot\":\"/custom\"", File.ReadAllText(instance));
        }

        [Fact]
        public void Configuration_CloneApplySave_ThenLoadsFromBackupWhenTheFileIsGone()
        {
            var file = Path.Combine(_dir, "config.json");
            // The file does not exist yet, so the configuration starts empty.
            var config = new Configuration(file);
            config.SetValue("Server.WorkspaceRoot", "/ws");

            var clone = (IConfiguration)config.Clone();
            clone.SetValue("Server.Db.Type", "MySQL");
            // The clone does not share its tree with the original, so the new key stays missing
            // here.
            Assert.Null(config.GetStringValue("Server.Db.Type"));

            ConfigurationChangedEventArgs changed = null;
            config.Changed += (s, e) => changed = e;
            config.ApplyChanges(clone);
            config.Save();

            // Checked only after both ApplyChanges and Save, so either call may raise Changed.
            Assert.NotNull(changed);
            Assert.Equal("MySQL", config.GetStringValue("Server.Db.Type"));
            File.Delete(file);
            // With the file gone, loading must fall back to the backup that Save wrote, which
            // holds both values.
            var loaded = new Configuration(file);
            Assert.Equal("/ws", loaded.GetStringValue("Server.WorkspaceRoot"));
            Assert.Equal("MySQL", loaded.GetStringValue("Server.Db.Type"));
        }

        [Fact]
        public void DBSqlLiteConfig_BuildsConnectionStringsUnderTheConfiguredRoots()
        {
            // App.config sets Server.ConfigRoot to "core-tests-conf" (relative to the run folder).
            var confRoot = Path.GetFullPath("core-tests-conf");
            var workspace = Path.Combine(_dir, "ws");
            var config = new Configuration(Path.Combine(confRoot, "config.json"));
            // The |DataDirectory| placeholder is expected to become the workspace's db folder. For
            // a workspace /t/ws this gives "Data Source=/t/ws/db/main.sqlite".
            config.SetValue("Server.WorkspaceRoot", workspace);
            config.SetValue("Server.Db.ConnectionString", "Data Source=|DataDirectory|/main.sqlite");
            // Saved to disk because the static DBSqlLiteConfig methods take no configuration
            // object.
            config.Save();
            try
            {
                Assert.Equal($"Data Source={Path.Combine(workspace, "db")}/main.sqlite", DBSqlLiteConfig.GetFSConnectSqlLiteConfig());
                // StartsWith is used because further options follow the semicolon.
                Assert.StartsWith($"Data Source={Path.Combine(workspace, "db", "connectivity.sqlite")};", DBSqlLiteConfig.GetConnectivitySqlLiteConfig());
                Assert.StartsWith($"Data Source={Path.Combine(confRoot, "connect_config.sqlite")};", DBSqlLiteConfig.GetConnectConfigSqlLiteConfig());
                // Building the connection strings creates the db folder under the workspace.
                Assert.True(Directory.Exists(Path.Combine(workspace, "db")));
            }
            finally
            {
                // The config root lies outside _dir, so it is removed here rather than by Dispose.
                Directory.Delete(confRoot, true);
            }
        }
    }
}
