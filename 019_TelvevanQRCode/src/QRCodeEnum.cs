/*
 * Flag sets that steer QR code creation and parsing. Each single creation flag is one bit and is
 * marked Browsable(false); the named versions combine those bits into user-selectable presets. The
 * parse flags use their own bit positions, so a creation value cannot be cast to a parse value bit
 * for bit.
 */
using Telvevan.FSConnect.Localization;
using System;
using System.ComponentModel;

namespace Telvevan.QRCode
{
    [Flags]
    public enum QRCodeCreationOptions
    {
        [Browsable(false)]
        FromObject = 1 << 0,
        [Browsable(false)]
        FromContent = 1 << 1,
        [Browsable(false)]
        Encrypt = 1 << 2,
        [Browsable(false)]
        Anonymously = 1 << 3,
        [Browsable(false)]
        CreateContent = 1 << 4,
        [Browsable(false)]
        CreateImageStream = 1 << 5,
        [Browsable(false)]
        CreateImageFile = 1 << 6,
        [Browsable(false)]
        xxx = 1 << 7,
        [Browsable(false)]
        UrlIncluded = 1 << 8,
        [Browsable(false)]
        Aes = 1 << 9,
        [Browsable(false)]
        FixedIV = 1 << 10,
        [Browsable(false)]
        MsgPack = 1 << 11,
        [Browsable(false)]
        Protobuf = 1 << 12,
        [Browsable(false)]
        Base32 = 1 << 13,
        [Browsable(false)]
        Base64 = 1 << 14,
        [Browsable(false)]
        UrlEncoded = 1 << 15,
        // user selection
        [LocalizedDescription(nameof(Resources.QRCodeVersion_V1), typeof(Resources))]
        V1 = FromObject | Encrypt | CreateContent | UrlIncluded | Aes | FixedIV | MsgPack | Base64 | UrlEncoded,
        /// <summary>
        /// V4 differs from V1 by using Base32 instead of Base64 and by dropping UrlEncoded; every
        /// preset sets FixedIV.
        /// </summary>
        [LocalizedDescription(nameof(Resources.QRCodeVersion_V4), typeof(Resources))]
        V4 = FromObject | Encrypt | CreateContent | UrlIncluded | Aes | FixedIV | MsgPack | Base32,
        [LocalizedDescription(nameof(Resources.QRCodeVersion_V5), typeof(Resources))]
        V5 = FromObject | Encrypt | Anonymously | CreateContent | UrlIncluded | Aes | FixedIV | MsgPack | Base32,
        /// <summary>
        /// V6 has the same numeric value as V5, so the two cannot be told apart once stored.
        /// </summary>
        V6 = V5,
        /// <summary>
        /// V5 already includes UrlIncluded, so V7 adds only UrlEncoded.
        /// </summary>
        V7 = V5 | UrlIncluded | UrlEncoded

    }

    [Flags]
    public enum QRCodeParseOptions
    {
        FromImage = 1 << 0,
        FromContent = 1 << 1,
        Encrypted = 1 << 2,
        UrlIncluded = 1 << 3,
        RestfulStyle = 1 << 4,
        Base32 = 1 << 5,
        Base64 = 1 << 6,
        VersionIncluded = 1 << 7,
        /// <summary>
        /// Default omits Base32 and Base64, so neither decoding setting is passed on unless it is
        /// added.
        /// </summary>
        Default = UrlIncluded | Encrypted | FromContent
    }
}
