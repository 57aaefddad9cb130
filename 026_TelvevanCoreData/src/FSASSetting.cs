using System;

namespace Telvevan.Core.Data
{
    public class FSASSetting
    {
        /// <summary>
        /// Wechat 专用 暂时不支持修改
        /// </summary>
        public string Scope { get; set; } = "wx_mfa_api";
        public string DeviceSN { get; set; }
        public DeviceType DeviceType { get; set; }
        public string Authority { get; set; }
        public FSASActions Action { get; set; }
        public string[] Consents { get; set; }

        /// <summary>
        /// QRCode 的高度, 默认为240
        /// </summary>
        public int QRCodeHeight { get; internal set; } = 240;

        /// <summary>
        /// QRCode的宽度, 默认为240
        /// </summary>
        public int QRCodeWidth { get; internal set; } = 240;
        /// <summary>
        /// 是否允许字母开头
        /// </summary>
        public bool AllowAlphabetAuthCodes { get; set; }

        /// <summary>
        /// Gets or sets Weather Encrypt Payload.
        /// </summary>
        public bool EncryptPayload { get; set; }

        /// <summary>
        /// 是否生成60sAuthcode
        /// </summary>
        public bool GenerateLongLengthAuthCodes { get; set; }

        /// <summary>
        /// 是否使用OAuthDeviceFlow
        /// </summary>
        public bool EnableOAuthDeviceFlow { get; set; }

        public bool EnableSystemPayload { get; set; }
        public string Content { get; set; }
    }
}
