/*
 * Loads an embedded resource from an assembly as a stream, a string or bytes. It finds the
 * resource by matching a suffix against the manifest names, after turning a path-like name into
 * manifest form. Lookup failures surface as null, and the string and byte versions build on the
 * stream one.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Telvevan.Core.Helpers
{
    public class ResourceHelper
    {
        public static string GetEmbededResourceAsString(string resourceName, Assembly assembly)
        {
            string strText = null;
            try
            {
                using (Stream stream = GetEmbededResourceAsStream(resourceName, assembly))
                {
                    if (stream != null)
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            strText = reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return strText;
        }

        public static Stream GetEmbededResourceAsStream(string resourceName, Assembly assembly)
        {
            string resName = FormatResourceName(resourceName);
            string actualResName = assembly.GetManifestResourceNames()
                 .FirstOrDefault(rs => rs.EndsWith(resName));
            try
            {
                return assembly.GetManifestResourceStream(actualResName);
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public static byte[] GetEmbededResourceAsBytes(string resourceName, Assembly assembly)
        {
            using (var ms = new MemoryStream())
            {
                GetEmbededResourceAsStream(resourceName, assembly)?.CopyTo(ms);
                return ms?.ToArray();
            }
        }

        private static string FormatResourceName(string resourceName)
        {
            // For example, "Templates/My File.txt" becomes Templates.My_File.txt.
            return resourceName.Replace(" ", "_").Replace("\\", ".").Replace("/", ".");
        }
    }
}
