/*
 * Builds QR codes for messages of type TMsg and parses their content back. Creation takes the
 * message from the caller or, if none is given, from the data provider. It translates the creation
 * flags into content-generation options and hands both to the content service, which the factory
 * creates once in the constructor. The resulting text can be stored and drawn to an image file.
 * Parsing maps the parse flags onto message-parse settings and lets the same content service
 * decode the text.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Messaging;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Telvevan.QRCode
{
    public class QRCodeService<TMsg> : IQRCodeService<TMsg>, IQRCodeClientService<TMsg> where TMsg : class
    {
        private IContentServiceFactory _contentServiceFactory;
        private IDataProvider<TMsg> _dataProvider;
        private IQRCodeImageService _imgService;

        private IContentService<TMsg> _contentService;

        public QRCodeService(IContentServiceFactory contentServiceFac, IDataProvider<TMsg> dataProvider, IQRCodeImageService imgService)
        {
            _contentServiceFactory = contentServiceFac;
            _dataProvider = dataProvider;
            _imgService = imgService;
            // The content service is created once here, so every CreateQRCode and ParseMessage
            // call on this instance shares it.
            _contentService = _contentServiceFactory.Create<TMsg>();
        }

        public Core.Data.QRCode CreateQRCode(QRCodeCreationOptions options, ParameterCollection parameters, TMsg msg = null)
        {
            var qrCode = new Core.Data.QRCode();
            try
            {
                // When FromObject and FromContent are both set, FromObject wins; with neither,
                // content stays empty, and an empty string is what gets stored and drawn. A passed
                // msg takes priority over the data provider, whose task is waited on
                // synchronously.
                var content = string.Empty;
                // 1 - create content
                if (options.HasFlag(QRCodeCreationOptions.FromObject))
                {
                    // can generate
                    var data = msg ?? _dataProvider.GetData(parameters).ConfigureAwait(false).GetAwaiter().GetResult();
                    ContentGenerateOptions contentGenerateOptions = ContentGenerateOptions.None;
                    if (options.HasFlag(QRCodeCreationOptions.Encrypt))
                    {
                        contentGenerateOptions |= ContentGenerateOptions.Encrypted;
                    }
                    // The IV flag is inverted: it is leaving FixedIV out that asks the content
                    // service for a random IV.
                    if (!options.HasFlag(QRCodeCreationOptions.FixedIV))
                    {
                        contentGenerateOptions |= ContentGenerateOptions.RandomIV;
                    }
                    string url = string.Empty;
                    if (options.HasFlag(QRCodeCreationOptions.UrlIncluded))
                    {
                        contentGenerateOptions |= ContentGenerateOptions.UrlIncluded;
                        // TryGetValue sets url to null when the key is missing, so with UrlEncoded
                        // also set the parameters must hold "url" or the ToUpper below throws;
                        // parameters must also be non-null whenever UrlIncluded is set.
                        parameters.TryGetValue("url", out url);
                    }
                    if (options.HasFlag(QRCodeCreationOptions.UrlEncoded))
                    {
                        contentGenerateOptions |= ContentGenerateOptions.UrlEncoded;
                        // Without UrlIncluded the url is still the empty string here, so
                        // upper-casing it is harmless.
                        url = url.ToUpper();
                    }
                    if (options.HasFlag(QRCodeCreationOptions.Base32))
                    {
                        contentGenerateOptions |= ContentGenerateOptions.Base32;
                    }
                    if (options.HasFlag(QRCodeCreationOptions.Base64))
                    {
                        contentGenerateOptions |= ContentGenerateOptions.Base64;
                    }
                    // The binary encoding passed is always MsgPack; the MsgPack and Protobuf
                    // creation flags are not read here.
                    content = _contentService.Generate(data, contentGenerateOptions, url, QRCodeConstant.BINARY_ENCODING_MSGPACK);
                }
                else if (options.HasFlag(QRCodeCreationOptions.FromContent)
                    && parameters.ContainsKey("content"))
                {
                    content = parameters["content"];
                }

                // Content and image are independent: CreateContent stores the text, while
                // CreateImageFile writes the file and stores only its path.
                if (options.HasFlag(QRCodeCreationOptions.CreateContent))
                {
                    qrCode.Content = content;
                }
                if (options.HasFlag(QRCodeCreationOptions.CreateImageFile))
                {
                    qrCode.ImageFile = _imgService.GetImageFile(content);
                    // generate qrcode and save to file

                }
                return qrCode;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// ScoreQRCOdeCreationOptions keeps the bits of QRCodeCreationOptions.
        /// </summary>
        public Core.Data.QRCode CreateScoreQRCode(ScoreQRCOdeCreationOptions options, ParameterCollection parameters, TMsg msg = null)
            => CreateQRCode((QRCodeCreationOptions)options, parameters, msg);

        public TMsg ParseMessage(Core.Data.QRCode qrCode, QRCodeParseOptions options)
        {
            if (qrCode == null)
            {
                throw new ArgumentNullException(nameof(qrCode));
            }
            try
            {
                // Only content parsing is handled; any option set without FromContent, including
                // FromImage, ends in NotImplementedException.
                if (options.HasFlag(QRCodeParseOptions.FromContent))
                {
                    // can generate
                    if (String.IsNullOrEmpty(qrCode.Content)) { throw new ArgumentNullException("qrCode.Content"); }
                    // Null or empty content has already been rejected with ArgumentNullException;
                    // each parse flag now maps one-to-one onto the setting of the same name.
                    MessageParseSettings messageParseSettings = MessageParseSettings.None;
                    if (options.HasFlag(QRCodeParseOptions.Encrypted))
                    {
                        messageParseSettings |= MessageParseSettings.Encrypted;
                    }
                    if (options.HasFlag(QRCodeParseOptions.UrlIncluded))
                    {
                        messageParseSettings |= MessageParseSettings.UrlIncluded;
                    }
                    if (options.HasFlag(QRCodeParseOptions.RestfulStyle))
                    {
                        messageParseSettings |= MessageParseSettings.RestfulStyle;
                    }
                    if (options.HasFlag(QRCodeParseOptions.Base32))
                    {
                        messageParseSettings |= MessageParseSettings.Base32;
                    }
                    if (options.HasFlag(QRCodeParseOptions.Base64))
                    {
                        messageParseSettings |= MessageParseSettings.Base64;
                    }
                    if (options.HasFlag(QRCodeParseOptions.VersionIncluded))
                    {
                        messageParseSettings |= MessageParseSettings.VersionIncluded;
                    }

                    return _contentService.ParseMessage(qrCode.Content, messageParseSettings, QRCodeConstant.BINARY_ENCODING_MSGPACK);
                }
                throw new NotImplementedException();
            }
            catch (Exception ex)
            {
                throw;
            }
        }
    }
}
