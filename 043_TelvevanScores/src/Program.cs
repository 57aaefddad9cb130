/*
 * Console entry point whose Main is empty, so running it does nothing.
 */
namespace Telvevan.Scores
{
    class Program
    {
        static void Main(string[] args)
        {
        }
    }
}
