using System;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;
using Telvevan.Core;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// What the handlers of one .fibx load share: the archive and its current entry, the exam read
    /// so far, the files written and the errors met.
    /// </summary>
    public class LoadContext
    {
        public Exam Exam { get; set; }

        public string FileName { get; set; }

        public List<Exception> Errors { get; } = new List<Exception>();

        public IConfiguration Config { get; set; }

        public ZipFile ZipFile { get; set; }

        public ZipEntry CurrentZipEntry { get; set; }

        public IServerWorkspace Workspace { get; set; }

        public List<string> FileCollection { get; } = new List<string>();

        /// <summary>
        /// Only the first elasto image of an archive is saved.
        /// </summary>
        public bool CanSaveElasto { get; set; } = true;
    }
}
