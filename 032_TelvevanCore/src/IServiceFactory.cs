/*
 * Declares a factory whose Create method returns an instance of TService.
 */
namespace Telvevan.Core
{
    public interface IServiceFactory<TService>
    {
        TService Create();
    }
   
}
