/*
 * Client variant of the calling service that decides on each call where an item goes. When
 * EnableClientCalling is set, Queue starts the local timers and queues the item locally, and a
 * second timer pulls the server's queue through the proxy every two seconds into the local queue.
 * When the setting is off, Queue stops the timers and forwards the item to the server.
 */
using Telvevan.Core;
using Telvevan.FibroViewLite.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telvevan.FSConnect.HISCalling
{
    public class HISCallingServiceClientSide : HISCallingService
    {
        private IHISCallingServiceProxy _proxy;

        public HISCallingServiceClientSide(IServiceContainer serviceContainer) : base(serviceContainer)
        {
            _proxy = _serviceContainer.Resolve<IHISCallingServiceProxy>();
        }

        public override async Task<bool> Queue(CallingItem item)
        {
            try
            {
                if (_config.GetValue<bool>("EnableClientCalling"))
                {
                    if (!_isStarted)
                    {
                        Start();
                    }
                    return await base.Queue(item);
                }
                else
                {
                    if (_isStarted)
                    {
                        Stop();
                    }
                    return await _proxy.Queue(item);
                }

            }
            catch(Exception ex)
            {
                _log.Error(ex);
                return false;
            }

        }

        /// <summary>
        /// Always true here, so the base configuration check does not block playing; Queue and
        /// PullServer gate on EnableClientCalling instead.
        /// </summary>
        protected override bool CanPlay()
        {
            return true;
        }

        private Timer _serverTimer;

        public override void Start()
        {
            base.Start();
            if (_serverTimer == null)
            {
                _serverTimer = new Timer(PullServer, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
            }
            else
            {
                _serverTimer.Change(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
            }
        }
        private bool _isPulling;

        /// <summary>
        /// Runs as async void from the timer, so every exception has to be caught here; _isPulling
        /// makes a tick return early while an earlier pull is still awaiting.
        /// </summary>
        private async void PullServer(object state)
        {
            if (!_config.GetValue<bool>("EnableClientCalling"))
            {
                return;
            }
            if (_isPulling)
            {
                return;
            }

            _isPulling = true;
            try
            {
                var list = await _proxy.Dequeue();
                if (list != null && list.Any())
                {
                    foreach (var item in list)
                    {
                        QueueCallingItem(item);
                    }
                }

            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
            finally
            {
                _isPulling = false;
            }
        }

        /// <summary>
        /// Halts both the base play timer and the pull timer.
        /// </summary>
        public override void Stop()
        {
            base.Stop();
            _serverTimer?.Change(-1, int.MaxValue);
        }
    }
}
