/*
 * Attribute that can mark properties only and carries no data itself.
 */
using System;

namespace Telvevan.FibroViewLite.Plugin
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ServerPlugin : Attribute { }
}
