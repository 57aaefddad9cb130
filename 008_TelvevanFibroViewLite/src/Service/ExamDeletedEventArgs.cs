using System;
using System.Collections.Generic;

namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// Carries the monitor type and the names of the deleted files. The file names can be set only
    /// through the constructor and are stored as given, so they may be null.
    /// </summary>
    public class ExamDeletedEventArgs : EventArgs
    {
        private ExamMonitorType _type;
        private IEnumerable<string> _fileNames;
        /// <summary>
        /// Initializes a new instance of the <see cref="ExamDeletedEventArgs"/> class.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="fileNames">The file names.</param>
        public ExamDeletedEventArgs(ExamMonitorType type, IEnumerable<string> fileNames)
        {
            this.Type = type;
            this.DeletedFileNames = fileNames;
        }
        /// <summary>
        /// Gets or sets the type of exam monitor.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public ExamMonitorType Type { get => _type; set => _type = value; }
        /// <summary>
        /// Gets an enumerable string collection of file names .
        /// </summary>
        /// <value>
        /// The file names.
        /// </value>
        public IEnumerable<string> DeletedFileNames { get => _fileNames; private set => _fileNames = value; }
    }
}
