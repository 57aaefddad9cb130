/*
 * Event data carrying the name of a fibx file once it has been fully written to staging.
 */
using System;

namespace Telvevan.FibroViewLite.DS.Services
{
    public class FibxUploadedEventArgs : EventArgs
    {
        public String FileName { get; set; }

        public FibxUploadedEventArgs(string fileName)
        {
            this.FileName = fileName;
        }
    }

  
}
