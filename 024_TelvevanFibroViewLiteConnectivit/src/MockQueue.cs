/*
 * Job queue that does nothing: it reports zero items, answers every Enqueue with -1, and its Start
 * and Stop finish immediately without touching the channel.
 */
using System.Threading.Tasks;
using Telvevan.Core.Connectivity;

namespace Telvevan.FibroViewLite.Connectivity
{
  internal class MockQueue : IJobQueue
  {
    public IChannel Channel { get; set; }

    public int Count
    {
      get { return 0; }
    }

    public async Task<int> Enqueue(JobMessage message)
    {
      return await Task.FromResult(-1);
    }

    async Task IJobQueue.Start(ChannelContext context)
    {
    }

    async Task IJobQueue.Stop()
    {
    }
  }
}
