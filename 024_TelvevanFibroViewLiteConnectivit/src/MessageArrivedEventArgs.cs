/*
 * Event-argument type that derives from EventArgs but carries no data of its own.
 */
using System;

namespace Telvevan.FibroViewLite.Connectivity
{
    public class MessageArrivedEventArgs : EventArgs
    {

    }
}
