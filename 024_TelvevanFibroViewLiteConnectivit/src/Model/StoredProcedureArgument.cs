/*
 * Describes one stored procedure argument as a bindable object. Each property setter stores the
 * new value and then raises PropertyChanged with that property's own name, so a listener such as a
 * bound view sees every edit.
 */
using System.ComponentModel;
using System.Data;

namespace Telvevan.FibroViewLite.Connectivity.Model
{
    public class StoredProcedureArgument : INotifyPropertyChanged
    {
        private string _argumentName;
        private ParameterDirection _parameterDirection;
        /// <summary>
        /// This is System.Data.DbType, a different type from the Telvevan.Core.Data.DbType that
        /// DbConnectionSetting uses for its provider.
        /// </summary>
        private DbType _argumentType;

        /// <summary>
        /// This is nullable, so null means no length was given.
        /// </summary>
        private int? _argumentLength;
        private string _argumentMapping;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters call this with no
        /// argument. For example, setting ArgumentName raises PropertyChanged with "ArgumentName".
        /// With no subscribers, the null-conditional call does nothing.
        /// </summary>
        public void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName]string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public DbType ArgumentType
        {
            get => _argumentType;
            set
            {
                // The setters do not compare old and new values, so the event is raised even when
                // the same value is assigned again.
                _argumentType = value;
                RaisePropertyChanged();
            }
        }

        public string ArgumentName
        {
            get => _argumentName;
            set
            {
                _argumentName = value;
                RaisePropertyChanged();
            }
        }

        public ParameterDirection ParameterDirection
        {
            get => _parameterDirection;
            set
            {
                _parameterDirection = value;
                RaisePropertyChanged();
            }
        }

        public int? ArgumentLength
        {
            get => _argumentLength;
            set
            {
                _argumentLength = value;
                RaisePropertyChanged();
            }
        }

        public string ArgumentMapping
        {
            get => _argumentMapping;
            set
            {
                _argumentMapping = value;
                RaisePropertyChanged();
            }
        }
    }
}
