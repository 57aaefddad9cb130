/*
 * XML body of a sign-in reply, carrying the issued token, a success flag and the Pooling string.
 */
using System.Xml.Serialization;


namespace Telvevan.FibroViewLite.DS.Entities
{
    /// <summary>
    /// 签到响应
    /// </summary>
    [XmlRoot("FibxSigninResponse", Namespace = "http://www.telvevan.com/hr/definition")]
    public class FibxSigninResponse
    {
        [XmlElement("Token")]
        public string Token { get; set; }

        [XmlElement("IsSignInSuccess")]
        public bool IsSignInSuccess { get; set; }

        [XmlElement("Pooling")]
        public string Pooling { get; set; }

        /// <summary>
        /// Example: success true, Pooling "p" and Token "t" give
        /// IsSignInSuccess:True,Pooling:p,Token:t.
        /// </summary>
        public override string ToString()
        {
            return string.Format("IsSignInSuccess:{0},Pooling:{1},Token:{2}", IsSignInSuccess, Pooling, Token);
        }
    }
}
