/*
 * Performs FTP upload, download, delete, rename and directory creation with one set of credentials
 * kept by the instance. Each operation builds its request through CreateFtpWebRequest (binary
 * mode, active data connection, keep-alive), awaits the server response and returns its status
 * code. The response and any streams are closed in finally whether the call succeeds or fails.
 * Exceptions, including the WebException that FtpWebRequest raises for an error reply, propagate
 * unchanged to the caller, so a returned code is a success reply.
 */
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Telvevan.Core
{
    /// <summary>
    /// 所支持的操作
    /// </summary>
    public class FtpClient
    {
        /// <summary>
        /// Buffer size for the stream copies in upload and download.
        /// </summary>
        private const int _bufferSize = 8192;
        private string _user;
        private string _password;
        private string _domain;
        /// <summary>
        /// The credentials are stored and sent with every request; domain goes into
        /// NetworkCredential alongside user name and password.
        /// </summary>
        public FtpClient(string userName,string password,string domain)
        {
            _user = userName;
            _password = password;
            _domain = domain;
        }

        /// <summary>
        /// 远程FTP上传，指定文件名:RemoteFtpUri/FileName
        /// </summary>
        /// <param name="uri">远程FTP：FileName</param>
        /// <param name="filePath">本地文件原地址</param>
        public async Task<FtpStatusCode> UploadAsync(string uri,string filePath)
        {
            FtpWebRequest _ftpRequest = null;
            FtpWebResponse _ftpResponse = null;
            Stream _ftpStream = null;
            FileStream _fs = null;
            try
            {
                _ftpRequest = CreateFtpWebRequest(uri,WebRequestMethods.Ftp.UploadFile);
                // The file is written to the request stream, and that stream is disposed before
                // the response is requested. FtpWebRequest completes the upload only once the
                // request stream is closed.
                using (_ftpStream= await _ftpRequest.GetRequestStreamAsync())
                {
                    using (_fs = File.OpenRead(filePath))
                    {
                        await _fs.CopyToAsync(_ftpStream, _bufferSize);
                    }
                }
                // The status code reflects the server's reply after the whole file has been sent.
                _ftpResponse = (FtpWebResponse)await _ftpRequest.GetResponseAsync();                
                return _ftpResponse.StatusCode;
            }
            catch
            {
                // The bare throw rethrows with the original stack trace; the finally block still
                // runs first.
                throw;
            }
            finally
            {
                // These streams were already disposed by the using blocks, and calling Close again
                // on a closed stream has no effect.
                _fs?.Close();
                _ftpStream?.Close();
                _ftpResponse?.Close();
                _ftpRequest = null;
                _ftpResponse = null;
            }
        }

        /// <summary>
        /// 远程FTP下载到本地
        /// </summary>
        /// <param name="uri">远程FTP：FileName</param>
        /// <param name="filePath">本地文件地址</param>
        internal async Task<FtpStatusCode> DownloadAsync(string uri, string filePath)
        {
            FtpWebResponse _ftpResponse = null;
            Stream _ftpStream = null;
            FileStream _fs = null;

            try
            {
                // For a download, the file bytes arrive through the response stream, so the
                // response is requested first.
                _ftpResponse = (FtpWebResponse)await CreateFtpWebRequest(uri, WebRequestMethods.Ftp.DownloadFile).GetResponseAsync();

                using (_ftpStream = _ftpResponse.GetResponseStream())
                {
                    // Create truncates an existing file, so a shorter download leaves no
                    // old trailing bytes in place.
                    using (_fs = File.Create(filePath))
                    {
                        await _ftpStream.CopyToAsync(_fs, _bufferSize);
                    }
                }
                // The status is read after the copy, once the transfer has finished.
                return _ftpResponse.StatusCode;
            }
            catch
            {
                throw;
            }
            finally
            {
                _fs?.Close();
                _ftpStream?.Close();
                _ftpResponse?.Close();
                _ftpResponse = null;
            }            
        }

        /// <summary>
        /// 删除根据URI删除远程FTP单个文件
        /// </summary>
        /// <param name="uri">远程FTP：FileName</param>
        public async Task<FtpStatusCode> DeleteAsync(string uri)
        {
            FtpWebResponse _ftpResponse = null;
            try
            {
                // Deletes one file named by the URI.
                _ftpResponse = (FtpWebResponse)await CreateFtpWebRequest(uri, WebRequestMethods.Ftp.DeleteFile).GetResponseAsync();

                return _ftpResponse.StatusCode;
            }
            catch
            {
                throw;
            }
            finally
            {
                _ftpResponse?.Close();
            }           
        }

        /// <summary>
        /// 远程文件重命名
        /// </summary>
        /// <param name="uri">FTP服务器上要改名的文件的URI</param>
        /// <param name="newFileName">只要新的文件名,不带扩展名</param>
        public async Task<FtpStatusCode> RenameAsync(string uri, string newFileName)
        {
            FtpWebResponse _ftpResponse = null;
            try
            {
                FtpWebRequest _ftpRequest = CreateFtpWebRequest(uri, WebRequestMethods.Ftp.Rename);
                // RenameTo carries the new name sent with the rename command.
                _ftpRequest.RenameTo = newFileName;
                _ftpResponse = (FtpWebResponse)await _ftpRequest.GetResponseAsync();
                return _ftpResponse.StatusCode;
            }
            catch
            {
                throw;
            }
            finally
            {
                _ftpResponse?.Close();
            }
        }

        /// <summary>
        /// 在远程服务器上创建目录
        /// </summary>
        /// <param name="uri">要建立的目录的URI</param>
        public async Task<FtpStatusCode> CreateDirectoryAsync(string uri)
        {
            FtpWebResponse _ftpResponse = null;
            try
            {
                // Creates one directory at the given URI.
                _ftpResponse = (FtpWebResponse)await CreateFtpWebRequest(uri, WebRequestMethods.Ftp.MakeDirectory).GetResponseAsync();
                return _ftpResponse.StatusCode;
            }
            catch
            {
                throw;
            }
            finally
            {
                _ftpResponse?.Close();
            }         

        }

        /// <summary>
        /// Ftp请求
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="method"></param>
        /// <returns></returns>
        private FtpWebRequest CreateFtpWebRequest(string uri, string method)
        {
            // WebRequest.Create returns an FtpWebRequest only for ftp URIs; any other scheme makes
            // this cast throw InvalidCastException.
            FtpWebRequest _ftpRequest = (FtpWebRequest)WebRequest.Create(uri);
            _ftpRequest.Credentials = new NetworkCredential(_user,_password,_domain);
            // Binary mode transfers bytes unchanged, with no line-ending conversion.
            _ftpRequest.UseBinary = true;
            // Active mode: the server opens the data connection back to the client.
            _ftpRequest.UsePassive = false;
            // The control connection stays open after the request, so it can be reused for later
            // requests to the same server.
            _ftpRequest.KeepAlive = true;
            _ftpRequest.Method = method;

            return _ftpRequest;
        }
    }
}
