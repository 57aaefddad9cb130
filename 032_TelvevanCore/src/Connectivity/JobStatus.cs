/*
 * Enumerates the stages a job can be in, numbered 1 to 6, each with a localized description.
 * Hidden alias names after them reuse those numbers and descriptions.
 */
using Telvevan.FSConnect.Localization;
using System.ComponentModel;

namespace Telvevan.Core.Connectivity
{
    /// <summary>
    /// No member is zero, so default(JobStatus) is an unnamed value whose ToString gives "0". Any
    /// value that has aliases may print under any of its names; 4, for example, may print as
    /// Processed, Success, Completed or Finished.
    /// </summary>
    public enum JobStatus
    {
        [LocalizedDescription("JobStatus_Arrived", typeof(Resources))]
        Arrived = 1,

        [LocalizedDescription("JobStatus_Enqueued", typeof(Resources))]
        Enqueued = 2,

        [LocalizedDescription("JobStatus_Processing", typeof(Resources))]
        Processing = 3,

        [LocalizedDescription("JobStatus_Processed", typeof(Resources))]
        Processed = 4,

        [LocalizedDescription("JobStatus_Duplicated", typeof(Resources))]
        Duplicated = 5,

        [LocalizedDescription("JobStatus_Error", typeof(Resources))]
        Error = 6,

        // Names callers use for the members above; hidden from lists, with the same description.
        [Browsable(false), LocalizedDescription("JobStatus_Arrived", typeof(Resources))]
        New = Arrived,

        [Browsable(false), LocalizedDescription("JobStatus_Enqueued", typeof(Resources))]
        Queued = Enqueued,

        [Browsable(false), LocalizedDescription("JobStatus_Enqueued", typeof(Resources))]
        PreparingAndQueuing = Enqueued,

        [Browsable(false), LocalizedDescription("JobStatus_Processing", typeof(Resources))]
        Start = Processing,

        /// <summary>
        /// Success, Completed and Finished all hold 4, so a check such as status ==
        /// JobStatus.Success is also true for Processed.
        /// </summary>
        [Browsable(false), LocalizedDescription("JobStatus_Processed", typeof(Resources))]
        Success = Processed,

        [Browsable(false), LocalizedDescription("JobStatus_Processed", typeof(Resources))]
        Completed = Processed,

        [Browsable(false), LocalizedDescription("JobStatus_Processed", typeof(Resources))]
        Finished = Processed,

        [Browsable(false), LocalizedDescription("JobStatus_Duplicated", typeof(Resources))]
        Duplicate = Duplicated
    }

}
