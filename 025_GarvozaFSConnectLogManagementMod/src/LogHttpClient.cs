/*
 * Posts a JSON body holding one integer signature to a given URL and returns the string form of
 * the Data property of the JSON reply. GetServerLogPost fills an HttpSendInfo, serializes it,
 * writes its UTF-8 bytes as the request body, then awaits and parses the response.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Garvoza.FSConnect.LogManagementModule.http
{
    public class HttpSendInfo
    {
        /// <summary>
        /// 请求参数
        /// </summary>
        public int signature { get; set; }
    }

    public class LogHttpClient
    {

        private HttpSendInfo httpSend;

        public async Task<string> GetServerLogPost(int signature , string url)
        {
            //声明一个HttpWebRequest请求
            httpSend = new HttpSendInfo();
            httpSend.signature = signature;
            // For a signature of 5, this yields indented JSON text for an object whose single
            // property signature is 5.
            var postData = JObject.Parse(JsonConvert.SerializeObject(httpSend)).ToString();      //参数名和参数值

            byte[] data = Encoding.UTF8.GetBytes(postData);                      //对发送的数据进行UTF8编码

            var httpWebRequest = WebRequest.Create(url) as HttpWebRequest;

            httpWebRequest.KeepAlive = false;

            //设置请求方式
            httpWebRequest.Method = "POST";

            //设置请求报文头
            httpWebRequest.ContentType = "application/json;characterSet:UTF-8";

            //设置请求报文长度，说的直白点就是内容长度
            httpWebRequest.ContentLength = data.Length;

            //声明一个请求流对象
            var requestStream = httpWebRequest.GetRequestStream();
            
            //将待请求参数据写入httpWebRequest中.返回的内容就是客户提交的流
            requestStream.Write(data, 0, data.Length);

            // Closing the stream after writing exactly ContentLength bytes completes the body
            // before the response is requested.
            requestStream.Close();
            var responsePost = await httpWebRequest.GetResponseAsync();
            //获取响应
            var httpWebResponse = responsePost as HttpWebResponse;

            // A reply that is not a JSON object makes JObject.Parse throw, and a reply without a
            // Data property makes the indexer yield null, so ToString throws.
            string retString = ((JObject.Parse(new StreamReader(httpWebResponse.GetResponseStream()).ReadToEnd()))["Data"]).ToString();
  
            if (retString != "")
            {
                return retString;
            }
            else
            {
                return "";
            }
        }
    }



}
