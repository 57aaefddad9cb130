/*
 * Names the destination and file name of a file backup; ToString shows both.
 */
namespace Telvevan.Core.Data
{
    public class FileBasedBackupOptions
    {
        public string Destination { get; set; }
        public string FileName { get; set; }

        public override string ToString()
        {
            return $"destination:{Destination}, fileName:{FileName}";
        }
    }
}
