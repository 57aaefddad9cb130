// Stand-in for Telerik UI for WPF (not served by any registry): RadScheduleView lists the appointments of its
// visible range (the week of CurrentDate) as a list. A change of range runs VisibleRangeChangedCommand with the
// DateSpan; a double click raises ShowDialog with an AppointmentDialogViewModel for the appointment clicked, or
// for a new appointment (of the AppointmentsSource item type, at the next quarter hour) when no item was hit.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls.ScheduleView;

namespace Telerik.Windows.Controls
{
    public class RadScheduleView : ListBox
    {
        public static readonly DependencyProperty AppointmentsSourceProperty =
            DependencyProperty.Register(nameof(AppointmentsSource), typeof(IEnumerable), typeof(RadScheduleView), new PropertyMetadata(null, OnAppointmentsSourceChanged));

        public static readonly DependencyProperty ResourceTypesSourceProperty =
            DependencyProperty.Register(nameof(ResourceTypesSource), typeof(IEnumerable), typeof(RadScheduleView), new PropertyMetadata(null));

        public static readonly DependencyProperty SelectedAppointmentProperty =
            DependencyProperty.Register(nameof(SelectedAppointment), typeof(object), typeof(RadScheduleView),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadScheduleView)d).SelectedItem = e.NewValue));

        public static readonly DependencyProperty CurrentDateProperty =
            DependencyProperty.Register(nameof(CurrentDate), typeof(DateTime), typeof(RadScheduleView), new PropertyMetadata(DateTime.Today, (d, e) => ((RadScheduleView)d).OnRangeChanged()));

        public static readonly DependencyProperty VisibleRangeChangedCommandProperty =
            DependencyProperty.Register(nameof(VisibleRangeChangedCommand), typeof(ICommand), typeof(RadScheduleView), new PropertyMetadata(null));

        public RadScheduleView()
        {
            Loaded += (s, e) => OnRangeChanged();
            SelectionChanged += (s, e) => SetCurrentValue(SelectedAppointmentProperty, SelectedItem);
        }

        public IEnumerable AppointmentsSource
        {
            get => (IEnumerable)GetValue(AppointmentsSourceProperty);
            set => SetValue(AppointmentsSourceProperty, value);
        }

        public IEnumerable ResourceTypesSource
        {
            get => (IEnumerable)GetValue(ResourceTypesSourceProperty);
            set => SetValue(ResourceTypesSourceProperty, value);
        }

        public object SelectedAppointment
        {
            get => GetValue(SelectedAppointmentProperty);
            set => SetValue(SelectedAppointmentProperty, value);
        }

        public DateTime CurrentDate
        {
            get => (DateTime)GetValue(CurrentDateProperty);
            set => SetValue(CurrentDateProperty, value);
        }

        public ICommand VisibleRangeChangedCommand
        {
            get => (ICommand)GetValue(VisibleRangeChangedCommandProperty);
            set => SetValue(VisibleRangeChangedCommandProperty, value);
        }

        /// <summary>
        /// The range is always the Monday-to-Monday week of CurrentDate here, whatever the view or
        /// culture, whereas RadScheduleView takes it from the active view definition. For a Sunday,
        /// DayOfWeek 0 gives (0 + 6) % 7 = 6 days back to the Monday before.
        /// </summary>
        public DateSpan VisibleRange
        {
            get
            {
                var day = CurrentDate.Date;
                var start = day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
                return new DateSpan(start, start.AddDays(7));
            }
        }

        public event EventHandler<ShowDialogEventArgs> ShowDialog;

        private static void OnAppointmentsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (RadScheduleView)d;
            if (e.OldValue is INotifyCollectionChanged o)
                o.CollectionChanged -= view.Source_CollectionChanged;
            if (e.NewValue is INotifyCollectionChanged n)
                n.CollectionChanged += view.Source_CollectionChanged;
            view.ShowRange();
        }

        private void Source_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ShowRange();
        }

        private void OnRangeChanged()
        {
            ShowRange();
            var range = VisibleRange;
            if (VisibleRangeChangedCommand?.CanExecute(range) == true)
                VisibleRangeChangedCommand.Execute(range);
        }

        private void ShowRange()
        {
            var range = VisibleRange;
            ItemsSource = AppointmentsSource?.OfType<IAppointment>()
                .Where(a => a.Start < range.End && a.End >= range.Start)
                .OrderBy(a => a.Start)
                .ToList();
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            var container = ItemsControl.ContainerFromElement(this, e.OriginalSource as DependencyObject) as ListBoxItem;
            var appointment = container != null ? ItemContainerGenerator.ItemFromContainer(container) as IAppointment : NewAppointment();
            if (appointment == null)
                return;
            ShowDialog?.Invoke(this, new ShowDialogEventArgs(new AppointmentDialogViewModel(new Occurrence(appointment))));
        }

        private IAppointment NewAppointment()
        {
            var itemType = AppointmentsSource?.GetType().GetInterfaces()
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IEnumerable<>))
                ?.GetGenericArguments()[0];
            if (itemType == null || !typeof(IAppointment).IsAssignableFrom(itemType) || itemType.IsAbstract || itemType.IsInterface)
                itemType = typeof(Appointment);
            var appointment = (IAppointment)Activator.CreateInstance(itemType);
            var now = DateTime.Now;
            // Unlike RadScheduleView, which uses the slot double-clicked, this stub starts the new
            // appointment at the next quarter hour of the clock on CurrentDate, for 15 minutes: at
            // 10:07 it runs 10:15 to 10:30, and at 23:50 it starts at midnight of the next day.
            var start = CurrentDate.Date.Add(new TimeSpan(now.Hour, now.Minute / 15 * 15, 0)).AddMinutes(15);
            appointment.Start = start;
            appointment.End = start.AddMinutes(15);
            return appointment;
        }
    }
}
