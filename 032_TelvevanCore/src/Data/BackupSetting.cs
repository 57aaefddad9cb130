/*
 * Holds the database provider to use for a backup.
 */
namespace Telvevan.Core.Data
{
    public class BackupSetting
    {
        public IDBProvider Provider { get; set; }
    }
}
