/*
 * Exposes report template management over HTTP. The read, update and delete routes pass their
 * input straight to the resolved template manager and wrap its result, while any exception becomes
 * a response through the base class's Error. The upload and download routes instead work on files
 * in a templates folder under the server workspace root, and both first compare a query token to
 * the configured APIToken value. An upload is streamed into a per-template temporary folder,
 * checked for name, size and extension, and confined to the templates folder. It is then copied to
 * its final place and the temporary copy is removed.
 */
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Service.Interface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace Telvevan.FibroViewLite.Controllers
{
    /// <summary>
    /// 报告模板管理API控制器
    /// </summary>
    public class ReportTemplateApiController : ApiControllerBase
    {
        /// <summary>
        /// Template store that every non-file route delegates to; its results are returned
        /// unchanged or reduced to a boolean.
        /// </summary>
        private readonly IReportTemplateManager _service;
        /// <summary>
        /// Supplies Root, whose full path plus templates is the only folder uploads are written to
        /// and downloads are read from.
        /// </summary>
        private readonly IServerWorkspace _serverWorkspace;
        /// <summary>
        /// Read for the APIToken key that gates the upload and download routes.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// All three dependencies are resolved once here from the given container, not on each
        /// request.
        /// </summary>
        public ReportTemplateApiController(IServiceContainer container) : base(container)
        {
            _service = container.Resolve<IReportTemplateManager>();
            _serverWorkspace =container.Resolve<IServerWorkspace>();
            _configuration = container.Resolve<IConfiguration>();
        }

        /// <summary>
        /// 获取指定配置
        /// </summary>
        /// <param name="configName">配置名称</param>
        /// <returns>返回指定的配置</returns>
        [HttpGet]
        [Route("api/ReportTemplate/GetConfigParams/{configName}")]
        public async Task<IHttpActionResult> GetConfigParams(string configName)
        {
            try
            {
                // The config name comes from the URL segment, and the manager's result is
                // serialised as JSON unchanged.
                var rt = await _service.GetConfigParams(configName);
                return Json(rt);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }


        /// <summary>
        /// 更新报告配置
        /// </summary>
        /// <param name="content">配置json</param>
        /// <returns>是否更新成功</returns>
        [HttpPost]
        [Route("api/ReportTemplate/UpdateReportTemplateConfig")]
        public async Task<IHttpActionResult> UpdateReportTemplateConfig([FromBody] dynamic content)
        {
            try
            {
                if (content == null)
                {
                    return BadRequest("参数不能为空");
                }
                // The dynamic body is turned back into text so it can be checked and stored as a
                // JSON string; an empty result is rejected just like a missing body.
                var json = content.ToString();
                if (string.IsNullOrEmpty(json))
                {
                    return BadRequest("参数不能为空");
                }
                // Malformed JSON is refused here, so UpdateReportTemplateConfig only ever receives
                // text that IsValidJson accepted.
                if (!DictionaryExtension.IsValidJson(json))
                {
                    return BadRequest("Invalid JSON format.");
                }
                var rt = await  _service.UpdateReportTemplateConfig(json);
                // The manager returns a count; any positive value is reported as true, and zero as
                // false.
                return Ok(rt > 0);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }


        /// <summary>
        /// 获取所有报告模板
        /// </summary>
        /// <returns>返回报告模板列表</returns>
        [HttpGet]
        [Route("api/ReportTemplate/GetAll")]
        public async Task<IHttpActionResult> GetAll()
        {
            try
            {
                // The manager's full list is serialised as a JSON array with no filtering or
                // paging.
                var list = await _service.GetAllAsync();
                return Json(list);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }



        /// <summary>
        /// 新增或修改报告模板
        /// </summary>
        /// <param name="reportTemplate">报告模板对象</param>
        /// <returns>是否新增或修改成功</returns>
        [HttpPost]
        [Route("api/ReportTemplate/AddOrUpdate")]
        public async Task<IHttpActionResult> AddOrUpdate(ReportTemplateModelV1 reportTemplate)
        {
            try
            {
                // The integer from the manager is returned unchanged; this route does not itself
                // choose between insert and update.
                int result = await _service.AddOrUpdateAsync(reportTemplate);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// 更新报告模板列表
        /// </summary>
        /// <param name="list">报告模板列表</param>
        /// <returns>是否更新成功</returns>
        [HttpPost]
        [Route("api/ReportTemplate/Update")]
        public async Task<IHttpActionResult> Update(IEnumerable<ReportTemplateModelV1> list)
        {
            try
            {
                // The whole list goes to the manager in one call, and its boolean becomes the
                // response body.
                bool result = await _service.UpdateAsync(list);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// 删除报告模板
        /// </summary>
        /// <param name="id">报告模板ID</param>
        /// <returns>是否删除成功</returns>
        [HttpDelete]
        [Route("api/ReportTemplate/Delete/{id}")]
        public async Task<IHttpActionResult> Delete(int id)
        {
            try
            {
                // The id is bound from the route; a false result still answers 200 with false in
                // the body.
                bool result = await _service.DeleteAsync(id);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="id">报告模板ID</param>
        /// <returns>上传结果（是否成功，消息，文件名，文件路径，文件大小）</returns>
        [HttpPost]
        [Route("api/ReportTemplate/UploadFile/{id}")]
        public async Task<IHttpActionResult> UploadFile(int id, String token)
        {
            try
            {
                // The token arrives as a query parameter and must equal the configured APIToken
                // exactly, by case-sensitive ordinal comparison; otherwise 401 is returned before
                // anything touches the disk.
                if (!(_configuration.GetStringValue((KeyPath)"APIToken").Equals(token)))
                {
                    return Unauthorized();
                }
                // Checked before the body is read, because the multipart provider below can only
                // parse multipart content.
                if (!Request.Content.IsMimeMultipartContent())
                {
                    return BadRequest("请求必须为 multipart/form-data 类型");
                }

                // 获取上传的临时目录：%TEMP%\UploadTemp_{templateId}
                string tempPath = GetTempUploadPath(id);
                // The provider writes every file part into this folder, so the folder must exist
                // before reading begins. Each template id gets its own folder: for example, id 7
                // uses UploadTemp_7 under the system temp path.
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }

                // 支持多部分表单数据的文件上传
                var provider = new MultipartFormDataStreamProvider(tempPath);
                // These hold the accepted name and size for the response and are filled only after
                // validation passes.
                string fileName = "";
                long fileSize = 0;

                // 读取并处理上传的文件
                await Request.Content.ReadAsMultipartAsync(provider);

                // 验证是否有文件上传
                if (!provider.FileData.Any())
                {
                    return BadRequest("未检测到上传的文件");
                }

                // Only the first file part is processed. The provider stores it under a generated
                // local name, while the client's name comes from Content-Disposition with its
                // surrounding quotes stripped.
                var fileData = provider.FileData.First();
                var fileInfo = new FileInfo(fileData.LocalFileName);
                string originalFileName = fileData.Headers.ContentDisposition.FileName?.Trim('"');
                // 验证文件
                string validateResult = ValidateFile(originalFileName, fileInfo.Length);
                // ValidateFile returns the literal OK on success; any other value is a message
                // that becomes the 400 body.
                if (!validateResult.Equals("OK", StringComparison.OrdinalIgnoreCase))
                {
                    // 验证失败，删除已上传的文件
                    if (File.Exists(fileData.LocalFileName))
                    {
                        // Deleting the temporary copy keeps rejected uploads from building up in
                        // the temp folder.
                        File.Delete(fileData.LocalFileName);
                    }
                    return BadRequest(validateResult);
                }
                fileName = originalFileName;
                fileSize = fileInfo.Length;

                // 文件路径 = Root/templates
                string templatesFolder = Path.Combine(_serverWorkspace.Root.FullName, "templates");
                // The client-supplied name is resolved to an absolute path so any .. or rooted
                // segment is collapsed before the containment check. For example, a name of
                // ..\x.trdp resolves outside templates and is rejected.
                string targetFilePath = Path.GetFullPath(Path.Combine(templatesFolder, fileName));
                if (!IsInsideFolder(templatesFolder, targetFilePath))
                {
                    if (File.Exists(fileData.LocalFileName))
                    {
                        File.Delete(fileData.LocalFileName);
                    }
                    return BadRequest("文件名无效");
                }
                // The name may carry a subfolder, for example sub/a.trdp, so the parent directory
                // is created on demand.
                string directory = Path.GetDirectoryName(targetFilePath);

                // 确保目标目录存在
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                string finalFilePath = targetFilePath;
                // 如果文件已存在，添加时间戳重命名
                if (File.Exists(targetFilePath))
                {
                    // An existing file is never overwritten under its own name. For example,
                    // report.trdp becomes report_ followed by a two-digit-year timestamp down to
                    // the second, then .trdp. The overwrite flag on the copy matters only if that
                    // timestamped name also exists, as with two uploads of the same name within
                    // one second.
                    string newFileName = $"{Path.GetFileNameWithoutExtension(targetFilePath)}_{DateTime.Now:yyMMddHHmmss}{Path.GetExtension(targetFilePath)}";
                    finalFilePath = Path.Combine(directory, newFileName);
                }
                // 移动文件到目标位置
                File.Copy(fileData.LocalFileName, finalFilePath, true);
                // 删除临时文件
                File.Delete(fileData.LocalFileName);
                // The name returned is the client's original name, while path shows where the file
                // was actually stored; the two differ when the timestamp rename applied.
                return Ok(new { Result = true, message = "文件上传成功", name = fileName, path = finalFilePath, size = fileSize });
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <returns>文件流结果</returns>
        [HttpGet]
        [Route("api/ReportTemplate/DownloadFile/{fileName}")]
        public IHttpActionResult DownloadFile(string fileName, String token)
        {
            try
            {
                // This is the same token gate as for uploads and runs before any file system
                // access.
                if (!(_configuration.GetStringValue((KeyPath)"APIToken").Equals(token)))
                {
                    return Unauthorized();
                }
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    return BadRequest("文件名不能为空");
                }

                string templatesFolder = Path.Combine(_serverWorkspace.Root.FullName, "templates");
                string filePath = Path.GetFullPath(Path.Combine(templatesFolder, fileName));
                // The same resolve-then-contain check as for uploads keeps a requested name from
                // reading outside the templates folder.
                if (!IsInsideFolder(templatesFolder, filePath))
                {
                    return BadRequest("文件名无效");
                }

                if (!File.Exists(filePath))
                {
                    return NotFound();
                }

                // The whole file is read into memory and served as a generic binary attachment
                // under the requested name.
                var memoryStream = new MemoryStream(File.ReadAllBytes(filePath));
                var content = new StreamContent(memoryStream);
                content.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment")
                {
                    FileName = fileName
                };
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");

                var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
                return ResponseMessage(response);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// 获取临时上传目录
        /// </summary>
        private string GetTempUploadPath(int templateId)
        {
            // The folder is built from the system temp path plus the template id, so uploads for
            // different ids never share a temporary folder.
            return Path.Combine(Path.GetTempPath(), $"UploadTemp_{templateId}");
        }

        /// <summary>
        /// 判断路径是否位于指定目录之内
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // A separator is appended to the base so that a sibling folder sharing its prefix,
            // such as templates2, does not match. The comparison ignores case, and a path equal to
            // the folder itself fails because it lacks the trailing separator.
            string root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 验证文件名和大小
        /// </summary>
        private string ValidateFile(string fileName, long fileSize)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return "文件名不能为空";
            }

            // The limit 10 * 1024 * 1024 is 10,485,760 bytes; a file of exactly that size passes,
            // and one byte more fails.
            if (fileSize > 10 * 1024 * 1024)
            {
                return "文件大小不能超过10MB";
            }

            var allowedExtensions = new string[] { ".trdp" };

            // 获取文件扩展名
            string extension = Path.GetExtension(fileName)?.ToLower();
            // The extension is lower-cased first, so REPORT.TRDP passes. A name without an
            // extension yields an empty string and is rejected with nothing after the colon in the
            // message.
            if (string.IsNullOrEmpty(extension) || !allowedExtensions.Contains(extension))
            {
                return "不支持的文件类型: " + extension;
            }

            // The caller compares against this exact value, case-insensitively, to detect success.
            return "OK";
        }
    }
}
