// Stand-in for fo-dicom 4 (Dicom.Core): DicomFile (file meta information and dataset). Save writes the
// stand-in's JSON form of both (keyword -> value, pixel data as base64), not DICOM Part 10; Open reads it.
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dicom
{
    /// <summary>
    /// A plain class here; in fo-dicom DicomFileMetaInformation is a DicomDataset holding the group
    /// 0002 elements.
    /// </summary>
    public class DicomFileMetaInformation
    {
        public DicomTransferSyntax TransferSyntax { get; set; } = DicomTransferSyntax.ExplicitVRLittleEndian;

        public DicomUID MediaStorageSOPClassUID { get; set; }

        public DicomUID MediaStorageSOPInstanceUID { get; set; }
    }

    public class DicomFile
    {
        public DicomFile()
            : this(new DicomDataset())
        {
        }

        public DicomFile(DicomDataset dataset)
        {
            Dataset = dataset;
        }

        public DicomFileMetaInformation FileMetaInfo { get; } = new DicomFileMetaInformation();

        public DicomDataset Dataset { get; }

        internal JObject ToJson()
        {
            var json = new JObject
            {
                ["TransferSyntaxUID"] = FileMetaInfo.TransferSyntax?.ToString(),
                ["MediaStorageSOPClassUID"] = FileMetaInfo.MediaStorageSOPClassUID?.ToString(),
                ["MediaStorageSOPInstanceUID"] = FileMetaInfo.MediaStorageSOPInstanceUID?.ToString(),
                ["Dataset"] = Dataset.ToJson(),
            };
            return json;
        }

        public void Save(string fileName)
        {
            File.WriteAllText(fileName, ToJson().ToString(Formatting.Indented), Encoding.UTF8);
        }

        /// <summary>
        /// Finishes writing before it returns a completed task, unlike fo-dicom, which writes
        /// asynchronously.
        /// </summary>
        public Task SaveAsync(string fileName)
        {
            Save(fileName);
            return Task.CompletedTask;
        }

        public static DicomFile Open(string fileName)
        {
            var json = JObject.Parse(File.ReadAllText(fileName, Encoding.UTF8));
            var file = new DicomFile(DicomDataset.FromJson((JObject)json["Dataset"]));
            if (json.Value<string>("TransferSyntaxUID") is string ts)
                file.FileMetaInfo.TransferSyntax = DicomTransferSyntax.Parse(ts);
            if (json.Value<string>("MediaStorageSOPClassUID") is string cls)
                file.FileMetaInfo.MediaStorageSOPClassUID = DicomUID.Parse(cls);
            if (json.Value<string>("MediaStorageSOPInstanceUID") is string inst)
                file.FileMetaInfo.MediaStorageSOPInstanceUID = DicomUID.Parse(inst);
            return file;
        }
    }
}
