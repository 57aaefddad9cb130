/*
 * Creates QR codes from exam parameters through QRCodeServiceFactory and parses them back into
 * messages. One test uses the V7 restful layout with a URL prefix the test builds itself; the
 * other uses V1 with an image file that ZXing decodes back to the content.
 */
using System.Drawing;
using System.IO;
using Telvevan.Core.Data;
using Telvevan.Core.Messaging;
using Xunit;
using ZXing;

namespace Telvevan.QRCode.Tests
{
    /// <summary>
    /// QR codes made and read through QRCodeServiceFactory, as 011's report data sources and 013's
    /// BootStrapper make them, with a key made up for these tests.
    /// </summary>
    public class QRCodeServiceTests
    {
        /// <summary>
        /// Key and IV are Base64 text, which matches BytesToStringEncoding.Base64 in each Create
        /// call.
        /// </summary>
        private const string Key = "MDEyMzQ1Njc4OWFiY2RlZjAxMjM0NTY3ODlhYmNkZWY=";
        private const string IV = "ZmVkY2JhOTg3NjU0MzIxMA==";

        private static ParameterCollection ExamParameters(string url) => new ParameterCollection
        {
            { "id", "20240102_030405" }, { "FirstName", "Ann" }, { "StiffnessMedianValue", "55" }, { "url", url }
        };

        [Fact]
        public void V7Report_ExamFromTheDataProvider_ParsesBack()
        {
            var service = QRCodeServiceFactory.Create<MessageEx>(new ExamMessageDataProvider(), Key, IV, BytesToStringEncoding.Base64);

            // 011 ExamDataSource.GetQRCodeContent: the url bit is cleared and the url and "/7" are put in front.
            var qrcode = service.CreateQRCode(QRCodeCreationOptions.V7 & ~QRCodeCreationOptions.UrlIncluded, ExamParameters("https://qr.test/r"));
            var content = "https://qr.test/r" + "/7" + qrcode.Content;

            // The parse options must match that layout: restful style, the version in the path,
            // and a Base32 body.
            var msg = service.ParseMessage(new Core.Data.QRCode { Content = content },
                QRCodeParseOptions.Default | QRCodeParseOptions.RestfulStyle | QRCodeParseOptions.VersionIncluded | QRCodeParseOptions.Base32);
            Assert.Equal("20240102_030405", msg.ExamUID);
            Assert.Equal("Ann", msg.FirstName);
            // StiffnessMedianValue goes in as the string 55 and comes back as the number.
            Assert.Equal(55, msg.StiffnessMedianValue);
        }

        [Fact]
        public void V1WithImageFile_UrlInContent_ImageHoldsTheContent()
        {
            var service = QRCodeServiceFactory.Create<Message>(new ExamMessageDataProvider(), Key, IV, BytesToStringEncoding.Base64);

            var qrcode = service.CreateQRCode(QRCodeCreationOptions.V1 | QRCodeCreationOptions.CreateImageFile, ExamParameters("https://qr.test/p?"));
            // The V1 content is expected to begin with the URL in upper case.
            Assert.StartsWith("HTTPS://QR.TEST/P?", qrcode.Content);
            using (var image = (Bitmap)Image.FromFile(qrcode.ImageFile))
            {
                // ZXing reads the saved image back to the exact content string.
                Assert.Equal(qrcode.Content, new BarcodeReader().Decode(image).Text);
            }
            // Deleting the image file is left to the caller.
            File.Delete(qrcode.ImageFile);

            // The same QRCode object returned by CreateQRCode is parsed, with Base64 for the V1
            // body.
            var msg = service.ParseMessage(qrcode, QRCodeParseOptions.Default | QRCodeParseOptions.Base64);
            Assert.Equal("Ann", msg.FirstName);
        }
    }
}
