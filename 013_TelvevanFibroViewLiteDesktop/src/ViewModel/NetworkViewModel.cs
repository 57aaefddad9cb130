/*
 * Drives a reconnect countdown dialog. While the service is disconnected, a one-second
 * System.Timers.Timer counts TimeTicks down from TIMEOUT. A reconnect closes the dialog with
 * false, while running out of time or ReturnToLoginCommand closes it with true, the value passed
 * to ViewContainer.Close. Each close path disposes the timer before closing, and Close unhooks the
 * service events.
 */
using Telvevan.Core.Presentation;
using Telvevan.FSConnect.Localization;
using Telvevan.Core;
using System;
using Telerik.Windows.Controls;
using Telvevan.Core.Data;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Timers;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class NetworkViewModel : ViewModelBase
    {
        /// <summary>
        /// Counted in timer ticks of 1000 ms, so roughly seconds.
        /// </summary>
        private const int TIMEOUT = 30;

        private bool _isConnecting;
        
        private int _timeTicks;

        /// <summary>
        /// Created on first use and set back to null on disposal, so a later Reconnecting builds a
        /// fresh one.
        /// </summary>
        private Timer _timer;

        public NetworkViewModel(IServiceContainer scope)
            : base(scope)
        { }


        #region BaseViewModel Members

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            Reconnecting();
        }

        protected override void OnServiceConnected(object sender, EventArgs e)
        {
            base.OnServiceConnected(sender, e);
            if (IsConnected)
            {
                TryDisposeTimer();
                Close(false);
            }
        }

        protected override void OnServiceDisconnected(object sender, EventArgs e)
        {
            base.OnServiceDisconnected(sender, e);

            Reconnecting();
        }

        #endregion BaseViewModel Members

        #region Binding Properties

        public bool IsConnecting
        {
            get { return _isConnecting; }
            private set
            {
                if (_isConnecting != value)
                {
                    _isConnecting = value;
                    OnPropertyChanged("IsConnecting");
                }
            }
        }

        public int TimeTicks
        {
            get { return _timeTicks; }
            private set
            {
                if (_timeTicks != value)
                {
                    _timeTicks = value;
                    OnPropertyChanged("TimeTicks");
                }
            }
        }
        

        #endregion Binding Properties

        #region Commands Properties

        /// <summary>
        /// A new command instance is built on every read.
        /// </summary>
        public ICommand ReturnToLoginCommand
        {
            get { return new RelayCommand(ReturnToLogin); }
        }

        #endregion Commands Properties

        #region Methods

        private void Reconnecting()
        {
            if (!IsConnected)
            {
                IsConnecting = true;

                if (_timer == null)
                {
                    _timer = new Timer()
                    {
                        Interval = 1000,
                        AutoReset = true,
                    };
                    _timer.Elapsed += _timer_Elapsed;
                    _timeTicks = TIMEOUT;
                }

                // A running timer is left alone, so a repeated disconnect does not restart the
                // countdown.
                if (!_timer.Enabled)
                {
                    TimeTicks = TIMEOUT;
                    _timer.Start();
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. The post-decrement tests the old value: starting from 30,
        /// thirty ticks reach 0. The thirty-first tick sees 0, drops the value to -1, resets it to
        /// 0 and returns to login, about 31 seconds after the start.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if(TimeTicks-- <= 0)
            {
                TryDisposeTimer();
                TimeTicks = 0;
                Close(true);
            }
        }

        private void ReturnToLogin()
        {
            TryDisposeTimer();
            Close(true);
        }

        /// <summary>
        /// Unhooking first keeps late connect or disconnect events from acting on a closing dialog.
        /// The view is closed on the UI thread because callers include the timer thread.
        /// </summary>
        private void Close(bool returnToLogin)
        {
            _serviceManager.ServiceConnected -= OnServiceConnected;
            _serviceManager.ServiceDisconnected -= OnServiceDisconnected;
            ExecuteOnUIThread(() =>
            {
                ViewContainer.Close(returnToLogin);
            }, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Removes the handler before stopping, so no further tick runs the countdown; errors
        /// during disposal are swallowed.
        /// </summary>
        private void TryDisposeTimer()
        {
            try
            {
                if (_timer != null)
                {
                    _timer.Elapsed -= _timer_Elapsed;
                    _timer.Stop();
                    _timer.Dispose();
                    _timer = null;
                }
            }
            catch { }
        }

        #endregion Methods
    }
}
