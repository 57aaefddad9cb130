/*
 * Declares creating QR codes, plain or score, from options and parameters, and parsing one back
 * into a TMsg message.
 */
using Telvevan.Core.Data;

namespace Telvevan.QRCode
{
    /// <summary>
    /// TMsg must be a reference type, which lets the msg parameters below default to null.
    /// </summary>
    public interface IQRCodeClientService<TMsg> where TMsg : class
    {
        Core.Data.QRCode CreateQRCode(QRCodeCreationOptions options, ParameterCollection parameters, TMsg msg = null);
        Core.Data.QRCode CreateScoreQRCode(ScoreQRCOdeCreationOptions options, ParameterCollection parameters, TMsg msg = null);
        TMsg ParseMessage(Core.Data.QRCode qrCode, QRCodeParseOptions option);
    }
}
