/*
 * Raises PropertyChanged with the given property name when a subclass calls OnPropertyChanged, and
 * does nothing without subscribers.
 */
using System.ComponentModel;

namespace Telvevan.Core.Data
{
    public class BindModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected internal virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
