namespace Telvevan.FibroViewLite
{
    /// <summary>
    /// What the message hub is given to authenticate its connections; it has no members yet.
    /// </summary>
    public interface IAuthenticationService
    {
    }
}
