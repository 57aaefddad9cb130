/*
 * Declares QR code creation and parsing over a reference-type message TMsg. The class constraint
 * is what lets msg default to null.
 */
using Telvevan.Core.Data;

namespace Telvevan.Business.Interface.UserCase.Interface
{
    public interface IQRCodeService<TMsg> where TMsg : class
    {
        QRCode CreateQRCode(QRCodeCreationOptions options, ParameterCollection parameters, TMsg msg = null);

        QRCode CreateScoreQRCode(ScoreQRCOdeCreationOptions options, ParameterCollection parameters, TMsg msg = null);

        TMsg ParseMessage(QRCode qrCode, QRCodeParseOptions option);
    }
}
