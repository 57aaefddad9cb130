/*
 * Parameter bag: a string-to-string dictionary passed to data providers and QR services.
 */
using System.Collections.Generic;

namespace Telvevan.QRCode
{
    public class ParameterCollection : Dictionary<string, string>
    {
    }
}
