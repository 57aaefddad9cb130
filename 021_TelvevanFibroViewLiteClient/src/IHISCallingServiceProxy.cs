namespace Telvevan.FibroViewLite.Client
{
    /// <summary>
    /// The server's calling queue as seen from a client (HISCallingServiceProxy).
    /// </summary>
    public interface IHISCallingServiceProxy : IHISCallingService
    {
    }
}
