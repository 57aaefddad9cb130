/*
 * Describes one elasticity image by name, path and size.
 */
namespace Telvevan.Core.Data
{
    public class ElasticImage
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public int Size { get; set; }
    }
}
