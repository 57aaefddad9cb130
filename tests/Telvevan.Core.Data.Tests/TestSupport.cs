using System;
using System.IO;
using System.Threading;
using Telvevan.Core.Data;
using Xunit;

// FSCache, Dapper's type handlers and SqlConnectionProviderFactory are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telvevan.Core.Data.Tests
{
    /// <summary>
    /// A test skipped off Windows: System.Data.SQLite's Linux native library has no sqlite3_key,
    /// so a connection string with Password= cannot be opened there.
    /// </summary>
    public sealed class WindowsOnlyFactAttribute : FactAttribute
    {
        public WindowsOnlyFactAttribute()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                Skip = "System.Data.SQLite on Linux has no encryption (sqlite3_key): Password= connections throw.";
        }
    }

    sealed class TempDir : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tvdata-" + Guid.NewGuid().ToString("N"));
        public TempDir() => Directory.CreateDirectory(Path);
        public string File(string name) => System.IO.Path.Combine(Path, name);
        public void Dispose()
        {
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }

    sealed class CountingBackupManager : IDbBackupManager
    {
        public int Changes;
        public BackupStatus Status => BackupStatus.Idle;
        public void NotifyDbChange() => Interlocked.Increment(ref Changes);
        public void Start(int duetime = 10, int interval = 10) { }
        public void Stop() { }
    }
}
