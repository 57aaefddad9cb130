/*
 * Contract for building a QR code from options, parameters and an optional message, and for
 * parsing its content back.
 */
using Telvevan.Core;
using Telvevan.Core.Data;

namespace Telvevan.QRCode
{
    public interface IQRCodeService<TMsg> where TMsg : class
    {
        Core.Data.QRCode CreateQRCode(QRCodeCreationOptions options, ParameterCollection parameters, TMsg msg = null);

        TMsg ParseMessage(Core.Data.QRCode qrCode, QRCodeParseOptions option);
    }
}
