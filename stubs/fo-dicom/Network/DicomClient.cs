// Stand-in for fo-dicom 4 (Dicom.Core): DicomClient. No DICOM network is spoken: the called device is a
// stand-in made of folders, <root>/<host>_<port>/<called AE>, where <root> is appSettings
// "Dicom.StandIn.Root" or the environment variable FO_DICOM_STANDIN_ROOT, else <temp>/fo-dicom-standin.
// A missing device folder refuses the association as a closed port does. C-ECHO answers Success;
// worklist C-FIND answers one Pending response per item of <device>/worklist/*.json (JSON: tag keyword ->
// value, ScheduledProcedureStepSequence an array of such objects) that matches the query's non-empty keys
// (* and ? wildcards; a date range on ScheduledProcedureStepStartDate), with the query's return keys the
// item lacks given back empty, then Success; C-STORE writes the file to <device>/store/<SOPInstanceUID>.json
// and answers Success.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Dicom.Network.Client
{
    public class DicomClient
    {
        private readonly List<DicomRequest> _requests = new List<DicomRequest>();

        public DicomClient(string host, int port, bool useTls, string callingAe, string calledAe)
        {
            Host = host;
            Port = port;
            UseTls = useTls;
            CallingAe = callingAe;
            CalledAe = calledAe;
        }

        public string Host { get; }

        public int Port { get; }

        public bool UseTls { get; }

        public string CallingAe { get; }

        public string CalledAe { get; }

        public static string Root
        {
            get
            {
                var root = ConfigurationManager.AppSettings["Dicom.StandIn.Root"];
                if (string.IsNullOrWhiteSpace(root))
                    root = Environment.GetEnvironmentVariable("FO_DICOM_STANDIN_ROOT");
                return string.IsNullOrWhiteSpace(root) ? Path.Combine(Path.GetTempPath(), "fo-dicom-standin") : root;
            }
        }

        /// <summary>The folder of the device that <paramref name="host"/>:<paramref name="port"/> with AE title <paramref name="calledAe"/> stands for.</summary>
        public static string DeviceFolder(string host, int port, string calledAe)
        {
            return Path.Combine(Root, Safe(host) + "_" + port, Safe(calledAe));
        }

        public void NegotiateAsyncOps(int invoked = 1, int performed = 1)
        {
        }

        public Task AddRequestAsync(DicomRequest request)
        {
            _requests.Add(request ?? throw new ArgumentNullException(nameof(request)));
            return Task.CompletedTask;
        }

        public Task SendAsync(CancellationToken cancellationToken = default)
        {
            var device = DeviceFolder(Host, Port, CalledAe);
            if (!Directory.Exists(device))
            {
                _requests.Clear();
                throw new SocketException(10061);
            }
            var requests = _requests.ToList();
            _requests.Clear();
            foreach (var request in requests)
            {
                cancellationToken.ThrowIfCancellationRequested();
                switch (request)
                {
                    case DicomCEchoRequest echo:
                        echo.Complete(DicomStatus.Success, null);
                        break;
                    case DicomCFindRequest find:
                        foreach (var item in FindWorklist(device, find.Dataset))
                            find.Complete(DicomStatus.Pending, item);
                        find.Complete(DicomStatus.Success, null);
                        break;
                    case DicomCStoreRequest store:
                        var folder = Directory.CreateDirectory(Path.Combine(device, "store")).FullName;
                        var uid = store.File.Dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, Guid.NewGuid().ToString("N"));
                        store.File.Save(Path.Combine(folder, Safe(uid) + ".json"));
                        store.Complete(DicomStatus.Success, null);
                        break;
                    default:
                        request.Complete(DicomStatus.NoSuchSOPClass, null);
                        break;
                }
            }
            return Task.CompletedTask;
        }

        private static IEnumerable<DicomDataset> FindWorklist(string device, DicomDataset query)
        {
            var folder = Path.Combine(device, "worklist");
            if (!Directory.Exists(folder))
                yield break;
            foreach (var file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                var item = DicomDataset.FromJson(JObject.Parse(File.ReadAllText(file, Encoding.UTF8)));
                if (Matches(item, query))
                    yield return WithReturnKeys(item, query);
            }
        }

        /// <summary>
        /// As a worklist SCP answers, every return key of the query is in the response: the keys the
        /// item lacks come back empty (zero length).
        /// </summary>
        private static DicomDataset WithReturnKeys(DicomDataset item, DicomDataset query)
        {
            foreach (var key in query.Values)
            {
                if (key.Value is List<DicomDataset> steps)
                {
                    if (item.GetRaw(key.Key) is List<DicomDataset> itemSteps && steps.Count > 0)
                        foreach (var step in itemSteps)
                            WithReturnKeys(step, steps[0]);
                    continue;
                }
                if (!item.Contains(key.Key))
                    item.SetRaw(key.Key, string.Empty);
            }
            return item;
        }

        private static bool Matches(DicomDataset item, DicomDataset query)
        {
            foreach (var key in query.Values)
            {
                if (key.Value is List<DicomDataset> steps)
                {
                    var itemSteps = item.GetRaw(key.Key) as List<DicomDataset> ?? new List<DicomDataset>();
                    if (steps.Count > 0 && !itemSteps.Any(s => steps.All(q => Matches(s, q))))
                        return false;
                    continue;
                }
                if (key.Value is DicomDateRange range)
                {
                    var date = item.GetSingleValueOrDefault(key.Key, string.Empty);
                    if (!DateTime.TryParseExact(date, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var value) || !range.Contains(value))
                        return false;
                    continue;
                }
                var wanted = key.Value as string;
                if (string.IsNullOrEmpty(wanted) || wanted == "*")
                    continue;
                var actual = item.GetSingleValueOrDefault(key.Key, string.Empty);
                var pattern = "^" + Regex.Escape(wanted).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (!Regex.IsMatch(actual, pattern, RegexOptions.IgnoreCase))
                    return false;
            }
            return true;
        }

        private static string Safe(string name)
        {
            name = name ?? string.Empty;
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Trim();
        }
    }
}
