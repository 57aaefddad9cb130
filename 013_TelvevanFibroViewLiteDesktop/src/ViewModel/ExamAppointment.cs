/*
 * Extends the scheduler appointment so each calendar entry also carries its worklist record.
 */
using Telvevan.Core.Data;
using Telerik.Windows.Controls.ScheduleView;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class ExamAppointment : Appointment
    {
        public Worklist Worklist { get; set; }

    }
}
