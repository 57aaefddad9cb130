// Stand-in for fo-dicom 4 (Dicom.Core): the DIMSE requests and responses the code sends (C-ECHO,
// worklist C-FIND, C-STORE) and their statuses.
namespace Dicom.Network
{
    public sealed class DicomStatus
    {
        private DicomStatus(ushort code, string state, string description)
        {
            Code = code;
            State = state;
            Description = description;
        }

        public ushort Code { get; }

        /// <summary>
        /// State is a plain string here ("Success", "Pending", "Failure"), where fo-dicom's
        /// DicomStatus.State is the DicomState enum.
        /// </summary>
        public string State { get; }

        public string Description { get; }

        /// <summary>
        /// This stub defines only these four statuses, while fo-dicom's DicomStatus has many more,
        /// among them Cancel and the warning statuses.
        /// </summary>
        public static readonly DicomStatus Success = new DicomStatus(0x0000, "Success", "Success");
        public static readonly DicomStatus Pending = new DicomStatus(0xFF00, "Pending", "Pending");
        public static readonly DicomStatus ProcessingFailure = new DicomStatus(0x0110, "Failure", "Processing Failure");
        public static readonly DicomStatus NoSuchSOPClass = new DicomStatus(0x0118, "Failure", "No Such SOP Class");

        public override string ToString() => $"{Description} [{Code:x4}]";
    }

    public abstract class DicomRequest
    {
        protected DicomRequest(DicomDataset dataset = null)
        {
            Dataset = dataset;
        }

        public DicomDataset Dataset { get; set; }

        internal abstract void Complete(DicomStatus status, DicomDataset dataset);
    }

    public abstract class DicomResponse
    {
        protected DicomResponse(DicomStatus status, DicomDataset dataset)
        {
            Status = status;
            Dataset = dataset;
        }

        public DicomStatus Status { get; }

        public DicomDataset Dataset { get; }

        public bool HasDataset => Dataset != null;

        public override string ToString() => $"{GetType().Name.Replace("Dicom", string.Empty)} [{Status}]";
    }

    public class DicomCEchoResponse : DicomResponse
    {
        public DicomCEchoResponse(DicomStatus status)
            : base(status, null)
        {
        }
    }

    public class DicomCEchoRequest : DicomRequest
    {
        public delegate void ResponseDelegate(DicomCEchoRequest request, DicomCEchoResponse response);

        public ResponseDelegate OnResponseReceived { get; set; }

        internal override void Complete(DicomStatus status, DicomDataset dataset) => OnResponseReceived?.Invoke(this, new DicomCEchoResponse(status));
    }

    public class DicomCFindResponse : DicomResponse
    {
        public DicomCFindResponse(DicomStatus status, DicomDataset dataset)
            : base(status, dataset)
        {
        }
    }

    public class DicomCFindRequest : DicomRequest
    {
        public delegate void ResponseDelegate(DicomCFindRequest request, DicomCFindResponse response);

        public DicomCFindRequest(DicomDataset dataset)
            : base(dataset)
        {
        }

        public ResponseDelegate OnResponseReceived { get; set; }

        internal override void Complete(DicomStatus status, DicomDataset dataset) => OnResponseReceived?.Invoke(this, new DicomCFindResponse(status, dataset));

        /// <summary>A Modality Worklist query: the given values are matching keys, the rest return keys.</summary>
        public static DicomCFindRequest CreateWorklistQuery(string patientId = null, string patientName = null, string stationAE = null,
            string stationName = null, string modality = null, DicomDateRange scheduledDateTime = null)
        {
            var dataset = new DicomDataset()
                .AddOrUpdate(DicomTag.PatientID, patientId ?? string.Empty)
                .AddOrUpdate(DicomTag.PatientName, patientName ?? string.Empty)
                .AddOrUpdate(DicomTag.PatientBirthDate, string.Empty)
                .AddOrUpdate(DicomTag.PatientSex, string.Empty)
                .AddOrUpdate(DicomTag.PatientWeight, string.Empty)
                .AddOrUpdate(DicomTag.MedicalAlerts, string.Empty)
                .AddOrUpdate(DicomTag.Allergies, string.Empty)
                .AddOrUpdate(DicomTag.AccessionNumber, string.Empty)
                .AddOrUpdate(DicomTag.StudyInstanceUID, string.Empty)
                .AddOrUpdate(DicomTag.RequestingPhysician, string.Empty)
                .AddOrUpdate(DicomTag.RequestedProcedureDescription, string.Empty)
                .AddOrUpdate(DicomTag.RequestedProcedureID, string.Empty)
                .AddOrUpdate(DicomTag.RequestedProcedurePriority, string.Empty)
                .AddOrUpdate(DicomTag.AdmissionID, string.Empty)
                .AddOrUpdate(DicomTag.CurrentPatientLocation, string.Empty);
            var step = new DicomDataset()
                .AddOrUpdate(DicomTag.ScheduledStationAETitle, stationAE ?? string.Empty)
                .AddOrUpdate(DicomTag.ScheduledStationName, stationName ?? string.Empty)
                .AddOrUpdate(DicomTag.Modality, modality ?? string.Empty)
                .AddOrUpdate(DicomTag.ScheduledProcedureStepStartDate, string.Empty)
                .AddOrUpdate(DicomTag.ScheduledProcedureStepStartTime, string.Empty)
                .AddOrUpdate(DicomTag.ScheduledPerformingPhysicianName, string.Empty)
                .AddOrUpdate(DicomTag.ScheduledProcedureStepDescription, string.Empty)
                .AddOrUpdate(DicomTag.ScheduledProcedureStepID, string.Empty)
                .AddOrUpdate(DicomTag.ScheduledProcedureStepLocation, string.Empty)
                .AddOrUpdate(DicomTag.PreMedication, string.Empty)
                .AddOrUpdate(DicomTag.RequestedContrastAgent, string.Empty);
            if (scheduledDateTime != null)
                step.SetRaw(DicomTag.ScheduledProcedureStepStartDate, scheduledDateTime);
            dataset.AddOrUpdate(new DicomSequence(DicomTag.ScheduledProcedureStepSequence, step));
            return new DicomCFindRequest(dataset);
        }
    }

    public class DicomCStoreResponse : DicomResponse
    {
        public DicomCStoreResponse(DicomStatus status, string sopInstanceUid)
            : base(status, null)
        {
            SOPInstanceUID = sopInstanceUid;
        }

        public string SOPInstanceUID { get; }

        public override string ToString() => $"C-Store response [{SOPInstanceUID}]: {Status}";
    }

    public class DicomCStoreRequest : DicomRequest
    {
        public delegate void ResponseDelegate(DicomCStoreRequest request, DicomCStoreResponse response);

        public DicomCStoreRequest(DicomFile file)
            : base(file.Dataset)
        {
            File = file;
        }

        public DicomFile File { get; }

        public ResponseDelegate OnResponseReceived { get; set; }

        internal override void Complete(DicomStatus status, DicomDataset dataset) =>
            OnResponseReceived?.Invoke(this, new DicomCStoreResponse(status, File.Dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, string.Empty)));
    }
}
