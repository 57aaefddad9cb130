/*
 * Defines bit flags whose distinct power-of-two members combine in one value; for example, Network
 * | Cloud equals 0x6.
 */
using System;
using System.Net.Http;
using Telvevan.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telvevan.Core.Data;
using HtmlAgilityPack;
using System.Net.NetworkInformation;
using Telvevan.QRCode;
using Microsoft.AspNet.SignalR.Client;

namespace Telvevan.FibroViewLite.Client
{
    [Flags]
    public enum ProductAttribute
    {
        StandAlone = 0x1,
        Network = 0x2,
        Cloud = 0x4,
        OnPremises = 0x8,
    }
}
