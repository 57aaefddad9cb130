/*
 * Adds, updates, reads and removes prepaid exam keys in the realtime_ppe_key_payload table with
 * Dapper SQL on the repositories' connections. Each insert, update or delete that changes at least
 * one row sends a PPEChanged message through the message hub proxy. SynchronousPPEAsync decodes a
 * device's encrypted keys through the QR code service and adds the ones the table lacks.
 * QueryByDevicesAsync and GetAlertString read every key and filter in memory by device, expiry and
 * exams left.
 */
using Dapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Common.QRCoder;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.PPEModel;

namespace Telvevan.Business.Service
{
    /// <summary>
    /// Prepaid exam keys (PPE keys) in realtime_ppe_key_payload, keyed by UID. Every change is pushed
    /// to the clients as a PPEChanged message.
    /// </summary>
    public class PPEService : IPPEManagementService
    {
        private readonly IDbContext _dbContext;
        private readonly IMessageHubProxy _proxy;
        private readonly ILogger _log;
        public IQRCodeService _qrCodeService;

        /// <summary>
        /// Column list shared by the insert and the update. UID must stay first, because the update
        /// skips the first column and matches rows on UID.
        /// </summary>
        private const string Columns = "UID, IssueTo, InstitutionId, InstitutionName, VelmeTecDevice, ExpireOn, ExamCount, CreatedOn, RemainingTimes, DeviceSystemVersion, FileExpireOn, ImportedAt, Imported";

        public PPEService(IServiceContainer container, IMessageHubProxy proxy)
        {
            _dbContext = container.Resolve<IDbContext>();
            _log = container.Resolve<ILogger>();
            _qrCodeService = container.Resolve<IQRCodeService>();
            _proxy = proxy;
        }

        /// <summary>
        /// Stores a key given as any payload shape (RealtimePPEKeyPayload, RealtimePPEKey or its JSON).
        /// </summary>
        public async Task<bool> AddPPEAsync(object model)
        {
            // An IRealtimePPEKey is used as it is and a string is read as JSON. Any other object
            // is serialised to JSON and read back as RealtimePPEKey, so its properties with
            // matching names carry over.
            var key = model as IRealtimePPEKey ?? JsonConvert.DeserializeObject<RealtimePPEKey>(model as string ?? JsonConvert.SerializeObject(model));
            // Turns the column list into parameters, e.g. "UID, IssueTo" becomes "@UID, @IssueTo",
            // which Dapper fills from the key's properties of the same names.
            var sql = $"INSERT INTO realtime_ppe_key_payload ({Columns}) VALUES (@{Columns.Replace(", ", ", @")})";
            var rows = await _dbContext.RealtimePPEKeyPayloadRepo.Connection.ExecuteAsync(sql, key);
            if (rows > 0)
            {
                Notify(PPEChanged.PPEChangedType.Add, key);
            }
            return rows > 0;
        }

        public async Task<int> RemovePPEAsync(RealtimePPEKeyPayload model)
        {
            var rows = await _dbContext.RealtimePPEKeyPayloadRepo.Connection.ExecuteAsync("DELETE FROM realtime_ppe_key_payload WHERE UID = @UID", new { model.UID });
            if (rows > 0)
            {
                Notify(PPEChanged.PPEChangedType.Remove, model);
            }
            return rows;
        }

        public async Task<int> UpdatePPEAsync(IRealtimePPEKey model)
        {
            // Builds "IssueTo = @IssueTo, InstitutionId = @InstitutionId, …" from every column but
            // UID. Every other column is overwritten, with null wherever the model holds null.
            var sets = string.Join(", ", Columns.Split(new[] { ", " }, StringSplitOptions.None).Skip(1).Select(c => $"{c} = @{c}"));
            var rows = await _dbContext.RealtimePPEKeyPayloadRepo.Connection.ExecuteAsync($"UPDATE realtime_ppe_key_payload SET {sets} WHERE UID = @UID", model);
            if (rows > 0)
            {
                Notify(PPEChanged.PPEChangedType.Update, model);
            }
            return rows;
        }

        public async Task<RealtimePPEKeyPayload> GetPPEByUidAsync(string uid)
        {
            // Null when no row has the UID; SynchronousPPEAsync relies on this to tell which keys
            // are new.
            return await _dbContext.RealtimePPEKeyRepo.Connection.QueryFirstOrDefaultAsync<RealtimePPEKey>("SELECT * FROM realtime_ppe_key_payload WHERE UID = @uid", new { uid });
        }

        public async Task<IEnumerable<RealtimePPEKeyPayload>> GetAllPPEAsync()
        {
            return await _dbContext.RealtimePPEKeyRepo.Connection.QueryAsync<RealtimePPEKey>("SELECT * FROM realtime_ppe_key_payload");
        }

        /// <summary>
        /// Stores the encrypted keys a device sends that the server does not hold yet, and returns the
        /// UIDs of the keys the server now holds for it. Keys that cannot be read are logged and skipped.
        /// </summary>
        public async Task<List<string>> SynchronousPPEAsync(SynchronizePpeModel synchronizePpeModel)
        {
            var result = new List<string>();
            // A null model or a null key list gives an empty result.
            foreach (var encryptPpeKey in synchronizePpeModel?.EncryptPpeKeys ?? new List<string>())
            {
                try
                {
                    // 4.x devices send the 4.1.7 layout; later ones add the database id (PPEKeyUID).
                    var payload = (synchronizePpeModel.Version ?? "").StartsWith("4")
                        ? _qrCodeService.Parse<PPEKeyPayloadFor4_1_7>(encryptPpeKey).ToPPEPayloadViewModel()
                        : _qrCodeService.Parse<PPEKeyPayLoadForOffline>(encryptPpeKey).ToPPEPayloadViewModel();
                    // A key that is already stored is left unchanged, but its UID is still
                    // returned.
                    if (await GetPPEByUidAsync(payload.UID) == null)
                    {
                        // A new key starts with all its exams left. When it names no device, it
                        // takes the sending device's serial number.
                        payload.RemainingTimes = payload.ExamCount;
                        payload.DeviceSystemVersion = synchronizePpeModel.Version;
                        if (string.IsNullOrEmpty(payload.VelmeTecDevice))
                        {
                            payload.VelmeTecDevice = synchronizePpeModel.DeviceSN;
                        }
                        if (!await AddPPEAsync(payload))
                        {
                            // A key whose insert stored no row is left out of the result.
                            continue;
                        }
                    }
                    result.Add(payload.UID);
                }
                catch (Exception ex)
                {
                    // A key that fails to parse or to store is logged, and the loop goes on with
                    // the next one.
                    _log.Error($"PPE sync from {synchronizePpeModel.DeviceSN}: key not read", ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Keys whose device list (comma separated) names one of the devices.
        /// </summary>
        public async Task<IEnumerable<RealtimePPEKeyPayload>> QueryByDevicesAsync(IEnumerable<string> devies)
        {
            // Device names match regardless of case, and a null list matches nothing.
            var devices = new HashSet<string>(devies ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var all = await GetAllPPEAsync();
            // Each key's device field is split on commas and trimmed, so "SN1, sn2" matches the
            // devices SN1 and SN2. A key with no device matches only an empty device name.
            return all.Where(p => (p.VelmeTecDevice ?? string.Empty).Split(',').Any(d => devices.Contains(d.Trim()))).ToList();
        }

        /// <summary>
        /// Warns when the device's unexpired keys have at most remainingCount exams left, or expire
        /// within remainingNumberOdDay days; empty when neither holds.
        /// </summary>
        public async Task<string> GetAlertString(string device, int remainingCount, int remainingNumberOdDay)
        {
            var now = DateTime.UtcNow;
            // A key with no expiry date counts as unexpired, and expiry is compared in UTC.
            var keys = (await QueryByDevicesAsync(new[] { device })).Where(k => k.ExpireOn == null || k.ExpireOn.Value.ToUniversalTime() > now).ToList();
            var alerts = new List<string>();
            // Exams left are summed over the unexpired keys. With no such keys the sum is 0, so
            // any remainingCount of 0 or more raises the count warning.
            var remaining = keys.Sum(k => k.RemainingTimes);
            if (remaining <= remainingCount)
            {
                alerts.Add($"设备{device}的PPE剩余检查次数为{remaining}次");
            }
            // Days to expiry round up, e.g. 2.1 days left gives 3. Keys with no date are left out.
            var expiring = keys.Where(k => k.ExpireOn.HasValue).Select(k => (int)Math.Ceiling((k.ExpireOn.Value.ToUniversalTime() - now).TotalDays)).ToList();
            // Only the soonest expiry is checked and reported.
            if (expiring.Any() && expiring.Min() <= remainingNumberOdDay)
            {
                alerts.Add($"设备{device}的PPE将在{expiring.Min()}天后过期");
            }
            // The warnings are joined with a full-width semicolon; with no warnings the result is
            // empty.
            return string.Join("；", alerts);
        }

        private void Notify(PPEChanged.PPEChangedType type, IRealtimePPEKey key)
        {
            try
            {
                // Nothing is sent when no proxy was given. A failed send is only logged, so it
                // does not fail the database change already made.
                _proxy?.PPEChanged(new PPEChanged { Type = type, RealtimePPEKeyPayload = key });
            }
            catch (Exception ex)
            {
                _log.Error("PPEChanged notification failed", ex);
            }
        }
    }
}
