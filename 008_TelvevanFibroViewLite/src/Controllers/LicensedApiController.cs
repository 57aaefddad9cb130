/*
 * Provides license handling for derived API controllers, using a License.lic file under the
 * workspace config root. GetLicense validates that file against a public certificate embedded in
 * the application assembly and keeps the result in a static field shared by every instance.
 * SetLicense validates new license text with the same certificate, imports a valid license through
 * the institution service, backs up the current file and replaces it. GetRawLicense returns the
 * file text without validation.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Telvevan.Business.Service;
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using Telvevan.Core.Helpers;
using Telvevan.Core.Licensing;
using Telvevan.Core.Licensing.License;
using Telvevan.FibroViewLite.Service;

namespace Telvevan.FibroViewLite.Controllers
{
    /// <summary>
    /// API service which uses license
    /// </summary>
    public class LicensedApiController : ApiControllerBase
    {
        /// <summary>
        /// Static, so one validation result is shared across all instances and requests; GetLicense
        /// fills it and SetLicense replaces it.
        /// </summary>
        private static LicenseValidationResult _license;
        private readonly IServerWorkspace _workspace;
        private readonly string _licPath;
        private readonly IInstitutionBIService _institutionBLService;

        /// <summary>
        /// Initializes a new instance of the <see cref="LicensedApiController"/> class.
        /// </summary>
        /// <param name="container">service container</param>
        public LicensedApiController(IServiceContainer container)
            : base(container)
        {
            this._workspace = container.Resolve<IServerWorkspace>();
            this._licPath = Path.Combine(this._workspace.ConfigRoot.FullName, "License.lic");
            this._institutionBLService = container.Resolve<IInstitutionBIService>();
        }

        /// <summary>
        /// Get license
        /// </summary>
        /// <returns>license</returns>
        protected LicenseValidationResult GetLicense()
        {
            // The cast to object makes this a reference comparison, bypassing any == operator on
            // the result type. Once the field is set, later calls return it without asking FSCache
            // again.
            if ((object)_license == null)
            {
                // The validation factory is handed to FSCache under this key, with an expiry ten
                // minutes from now.
                _license = FSCache.GetOrAdd(
                    "GetLicenseInfo",
                    () =>
                    {
                        var publicCert = GetEmbededPublicCert();
                        return LicenseValidator.Validate<FibroViewLiteLicense>(new FileInfo(this._licPath), publicCert);
                    },
                    null,
                    DateTime.Now.AddMinutes(10));
            }

            return _license;
        }

        /// <summary>
        /// get raw license
        /// </summary>
        /// <returns>raw license</returns>
        protected string GetRawLicense()
        {
            if (!File.Exists(this._licPath))
            {
                return null;
            }
            else
            {
                return File.ReadAllText(this._licPath);
            }
        }

        /// <summary>
        /// Save license to permanent path
        /// </summary>
        /// <param name="rawLicense">raw license</param>
        /// <param name="isInit">whether the license file is left unchanged</param>
        protected async Task<LicenseValidationResult> SetLicense(string rawLicense, bool isInit = false)
        {
            var license = rawLicense;
            var publicCert = GetEmbededPublicCert();
            var validationResult = LicenseValidator.Validate<FibroViewLiteLicense>(license, publicCert);
            // Nothing is imported, backed up or written unless validation gives a Valid status;
            // otherwise the result, possibly null, is returned as is.
            if (validationResult != null && validationResult.Status == LicenseStatus.Valid)
            {
                if (validationResult.License is FibroViewLiteLicense fibroViewLitelicense)
                {
                    await this._institutionBLService.ImportLicense(validationResult);
                }

                if (File.Exists(this._licPath))
                {
                    // The backup name adds the current time as yyMMddHHmmss plus ".bak" to the
                    // license path.
                    var backupPath = string.Format("{0}.{1:yyMMddHHmmss}.bak", this._licPath, DateTime.Now);
                    File.Copy(this._licPath, backupPath);
                }

                // With isInit set, the license is still imported and the old file still backed up,
                // but the file and the static result stay unchanged.
                if (!isInit)
                {
                    File.WriteAllText(this._licPath, license);
                    _license = validationResult;
                }
            }
            return validationResult;
        }

        /// <summary>
        /// Get embeded cert
        /// </summary>
        /// <returns>cert bytes</returns>
        private static byte[] GetEmbededPublicCert()
        {
            var get = FSCache.GetOrAdd("GetEmbededPublicCert", () =>
            {
                // The certificate comes from the assembly defining WebApp and is cached for six
                // minutes under its own key.
                var assembly = Assembly.GetAssembly(typeof(WebApp));
                byte[] bytes = ResourceHelper.GetEmbededResourceAsBytes("telvevan_fibroviewlite_public_cert.cer", assembly);
                return bytes;
            }, null, DateTime.Now.AddMinutes(6));
            return get;
        }
    }
}
