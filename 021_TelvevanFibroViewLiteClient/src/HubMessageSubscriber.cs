using System;
using System.Collections.Generic;
using log4net;
using Microsoft.AspNet.SignalR.Client;

namespace Telvevan.FibroViewLite.Client
{
    /// <summary>
    /// Keeps every subscription requested through Subscribe, so each can be attached again whenever
    /// OnHub supplies a new connection.
    /// </summary>
    internal class HubMessageSubscriber : IDisposable
    {
        private IList<HubMessageSubscription> _subscriptions = new List<HubMessageSubscription>();

        private string _institutionId;
        private HubConnection _hub;
        private string _hubName;
        private IHubProxy _hubProxy;

        /// <summary>
        /// Subscribes a callback method to an event when the connection to the hub is established.
        /// </summary>
        /// <param name="eventName">Name the event.</param>
        /// <param name="eventHandler">Action to call when the event is fired.</param>
        /// <remarks>
        /// The event can be subscribed to at any time, even if the hub connection has not been
        /// estabilshed yet.
        /// </remarks>
        internal void Subscribe(string eventName, Action<object> eventHandler)
        {
            // The subscription goes into the list before any proxy exists, so a call made before
            // OnHub is replayed once OnHub runs.
            var sub = new HubMessageSubscription(eventName, eventHandler);
            _subscriptions.Add(sub);
            // Has no effect while _hubProxy is null; the handler stays recorded with IsSubscribed
            // false until OnHub.
            Subscribe(sub);
        }

        /// <summary>
        /// Called when the connection to the hub is established.  This method ensures that all event subscriptions
        /// are created on the hub proxy named <paramref name="hubName"/> for the given <paramref name="hub"/>.
        /// </summary>
        /// <param name="hub">The <see cref="HubConnection"/> to subscribe the events on.</param>
        /// <param name="hubName">The name of the hub whose <see cref="IHubProxy"/> the events are subscribed on.</param>
        /// <remarks>
        /// We unsubscribe from the previous hub because resubscribing to the same hub after the
        /// connection has been closed by the user will cause events to be raised multiple times with
        /// the same data.
        /// </remarks>
        internal IHubProxy OnHub(HubConnection hub, string hubName)
        {
            //# Already connected?
            //# Then we're switching to a new connection, so unsubscribe all
            //# existing to the old hub.
            foreach (var sub in _subscriptions)
            {
                // Handlers on the previous proxy are disposed first, so repeated OnHub calls do
                // not leave the same handler attached twice.
                Unsubscribe(sub);
            }
            //# Ensure the hub is not  null
            _hub = hub ?? throw new ArgumentNullException(nameof(hub));
            
            //# Ensure the hub name is not null
            _hubName = hubName ?? throw new ArgumentNullException(nameof(hubName));

            //# Ok, get the hubproxy
            _hubProxy = hub.CreateHubProxy(hubName);            

            //# Subscribe to events on the selected hubProxy
            foreach (var sub in _subscriptions)
            {
                // Attaches every recorded handler to the new proxy, including those added before
                // any connection existed.
                Subscribe(sub);
            }

            return _hubProxy;
        }

        /// <summary>
        /// Subscribes the specified <see cref="HubMessageSubscription"/>
        /// to the current hubProxy.
        /// </summary>
        /// <param name="sub">
        /// The <see cref="HubMessageSubscription"/> to subscribe to the events raised by the hubProxy.
        /// </param>
        private void Subscribe(HubMessageSubscription sub)
        {
            // A failure in On leaves the subscription recorded but marked unsubscribed, and it is
            // tried again on the next OnHub.
            try
            {
                //# Ok, let's subscribe
                if (_hubProxy != null)
                {
                    // The token returned by On is kept so that Unsubscribe can detach exactly this
                    // handler later.
                    sub.Disposable = _hubProxy.On(sub.EventName, sub.EventHandler);
                    sub.IsSubscribed = true;
                }
            }
            catch (Exception)
            {
                sub.IsSubscribed = false;
            }
            
        }

        /// <summary>
        /// Unsubscribes the specified <see cref="HubMessageSubscription"/>.
        /// </summary>
        /// <param name="sub">
        /// The <see cref="HubMessageSubscription"/> to unsubscribe from the events raised by the hubProxy.
        /// </param>
        private void Unsubscribe(HubMessageSubscription sub)
        {
            //# Implementation of the IDisposable interface requires
            //# that it not throw errors so this is ok.
            try
            {
                if (sub != null)
                {
                    sub.IsSubscribed = false;
                }
                // Disposable is cleared after disposal, so a second Unsubscribe on the same entry
                // does nothing.
                if (sub.Disposable != null)
                {
                    sub.Disposable.Dispose();
                    sub.Disposable = null;
                }
            }
            catch { }
        }


        /// <summary>
        /// Dispose of this subscriber and removes all subscriptions.
        /// </summary>
        public void Dispose()
        {
            // The null check lets Dispose run twice, because the list is set to null after the
            // first run.
            if (_subscriptions != null)
            {
                //# Unsubscribe from all subscriptions
                foreach (var sub in _subscriptions)
                {
                    Unsubscribe(sub);
                }

                //# Release list
                _subscriptions = null;
            }

            
            if (_hubProxy != null)
            {
                // LeaveGroup is sent only when an institution id is set; the call is not awaited,
                // so its failure is not observed here.
                if (!string.IsNullOrEmpty(_institutionId))
                {
                    _hubProxy.Invoke("LeaveGroup", _institutionId);
                }

                _hubProxy = null;
            }

            if (_hub != null)
            {
                _hub = null;
            }
        }


        /// <summary>
        /// Records a subscription to an event and whether it is
        /// currently subscribed.
        /// </summary>
        private class HubMessageSubscription
        {
            public HubMessageSubscription(string eventName, Action<object> eventHandler)
            {
                EventName = eventName;
                EventHandler = eventHandler;
                IsSubscribed = false;
            }
            /// <summary>
            /// Name and handler are fixed at construction; only the subscribed state and the token
            /// change.
            /// </summary>
            public string EventName { get; private set; }
            public Action<object> EventHandler { get; private set; }
            public bool IsSubscribed { get; set; }
            public IDisposable Disposable { get; internal set; }
        }
    }
}
