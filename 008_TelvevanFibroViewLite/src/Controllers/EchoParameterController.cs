/*
 * Exposes two GET actions: one returns its query parameters as JSON, the other reports two health
 * checks. The check looks for a local share named "Monitoring" and tries an FTP directory listing
 * with the server and credentials read from configuration, giving "OK" or "NotOK" for each.
 * Exceptions in either action go through the base class's Error result.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using Telvevan.Core;
using Telvevan.Core.ApiService;
using System.Linq;
using System.Net;
using System.Collections.Generic;

namespace Telvevan.FibroViewLite.Controllers
{
    public class EchoParameterController : ApiControllerBase
    {

        public EchoParameterController(IServiceContainer serviceContainer)
          : base(serviceContainer)
        {
        }

        [HttpGet]
        public async Task<IHttpActionResult> Get(string version,string content,string iv="")
        {
            try
            {
                // The anonymous object's property names become the JSON keys, so an omitted iv
                // comes back as an empty string.
                return Json(new {version, content,iv});
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> Check()
        {
            try
            {
                // The == comparison is ordinal and case-sensitive, so a share named "monitoring"
                // does not count.
                bool isFTPCheck=GetShares().Any(s => s.NetName == "Monitoring");
                string url = _config.GetStringValue("Plugin.FTPUpload.Server");
                string username = _config.GetStringValue("Plugin.FTPUpload.Username");
                string password = _config.GetStringValue("Plugin.FTPUpload.Password");
                string domain = _config.GetStringValue("Plugin.FTPUpload.Domain");
                // The login name joins domain and username with a backslash, e.g. "CORP" and "ftp"
                // become "CORP\ftp".
                bool isServerCheck = IsValidFTPConnection(url, domain + "\\" + username, password, out string error);
                return Json(new { check_ftp = isFTPCheck? "OK" : "NotOK", check_server = isServerCheck ? "OK" : "NotOK" });
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        private IEnumerable<NetShare.ShareInfo> GetShares()
        {
            // A null result becomes an empty sequence, so the Any check yields false instead of
            // throwing.
            return NetShare.GetShares("localhost",0) ?? Enumerable.Empty<NetShare.ShareInfo>();
        }
        private static bool IsValidFTPConnection(string url,
                              string user,
                              string password, out string error)
        {
            error = string.Empty;
            bool isError = false;
            try
            {
                System.Net.FtpWebRequest request = (FtpWebRequest)System.Net.WebRequest.Create(url);
                request.Method = System.Net.WebRequestMethods.Ftp.ListDirectory;
                request.Credentials = new System.Net.NetworkCredential(user,
                                                                       password);

                // Getting the response performs the login and listing; the body is never read, and
                // disposing it closes the response.
                using (var response = (FtpWebResponse)request.GetResponse())
                {
                }
            }
            catch (WebException e)
            {
                // Only a WebException makes the check fail here; other exceptions, such as a
                // malformed URL in Create, reach Check's catch and become an Error result.
                error = e.Message;
                
                isError = true;
            }
            return !isError;
        }
    }
}
