// Stand-in for fo-dicom 4 (Dicom.Core): pixel data of a dataset. The attributes are read from and written
// to the dataset; frames are appended to PixelData.
using System;
using Dicom.IO.Buffer;

namespace Dicom.Imaging
{
    public enum PixelRepresentation : ushort
    {
        Unsigned = 0,
        Signed = 1
    }

    public enum PlanarConfiguration : ushort
    {
        Interleaved = 0,
        Planar = 1
    }

    /// <summary>
    /// Only three values here; fo-dicom's PhotometricInterpretation also defines others, such as
    /// YbrFull, and has Parse.
    /// </summary>
    public sealed class PhotometricInterpretation
    {
        private PhotometricInterpretation(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static readonly PhotometricInterpretation Monochrome1 = new PhotometricInterpretation("MONOCHROME1");
        public static readonly PhotometricInterpretation Monochrome2 = new PhotometricInterpretation("MONOCHROME2");
        public static readonly PhotometricInterpretation Rgb = new PhotometricInterpretation("RGB");

        public override string ToString() => Value;
    }

    public class DicomPixelData
    {
        private DicomPixelData(DicomDataset dataset)
        {
            Dataset = dataset;
        }

        public DicomDataset Dataset { get; }

        public static DicomPixelData Create(DicomDataset dataset, bool newPixelData = false)
        {
            if (newPixelData)
            {
                dataset.AddOrUpdate(DicomTag.PixelData, new byte[0]);
                dataset.AddOrUpdate(DicomTag.NumberOfFrames, 0);
            }
            return new DicomPixelData(dataset);
        }

        /// <summary>
        /// Width and Height are read-only in this stub; in fo-dicom they can also be set, writing
        /// Columns and Rows.
        /// </summary>
        public ushort Width => Dataset.GetSingleValueOrDefault<ushort>(DicomTag.Columns, 0);

        public ushort Height => Dataset.GetSingleValueOrDefault<ushort>(DicomTag.Rows, 0);

        public ushort BitsAllocated => Dataset.GetSingleValueOrDefault<ushort>(DicomTag.BitsAllocated, 8);

        public ushort BitsStored
        {
            get => Dataset.GetSingleValueOrDefault<ushort>(DicomTag.BitsStored, BitsAllocated);
            set => Dataset.AddOrUpdate(DicomTag.BitsStored, value);
        }

        public ushort HighBit
        {
            get => Dataset.GetSingleValueOrDefault<ushort>(DicomTag.HighBit, (ushort)(BitsStored - 1));
            set => Dataset.AddOrUpdate(DicomTag.HighBit, value);
        }

        public ushort SamplesPerPixel
        {
            get => Dataset.GetSingleValueOrDefault<ushort>(DicomTag.SamplesPerPixel, 1);
            set => Dataset.AddOrUpdate(DicomTag.SamplesPerPixel, value);
        }

        public PixelRepresentation PixelRepresentation
        {
            get => (PixelRepresentation)Dataset.GetSingleValueOrDefault<ushort>(DicomTag.PixelRepresentation, 0);
            set => Dataset.AddOrUpdate(DicomTag.PixelRepresentation, (ushort)value);
        }

        public PlanarConfiguration PlanarConfiguration
        {
            get => (PlanarConfiguration)Dataset.GetSingleValueOrDefault<ushort>(DicomTag.PlanarConfiguration, 0);
            set => Dataset.AddOrUpdate(DicomTag.PlanarConfiguration, (ushort)value);
        }

        public int NumberOfFrames
        {
            get => Dataset.GetSingleValueOrDefault(DicomTag.NumberOfFrames, 0);
            set => Dataset.AddOrUpdate(DicomTag.NumberOfFrames, value);
        }

        public void AddFrame(IByteBuffer data)
        {
            var existing = Dataset.GetRaw(DicomTag.PixelData) as byte[] ?? new byte[0];
            var frame = data?.Data ?? new byte[0];
            var all = new byte[existing.Length + frame.Length];
            Buffer.BlockCopy(existing, 0, all, 0, existing.Length);
            Buffer.BlockCopy(frame, 0, all, existing.Length, frame.Length);
            Dataset.SetRaw(DicomTag.PixelData, all);
            NumberOfFrames = NumberOfFrames + 1;
        }
    }
}
