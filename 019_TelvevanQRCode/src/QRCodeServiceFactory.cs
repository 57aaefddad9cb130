/*
 * Wires up a QRCodeService with a ContentServiceFactory built from the key, IV and byte-to-string
 * encoding (Hex by default), and creates a new QRCodeImageService on each call.
 */
using Telvevan.Core;
using Telvevan.Core.Messaging;

namespace Telvevan.QRCode
{
    public class QRCodeServiceFactory
    {
        static QRCodeServiceFactory()
        {

        }

        public static IQRCodeClientService<T> Create<T>(IDataProvider<T> dataProvider,
            string key, string iv = null, BytesToStringEncoding encoding = BytesToStringEncoding.Hex) where T : class
        {
            return new QRCodeService<T>(new ContentServiceFactory(key, iv, encoding), dataProvider, new QRCodeImageService());
        }
    }
}
