using Telvevan.Core;

namespace Telvevan.QRCode
{
    public interface IQRCodeService<TMsg> where TMsg : class
    {
        QRCode CreateQRCode(QRCodeCreationOptions options, ParameterCollection parameters, TMsg msg = null);

        TMsg ParseMessage(QRCode qrCode, QRCodeParseOptions option);
    }
}
