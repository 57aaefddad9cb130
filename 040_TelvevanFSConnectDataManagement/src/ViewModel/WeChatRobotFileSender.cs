/*
 * Posts messages to a group-robot webhook: text, markdown and files. A file is sent in two steps.
 * UploadFileToWeChatAsync pulls the key query parameter out of the webhook URL and posts the file
 * as multipart form data to the media-upload endpoint, which returns a media_id.
 * SendFileMessageAsync then posts a file message naming that media_id to the webhook. Every send
 * parses the JSON reply and throws on any errcode other than 0. SendReportWithDescriptionAsync
 * awaits each step in turn, so its messages arrive in order and the first failure stops the rest.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telvevan.FSConnect.DataManagement.ViewModel
{
    public class WeChatRobotFileSender
    {
        /// <summary>
        /// The full webhook URL, including its key query parameter. Messages are posted to it
        /// directly, and uploads derive the key from it.
        /// </summary>
        private readonly string _webhookUrl;
        /// <summary>
        /// One client held for the instance's lifetime and shared by all message posts. Uploads
        /// create their own client.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();

        public WeChatRobotFileSender(string webhookUrl)
        {
            _webhookUrl = webhookUrl;
        }

        /// <summary>
        /// 发送报告
        /// </summary>
        public async Task SendReportWithDescriptionAsync(string filePath, string filePath1)
        {
            // 1. 发送文字消息
            string messageText = $"📊 **数据统计报告**\n\n" +
                                 $"生成时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                                 $"文件正在发送，请稍候...";

            // The opening text is sent before any upload, so if it fails no file is uploaded.
            await SendTextMessageAsync(messageText);

            // 2. 上传文件并发送消息
            string mediaId = await UploadFileToWeChatAsync(_webhookUrl, filePath);
            // Each file is uploaded and then announced before the next one starts. The second file
            // is only uploaded after the first file message succeeds.
            await SendFileMessageAsync(mediaId);

            string mediaId1 = await UploadFileToWeChatAsync(_webhookUrl, filePath1);
            await SendFileMessageAsync(mediaId1);

            // 3. 发送完成通知
            await SendTextMessageAsync($"✅ 报告发送完成，请查看上方文件。");
        }

        /// <summary>
        /// 发送文件到企业微信（自动上传媒体文件并发送 file 消息）
        /// </summary>
        public async Task SendFileAsync(string filePath)
        {
            // 1. 上传文件到临时媒体接口获取 media_id
            string url = _webhookUrl;

            // Uploads always use the instance's webhook URL, from which the upload key is
            // extracted.
            string mediaId = await UploadFileToWeChatAsync(url, filePath);

            // 2. 发送 file 类型消息
            await SendFileMessageAsync(mediaId);
        }

        /// <summary>
        /// 上传文件并返回 media_id
        /// </summary>
        public async Task<string> UploadFileToWeChatAsync(string webhookUrl, string filePath)
        {
            // The file must exist and be at most 20 * 1024 * 1024 = 20,971,520 bytes. Both checks
            // happen before any bytes are read.
            if (!File.Exists(filePath))
                throw new FileNotFoundException("文件不存在", filePath);

            var fileInfo = new FileInfo(filePath);
            if (fileInfo.Length > 20 * 1024 * 1024)
                throw new InvalidOperationException("文件大小超过 20MB，无法上传");

            // Uri.Query includes the leading '?' and is empty when the URL has no query string.
            Uri uri = new Uri(webhookUrl);
            string query = uri.Query; // 包含前导的 '?'
            if (string.IsNullOrEmpty(query))
                throw new ArgumentException("Webhook URL 中缺少 key 参数");

            if (query.StartsWith("?"))
                query = query.Substring(1);
            string[] pairs = query.Split('&');
            string webhookKey = null;
            foreach (var pair in pairs)
            {
                // Only pairs with exactly one '=' are considered, and the first "key" pair wins.
                // For example, "a=1&key=abc" yields "abc". The value is taken as written, without
                // URL-decoding.
                var keyValue = pair.Split('=');
                if (keyValue.Length == 2 && keyValue[0] == "key")
                {
                    webhookKey = keyValue[1];
                    break;
                }
            }

            if (string.IsNullOrEmpty(webhookKey))
                throw new ArgumentException("未从 Webhook URL 中解析出 key");

            // The extracted key and type=file are put into the upload endpoint's query string.
            string apiUrl =
                $"https://qyapi.weixin.qq.com/cgi-bin/webhook/upload_media?key={webhookKey}&debug=1&type=file";

            using (var client = new HttpClient())
            {
                var formData = new MultipartFormDataContent();

                // The whole file is read into memory, bounded by the 20 MB check above.
                byte[] fileBytes = File.ReadAllBytes(filePath);
                var fileContent = new ByteArrayContent(fileBytes);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                string fileName = Path.GetFileName(filePath);
                // Content-Disposition is set by hand with the part name "media", the file name and
                // a filelength equal to the byte count.
                string contentDisposition =
                    $"form-data; name=\"media\"; filename=\"{fileName}\"; filelength={fileBytes.Length}";
                fileContent.Headers.TryAddWithoutValidation("Content-Disposition", contentDisposition);

                formData.Add(fileContent);

                var contentType = formData.Headers.ContentType;
                if (contentType != null)
                {
                    // If the boundary parameter in the form's Content-Type is wrapped in quotes,
                    // the quotes are removed so the header carries the bare boundary value.
                    // Otherwise the header is left as is.
                    var boundaryParam = contentType.Parameters.FirstOrDefault(p => p.Name == "boundary");
                    if (boundaryParam != null && boundaryParam.Value.StartsWith("\"") &&
                        boundaryParam.Value.EndsWith("\""))
                    {
                        boundaryParam.Value = boundaryParam.Value.Trim('"');
                    }
                }

                // The body is parsed as JSON whatever the HTTP status is, so a non-JSON reply
                // makes JObject.Parse throw.
                var response = await client.PostAsync(apiUrl, formData);
                string result = await response.Content.ReadAsStringAsync();
                JObject jsonResponse = JObject.Parse(result);

                // Success requires errcode to be exactly 0. If errcode is missing, the comparison
                // is false and the raw reply is thrown. If media_id is absent, the method returns
                // null.
                if (jsonResponse["errcode"]?.Value<int>() == 0)
                    return jsonResponse["media_id"]?.Value<string>();

                throw new Exception("上传文件失败: " + result);
            }
        }

        /// <summary>
        /// 发送 file 类型消息
        /// </summary>
        private async Task SendFileMessageAsync(string mediaId)
        {
            // Serializes to {"msgtype":"file","file":{"media_id":...}}.
            var content = new StringContent(
                JsonConvert.SerializeObject(new
                {
                    msgtype = "file",
                    file = new
                    {
                        media_id = mediaId
                    }
                }),
                Encoding.UTF8,
                "application/json");

            var response = await _httpClient.PostAsync(_webhookUrl, content);
            string result = await response.Content.ReadAsStringAsync();
            JObject jsonResponse = JObject.Parse(result);

            // A missing errcode compares as not equal to 0, so it also throws.
            if (jsonResponse["errcode"]?.Value<int>() != 0)
                throw new Exception("发送文件消息失败: " + result);
        }

        /// <summary>
        /// 发送文本消息
        /// </summary>
        /// <param name="text">消息文本</param>
        /// <param name="mentionedList">@的用户ID列表（只有群机器人有效）</param>
        /// <param name="mentionedMobileList">@的用户手机号列表（只有群机器人有效）</param>
        public async Task SendTextMessageAsync(string text, string[] mentionedList = null, string[] mentionedMobileList = null)
        {
            // Null, empty or whitespace-only text is rejected before any request is made.
            if (string.IsNullOrWhiteSpace(text))
                throw new ArgumentException("文本内容不能为空");
            // Null mention lists are sent as empty JSON arrays rather than null.
            var content = new StringContent(
                    JsonConvert.SerializeObject(new
                    {
                        msgtype = "text",
                        text = new
                        {
                            content = text,
                            mentioned_list = mentionedList ?? new string[] { },
                            mentioned_mobile_list = mentionedMobileList ?? new string[] { }
                        }
                    }),
                    Encoding.UTF8,
                    "application/json");

                var response = await _httpClient.PostAsync(_webhookUrl, content);
                string result = await response.Content.ReadAsStringAsync();
                var jsonResponse = JObject.Parse(result);
            
                if (jsonResponse["errcode"]?.Value<int>() != 0)
                    throw new Exception($"发送文本消息失败: {result}");
            
        }

        /// <summary>
        /// 发送Markdown消息
        /// </summary>
        public async Task SendMarkdownMessageAsync(string content)
        {
            // Blank content is rejected before posting, the same way as for text messages.
            if (string.IsNullOrWhiteSpace(content))
                throw new ArgumentException("内容不能为空");

            var messageContent = new StringContent(
                JsonConvert.SerializeObject(new
                {
                    msgtype = "markdown",
                    markdown = new
                    {
                        content = content
                    }
                }),
                Encoding.UTF8,
                "application/json");

            var response = await _httpClient.PostAsync(_webhookUrl, messageContent);
            string result = await response.Content.ReadAsStringAsync();
            var jsonResponse = JObject.Parse(result);

            // Success depends only on errcode being 0, and the raw reply is included in the
            // exception.
            if (jsonResponse["errcode"]?.Value<int>() != 0)
                throw new Exception($"发送 Markdown 消息失败: {result}");
        }
    }
}
