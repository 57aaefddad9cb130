/*
 * Event data carrying one integer progress value, fixed when the object is created.
 */
using System;

namespace Telvevan.Core
{
    public class ProgressChangedEventArgs : EventArgs
    {
        public int Progress { get; private set; }

        public ProgressChangedEventArgs(int progress) {
            Progress = progress;
        }
    }
}
