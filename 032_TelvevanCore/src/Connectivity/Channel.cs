/*
 * Wires an inbound listener, a job queue and an outbound processor around one ChannelContext built
 * in the constructor. Start awaits the queue before starting the listener, and Stop reverses that
 * order. RunOnce pushes a single raw message through inbound, an optional Jint script, then
 * outbound, logging to a separate test context.
 */
using System;

namespace Telvevan.Core.Connectivity
{
    using Jint;
    using System.Threading.Tasks;

    public class Channel : IChannel
    {
        ChannelContext _context;
        IServiceContainer _container;
        public IInBoundListener InBound { get; set; }
        public IOutBoundProcessor OutBound { get; set; }

        public int? InBoundExecutionDelay { get; set; }
        public int? OutBoundExecutionDelay { get; set; }

        public int ID { get; set; }
        public string Name { get; set; }
        public ChannelStatus Status { get; set; }
        public string Script { get; set; }

        public IJobQueue Queue { get; }

        public Channel(IServiceContainer container, IJobQueue queue, IInBoundListener inbound, IOutBoundProcessor outbound)
        {
            _container = container ?? throw new ArgumentNullException(nameof(container));
            Queue = queue ?? throw new ArgumentNullException(nameof(queue));
            InBound = inbound;
            OutBound = outbound;
            // Built once here and passed to both Queue.Start and InBound.Start, so they share it.
            _context = new ChannelContext(container, this, null);
        }

        public async Task Start()
        {
            await Queue.Start(_context);
            InBound.Start(_context);
        }

        public async Task Stop()
        {
            InBound.Stop();
            await Queue.Stop();
        }

        public async Task<JobMessage> RunOnce(string rawMsg, IClogger clogger = null)
        {
            // This local shadows the field, so a later Start or Stop on this instance still uses the
            // context built in the constructor, not the test context and its logger.
            var _context = new TestChannelContext(_container, this, clogger);
            // Each run creates a new message with empty MessageData, tagged with the channel name.
            var msg = JobMessage.NewArrive(rawMsg, new MessageData(), Name, null);
            try
            {
                _context.NewChannelLog(msg.ID, Name);
                _context.Info("RunOnce InBound Starting");
                await InBound.RunOnce(_context, msg);
                _context.Info("RunOnce Start Executing Script");
                // A null or empty script skips the script step, and the message goes on to
                // outbound.
                if (!string.IsNullOrEmpty(Script))
                {
                    var engine = new Engine();
                    // The script sees the test context, the message, and a log function bound to
                    // Info.
                    engine.SetValue("context", _context);
                    engine.SetValue("message", msg);
                    engine.SetValue("log", new Action<object>(_context.Info));
                    engine.Execute(Script);
                }
                // Outbound is skipped only when IsSuccess equals false.
                if (msg.IsSuccess != false)
                {
                    _context.Info("RunOnce OutBound Starting");
                    await OutBound.RunOnce(_context, msg);
                }
            }
            catch (Exception ex)
            {
                // An exception from any stage is logged and swallowed, so the message is still
                // returned.
                _context.Error(ex);
            }
            finally
            {
                // Runs on success and failure alike, so the log for the run is always committed.
                await _context.CommitLog();
            }
            return msg;
        }
    }
}
