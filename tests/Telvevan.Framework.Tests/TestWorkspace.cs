/*
 * Gives Workspace a new temporary root, with a conf subfolder as ConfigRoot. Dispose deletes the
 * whole tree and ignores IOException, so a file still in use does not fail the test.
 */
using System;
using System.IO;
using Telvevan.Core;
using Telvevan.Core.Logging;

namespace Telvevan.Framework.Tests
{
    /// <summary>
    /// Workspace over a new temporary folder, as ServerWorkspace/ClientWorkspace root theirs.
    /// </summary>
    class TestWorkspace : Workspace, IDisposable
    {
        private readonly DirectoryInfo _root;

        public TestWorkspace() : base(new ESLogger("tests"))
        {
            // A GUID in the folder name keeps parallel or repeated runs from sharing a root.
            _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telvevan-fw-" + Guid.NewGuid().ToString("N")));
        }

        public override DirectoryInfo Root => _root;

        public override DirectoryInfo ConfigRoot => GetFolder("conf");

        public void Dispose()
        {
            try { _root.Delete(true); } catch (IOException) { }
        }
    }
}
