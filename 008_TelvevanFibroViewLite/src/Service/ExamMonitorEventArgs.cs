using Telvevan.Core.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// Carries a batch of exams from the monitor. FirstOrDefault returns null when Exam is null or
    /// empty. Consumers that read only FirstOrDefault see just the first exam of the batch.
    /// </summary>
    public class ExamMonitorEventArgs : EventArgs
    {
        /// <summary>
        /// The monitor type
        /// </summary>
        private ExamMonitorType _type;
        /// <summary>
        /// The exam
        /// </summary>
        private IEnumerable<Exam> _exam;
        /// <summary>
        /// Gets or sets the type of exam monitor.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public ExamMonitorType Type { get => _type; set => _type = value; }

        /// <summary>
        /// Gets the first or default.
        /// </summary>
        /// <value>
        /// The first or default.
        /// </value>
        public Exam FirstOrDefault { get { return _exam?.FirstOrDefault(); } }

        /// <summary>
        /// Gets or sets the exam.
        /// </summary>
        /// <value>
        /// The exam.
        /// </value>
        public IEnumerable<Exam> Exam { get => _exam; set => _exam = value; }
        /// <summary>
        /// Initializes a new instance of the <see cref="ExamMonitorEventArgs"/> class.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="exam">The exam.</param>
        public ExamMonitorEventArgs(ExamMonitorType type, IEnumerable<Exam> exam)
        {
            this.Type = type;
            this.Exam = exam;
        }
    }
}
