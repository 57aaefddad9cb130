/*
 * Wraps a single string value in Content, named for base64 data.
 */
namespace Telvevan.Core.Data
{
    public class Base64Content
    {
        public string Content { get; set; }
    }
}
