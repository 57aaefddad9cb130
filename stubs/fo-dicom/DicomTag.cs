// Stand-in for fo-dicom 4 (Dicom.Core): DicomTag with the tags the code names (group, element, keyword).
// Only public static fields of type DicomTag are declared, as callers enumerate them by reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dicom
{
    public sealed class DicomTag : IEquatable<DicomTag>, IComparable<DicomTag>
    {
        private static Dictionary<string, DicomTag> _byKeyword;

        /// <summary>
        /// A tag built with this constructor keeps a null Keyword even when a field below has the
        /// same group and element, so Name gives its (gggg,eeee) form; fo-dicom finds the
        /// dictionary entry for any known group and element.
        /// </summary>
        public DicomTag(ushort group, ushort element)
            : this(group, element, null)
        {
        }

        private DicomTag(ushort group, ushort element, string keyword)
        {
            Group = group;
            Element = element;
            Keyword = keyword;
        }

        public ushort Group { get; }

        public ushort Element { get; }

        public string Keyword { get; private set; }

        /// <summary>
        /// Knows only the fields declared below, matched without regard to case, where fo-dicom's
        /// dictionary covers the standard's tags; the first call also sets each field's Keyword,
        /// which Name relies on.
        /// </summary>
        public static DicomTag FromKeyword(string keyword)
        {
            if (_byKeyword == null)
            {
                var tags = new Dictionary<string, DicomTag>(StringComparer.OrdinalIgnoreCase);
                foreach (var field in typeof(DicomTag).GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(DicomTag)))
                {
                    var tag = (DicomTag)field.GetValue(null);
                    tag.Keyword = field.Name;
                    tags[field.Name] = tag;
                }
                _byKeyword = tags;
            }
            return _byKeyword.TryGetValue(keyword ?? string.Empty, out var found) ? found : null;
        }

        internal string Name
        {
            get
            {
                if (Keyword == null)
                    FromKeyword(string.Empty);
                return Keyword ?? ToString();
            }
        }

        public bool Equals(DicomTag other) => other != null && other.Group == Group && other.Element == Element;

        public override bool Equals(object obj) => Equals(obj as DicomTag);

        public override int GetHashCode() => (Group << 16) | Element;

        public int CompareTo(DicomTag other) => GetHashCode().CompareTo(other.GetHashCode());

        public override string ToString() => $"({Group:X4},{Element:X4})";

        private static DicomTag T(ushort group, ushort element) => new DicomTag(group, element);

        public static readonly DicomTag MediaStorageSOPClassUID = T(0x0002, 0x0002);
        public static readonly DicomTag MediaStorageSOPInstanceUID = T(0x0002, 0x0003);
        public static readonly DicomTag TransferSyntaxUID = T(0x0002, 0x0010);
        public static readonly DicomTag SpecificCharacterSet = T(0x0008, 0x0005);
        public static readonly DicomTag SOPClassUID = T(0x0008, 0x0016);
        public static readonly DicomTag SOPInstanceUID = T(0x0008, 0x0018);
        public static readonly DicomTag StudyDate = T(0x0008, 0x0020);
        public static readonly DicomTag SeriesDate = T(0x0008, 0x0021);
        public static readonly DicomTag StudyTime = T(0x0008, 0x0030);
        public static readonly DicomTag SeriesTime = T(0x0008, 0x0031);
        public static readonly DicomTag AccessionNumber = T(0x0008, 0x0050);
        public static readonly DicomTag Modality = T(0x0008, 0x0060);
        public static readonly DicomTag ModalitiesInStudy = T(0x0008, 0x0061);
        public static readonly DicomTag ConversionType = T(0x0008, 0x0064);
        public static readonly DicomTag Manufacturer = T(0x0008, 0x0070);
        public static readonly DicomTag InstitutionName = T(0x0008, 0x0080);
        public static readonly DicomTag ReferringPhysicianName = T(0x0008, 0x0090);
        public static readonly DicomTag StationName = T(0x0008, 0x1010);
        public static readonly DicomTag StudyDescription = T(0x0008, 0x1030);
        public static readonly DicomTag OperatorsName = T(0x0008, 0x1070);
        public static readonly DicomTag ManufacturerModelName = T(0x0008, 0x1090);
        public static readonly DicomTag PatientName = T(0x0010, 0x0010);
        public static readonly DicomTag PatientID = T(0x0010, 0x0020);
        public static readonly DicomTag PatientBirthDate = T(0x0010, 0x0030);
        public static readonly DicomTag PatientSex = T(0x0010, 0x0040);
        public static readonly DicomTag OtherPatientIDsRETIRED = T(0x0010, 0x1000);
        public static readonly DicomTag PatientAge = T(0x0010, 0x1010);
        public static readonly DicomTag PatientSize = T(0x0010, 0x1020);
        public static readonly DicomTag PatientWeight = T(0x0010, 0x1030);
        public static readonly DicomTag MedicalAlerts = T(0x0010, 0x2000);
        public static readonly DicomTag Allergies = T(0x0010, 0x2110);
        public static readonly DicomTag PregnancyStatus = T(0x0010, 0x21C0);
        public static readonly DicomTag StudyInstanceUID = T(0x0020, 0x000D);
        public static readonly DicomTag SeriesInstanceUID = T(0x0020, 0x000E);
        public static readonly DicomTag StudyID = T(0x0020, 0x0010);
        public static readonly DicomTag SeriesNumber = T(0x0020, 0x0011);
        public static readonly DicomTag InstanceNumber = T(0x0020, 0x0013);
        public static readonly DicomTag SamplesPerPixel = T(0x0028, 0x0002);
        public static readonly DicomTag PhotometricInterpretation = T(0x0028, 0x0004);
        public static readonly DicomTag PlanarConfiguration = T(0x0028, 0x0006);
        public static readonly DicomTag NumberOfFrames = T(0x0028, 0x0008);
        public static readonly DicomTag Rows = T(0x0028, 0x0010);
        public static readonly DicomTag Columns = T(0x0028, 0x0011);
        public static readonly DicomTag BitsAllocated = T(0x0028, 0x0100);
        public static readonly DicomTag BitsStored = T(0x0028, 0x0101);
        public static readonly DicomTag HighBit = T(0x0028, 0x0102);
        public static readonly DicomTag PixelRepresentation = T(0x0028, 0x0103);
        public static readonly DicomTag RequestingPhysician = T(0x0032, 0x1032);
        public static readonly DicomTag RequestingService = T(0x0032, 0x1033);
        public static readonly DicomTag RequestedProcedureDescription = T(0x0032, 0x1060);
        public static readonly DicomTag RequestedContrastAgent = T(0x0032, 0x1070);
        public static readonly DicomTag AdmissionID = T(0x0038, 0x0010);
        public static readonly DicomTag CurrentPatientLocation = T(0x0038, 0x0300);
        public static readonly DicomTag ScheduledStationAETitle = T(0x0040, 0x0001);
        public static readonly DicomTag ScheduledProcedureStepStartDate = T(0x0040, 0x0002);
        public static readonly DicomTag ScheduledProcedureStepStartTime = T(0x0040, 0x0003);
        public static readonly DicomTag ScheduledPerformingPhysicianName = T(0x0040, 0x0006);
        public static readonly DicomTag ScheduledProcedureStepDescription = T(0x0040, 0x0007);
        public static readonly DicomTag ScheduledProcedureStepID = T(0x0040, 0x0009);
        public static readonly DicomTag ScheduledStationName = T(0x0040, 0x0010);
        public static readonly DicomTag ScheduledProcedureStepLocation = T(0x0040, 0x0011);
        public static readonly DicomTag PreMedication = T(0x0040, 0x0012);
        public static readonly DicomTag ScheduledProcedureStepStatus = T(0x0040, 0x0020);
        public static readonly DicomTag ScheduledProcedureStepSequence = T(0x0040, 0x0100);
        public static readonly DicomTag RequestedProcedureID = T(0x0040, 0x1001);
        public static readonly DicomTag RequestedProcedurePriority = T(0x0040, 0x1003);
        public static readonly DicomTag AssertionComments = T(0x0044, 0x0104);
        public static readonly DicomTag PixelData = T(0x7FE0, 0x0010);
    }
}
