/*
 * Keeps a process-wide queue of calling items and reads them aloud with speech synthesis. Queue
 * and QueueCallingItem append under a static lock, and Dequeue hands the whole queue to a caller
 * and empties it. Start creates a two-second timer that runs PlayContent, which drains the items
 * present at that moment and speaks each one. Start must run before anything is played, and Stop
 * disables the timer until Start is called again.
 */
using Telvevan.Core;
using Telvevan.FibroViewLite.Client;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;


namespace Telvevan.FSConnect.HISCalling
{
    public class HISCallingService : IHISCallingService
    {

        protected IServiceContainer _serviceContainer;
        protected ILogger _log;
        protected bool _isStarted;
        protected Timer _timer;
        private bool _isPlaying;
        protected IConfiguration _config;

        public HISCallingService(IServiceContainer serviceContainer)
        {
            _serviceContainer = serviceContainer;
            _log = _serviceContainer.Resolve<ILogger>();
            _config = _serviceContainer.Resolve<IConfiguration>();
        }

        public virtual void Start()
        {
            try
            {
                if(_timer == null)
                {
                    _timer = new Timer(PlayContent, null, TimeSpan.FromSeconds(2) , TimeSpan.FromSeconds(2));
                }
                else
                {
                    _timer.Change(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
                }
                
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
            finally
            {
                _isStarted = true;
            }

        }

        /// <summary>
        /// On this class playing is allowed only when EnableClientCalling is off; when it is on,
        /// items stay queued until a client takes them through Dequeue.
        /// </summary>
        protected virtual bool CanPlay()
        {
            return !_config.GetValue<bool>("EnableClientCalling");
        }

        private void PlayContent(object state)
        {

            if (!CanPlay())
            {
                return;
            }

            if (!_isStarted)
            {
                return;
            }

            // A cheap early check; the flag is tested again under _locker so that two overlapping
            // timer callbacks cannot both enter.
            if (_isPlaying)
            {
                return;
            }

            lock (_locker)
            {
                if (_isPlaying) return;

                _isPlaying = true;
            }

            try
            {

                int count;
                lock (_queueLock)
                {
                    count = _queue.Count;
                }

                if (count == 0)
                {
                    return;
                }

                // The loop is bounded by the count read above, so items queued while playing wait
                // for the next tick.
                for (int i = 0; i < count; i++)
                {
                    CallingItem item;
                    lock (_queueLock)
                    {
                        item = _queue.Count > 0 ? _queue.Dequeue() : null;
                    }

                    if (item == null)
                    {
                        continue;
                    }

                    // Stale items are dropped unspoken: one queued 11 seconds before its turn is
                    // skipped, while one queued 9 seconds before is spoken.
                    if (DateTimeOffset.Now - item.TimeStamp > TimeSpan.FromSeconds(10))
                    {
                        continue;
                    }

                    PlayInternal(item);
                }

            }
            catch(Exception ex)
            {
                _log.Error(ex);
            }
            finally
            {
                lock (_locker)
                {
                    _isPlaying = false;
                }
            }

        }


        public void PlayInternal(CallingItem item)
        {
            if(string.IsNullOrEmpty(item.Content))
            {
                return;
            }
            // Uses the first installed zh-CN voice when one exists, otherwise the synthesizer's
            // default voice. The content is spoken twice, two seconds apart, and the sleep blocks
            // the timer thread, so _isPlaying stays set in the meantime.
            SpeechSynthesizer speaker = new SpeechSynthesizer();
            var cultureInfo = CultureInfo.GetCultureInfo("zh-CN");
            var voices = speaker.GetInstalledVoices(cultureInfo);
            if (voices != null && voices.Count > 0)
            {
                speaker.SelectVoice(voices[0].VoiceInfo.Name);
            }
            speaker.SpeakAsync(item.Content);

            Thread.Sleep(2000);
            speaker.SpeakAsync(item.Content);
        }

        public virtual void Stop()
        {
            // A due time of -1 disables the timer; Start re-arms it through Change.
            _timer?.Change(-1, int.MaxValue);
            _isStarted = false;
        }

        /// <summary>
        /// Static, so every instance in the process, base or client variant, shares one queue and
        /// one lock; _locker is per instance.
        /// </summary>
        protected static Queue<CallingItem> _queue = new Queue<CallingItem>();
        private static readonly object _queueLock = new object();
        protected object _locker = new object();

        public void QueueCallingItem(CallingItem item)
        {
            try
            {
                lock (_queueLock)
                {
                    _queue.Enqueue(item);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }

        }


        public virtual async Task<bool> Queue(CallingItem item)
        {
            QueueCallingItem(item);
            return true;
        }

        /// <summary>
        /// Copies and clears inside one lock, so no item is both returned here and also played or
        /// returned by another call.
        /// </summary>
        public async Task<IEnumerable<CallingItem>> Dequeue()
        {
            lock (_queueLock)
            {
                var items = _queue.ToList();
                _queue.Clear();
                return items;
            }
        }
    }
}
