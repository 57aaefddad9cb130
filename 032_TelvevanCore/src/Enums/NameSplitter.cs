/*
 * Holds the characters used to split names: comma, full-width comma and space.
 */
namespace Telvevan.Core.Enums
{
    public class NameSplitter
    {
        public const string Splitter = ",， ";
    }
}
