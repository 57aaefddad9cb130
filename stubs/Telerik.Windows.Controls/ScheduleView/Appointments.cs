// Stand-in for Telerik UI for WPF (not served by any registry): the schedule data of
// Telerik.Windows.Controls.ScheduleView: appointments (subject, start, end, resources; Copy and CopyFrom),
// resources and resource types, date spans and the appointment dialog arguments of RadScheduleView.ShowDialog.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Telerik.Windows.Controls;

namespace Telerik.Windows.Controls.ScheduleView
{
    public interface IResource
    {
        string ResourceName { get; }

        string ResourceType { get; }

        string DisplayName { get; }
    }

    public class Resource : IResource
    {
        public Resource()
        {
        }

        public Resource(string resourceName, string resourceType)
        {
            ResourceName = resourceName;
            ResourceType = resourceType;
            DisplayName = resourceName;
        }

        public string ResourceName { get; set; }

        public string ResourceType { get; set; }

        public string DisplayName { get; set; }

        public override string ToString() => DisplayName ?? ResourceName;
    }

    public class ResourceType
    {
        public ResourceType()
        {
        }

        public ResourceType(string name)
        {
            Name = name;
            DisplayName = name;
        }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public bool AllowMultipleSelection { get; set; }

        public ObservableCollection<Resource> Resources { get; } = new ObservableCollection<Resource>();
    }

    public class ResourceTypeCollection : ObservableCollection<ResourceType>
    {
    }

    public class ResourceCollection : ObservableCollection<IResource>
    {
    }

    public interface IAppointment
    {
        string Subject { get; set; }

        DateTime Start { get; set; }

        DateTime End { get; set; }

        ResourceCollection Resources { get; }
    }

    /// <summary>
    /// This stub keeps only the subject, times and resources; Telerik's Appointment also carries a
    /// body, a location, an all-day flag, a recurrence rule, a category and a time marker.
    /// </summary>
    public class Appointment : IAppointment, INotifyPropertyChanged
    {
        private string _subject;
        private DateTime _start;
        private DateTime _end;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Subject
        {
            get => _subject;
            set => Set(ref _subject, value);
        }

        public DateTime Start
        {
            get => _start;
            set => Set(ref _start, value);
        }

        public DateTime End
        {
            get => _end;
            set => Set(ref _end, value);
        }

        public ResourceCollection Resources { get; } = new ResourceCollection();

        /// <summary>A new appointment of the same type holding this one's subject, times and resources.</summary>
        public IAppointment Copy()
        {
            var copy = (Appointment)Activator.CreateInstance(GetType());
            copy.CopyFrom(this);
            return copy;
        }

        public void CopyFrom(IAppointment other)
        {
            Subject = other.Subject;
            Start = other.Start;
            End = other.End;
            Resources.Clear();
            foreach (var r in other.Resources)
                Resources.Add(r);
        }

        public override string ToString() => Subject;

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public class DateSpan
    {
        public DateSpan(DateTime start, DateTime end)
        {
            Start = start;
            End = end;
        }

        public DateTime Start { get; }

        public DateTime End { get; }
    }

    public class Occurrence
    {
        public Occurrence(IAppointment appointment)
        {
            Appointment = appointment;
        }

        public IAppointment Appointment { get; }
    }

    public class AppointmentDialogViewModel
    {
        public AppointmentDialogViewModel(Occurrence occurrence)
        {
            Occurrence = occurrence;
        }

        public Occurrence Occurrence { get; }
    }

    public class ShowDialogEventArgs : CancelRoutedEventArgs
    {
        public ShowDialogEventArgs(object dialogViewModel)
        {
            DialogViewModel = dialogViewModel;
        }

        public object DialogViewModel { get; }
    }
}
