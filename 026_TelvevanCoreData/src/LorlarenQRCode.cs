/*
 * Holds an identifier, gender, channel and birth date read for a QR code.
 */
using System;

namespace Telvevan.Core.Data
{
    public class LorlarenQRCode
    {
        public string Id { get; set; }
        public string Gender { get; set; }
        public string ChannelId { get; set; }
        public DateTime? BirthDate { get; set; }
    }
}
