/*
 * Event data carrying one saved file name, which is set only through the constructor.
 */
using System;

namespace Telvevan.FibroViewLite.Service
{
    public class ExamFileSavedEventArgs : EventArgs
    {
        public  string FileName { get;private set; }

        public ExamFileSavedEventArgs(string file) 
        {
            this.FileName = file;   
        }
    }
}
