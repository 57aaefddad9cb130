/*
 * Database helpers that look up Device rows and record device sign-in and sign-out. SignIn finds a
 * device by model plus serial number, inserts or updates its row with a fresh token, and registers
 * it with DeviceService under that token. GetDeviceByToken later resolves the token back to the
 * row, and SignOut clears it. A static lock serializes sign-ins, and the database type, read once,
 * decides which clock stamps the sign-in time.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Sqlite;
using Telvevan.FibroViewLite.DS.Dtos;
using Telvevan.FibroViewLite.DS.Services;
using LinqToDB;
using System;
using System.Linq;

namespace Telvevan.FibroViewLite.DS
{
    internal static class IDataContextExtensions
    {
        /// <summary>
        /// 获取设备
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        internal static Dtos.Device GetDeviceByToken(this IDataContext db, string token)
        {
            // An empty token returns null without querying. A device whose token SignOut cleared
            // is therefore never matched here.
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }
            return db.GetTable<Dtos.Device>().FirstOrDefault(x => x.SigninToken == token);
        }

        /// <summary>
        /// 设备获取
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        internal static Dtos.Device GetDeviceById(this IDataContext db, string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            return db.GetTable<Dtos.Device>().FirstOrDefault(x => x.Uid == id);
        }



        /// <summary>
        /// Held for the whole of SignIn, so two concurrent sign-ins for the same device cannot both
        /// miss the lookup and insert duplicate rows.
        /// </summary>
        static readonly object _signLock = new Object();

        /// <summary>
        /// Read once, when the class is first used. Its Key selects UTC sign-in times for MySql and
        /// local time for every other database.
        /// </summary>
        private static KeyValue<DbType, DatabaseConfig> dbTypeConfig = DatabaseConfigExtensions.GetDatabaseInfo();
        /// <summary>
        /// 设备登录
        /// </summary>
        /// <param name="db"></param>
        /// <param name="request"></param>
        /// <param name="ai"></param>
        /// <returns></returns>
        internal static string SignIn(this IDataContext db, SigninRequest request, ActivationInfo ai)
        {
            lock (_signLock)
            {
                var model = request.Model;
                var serialNumber = request.SN;
                var softwareVersion = request.SoftewareVersion;
                var culture = request.Culture;
                var ipaddress = request.IPAddress;

                // Without a serial number, no row is written or registered. The caller still gets
                // a new GUID, which matches no stored token.
                if (string.IsNullOrEmpty(serialNumber))
                {
                    return Guid.NewGuid().ToString();
                }

                var device = db.GetTable<Dtos.Device>().FirstOrDefault(x => x.Model == model && x.SerialNumber == serialNumber);
                if (device == null)
                {
                    device = new Dtos.Device
                    {
                        Uid = Guid.NewGuid().ToString(),
                        Active = IsActive(ai, serialNumber),
                        Model = model,
                        SerialNumber = serialNumber,
                        SoftwareVersion = softwareVersion,
                        Culture = culture,
                        SigninToken = Guid.NewGuid().ToString(),
                        SigninTime = dbTypeConfig.Key == DbType.MySql ? DateTime.UtcNow : DateTime.Now,
                        SigninRawRequest = request.RawData,
                        DisplayName = model + "(" + serialNumber + ")",
                        IPAddress = ipaddress
                    };
                    db.Insert(device);
                }
                else
                {
                    // Model, serial number, Uid and DisplayName keep their first values. Culture
                    // and IPAddress are overwritten even when the request leaves them null.
                    device.SoftwareVersion = request.SoftewareVersion;
                    device.Culture = request.Culture;
                    device.Active = IsActive(ai, serialNumber);
                    // Each sign-in issues a new token, so a token from an earlier sign-in no
                    // longer finds this device.
                    device.SigninToken = Guid.NewGuid().ToString();
                    device.SigninTime = dbTypeConfig.Key == DbType.MySql ? DateTime.UtcNow : DateTime.Now;
                    device.SigninRawRequest = request.RawData;
                    device.IPAddress = ipaddress;
                    db.Update(device);
                }
                Services.DeviceService.Instance.AddLoginDevice(device.SigninToken, device); 
                return device.SigninToken;
            }
        }


        /// <summary>
        /// Without activation info, every device is stored as inactive. Otherwise the licence check
        /// on the serial number decides, and its nullable result is stored unchanged.
        /// </summary>
        static bool? IsActive(ActivationInfo ai, string sn)
        {
            if (ai == null)
            {
                return false;
            }
            return ai.IsDeviceLicensed(sn);
        }

        /// <summary>
        /// 设备登出
        /// </summary>
        /// <param name="db"></param>
        /// <param name="request"></param>
        internal static void SignOut(this IDataContext db, SignoutRequest request)
        {
            var model = request.Model;
            var sn = request.SN;

            // Unknown devices are ignored. For a match, only the token is cleared, which ends
            // lookups by token while the row itself stays.
            var deviceDb = db.GetTable<Dtos.Device>().FirstOrDefault(x => x.Model == model && x.SerialNumber == sn);
            if (deviceDb != null)
            {
                deviceDb.SigninToken = null;
                db.Update(deviceDb);
            }
        }
    }

}
