using Telvevan.Core;
using System;
using System.Drawing;

namespace Telvevan.QRCode
{
    public class QRCodeImageService : IQRCodeImageService
    {
        public QRCodeImageService()
        {

        }

        public Image GetImage(string content)
        {
            throw new NotImplementedException();
        }

        public string GetImageFile(string content)
        {
            throw new NotImplementedException();
        }
    }
}
