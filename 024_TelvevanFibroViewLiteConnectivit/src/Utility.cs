/*
 * Provides helpers that turn a sequence of objects into CSV text and archive HL7 message text into
 * dated folders. ToCsvString uses T's public instance properties both as the header and as the
 * column order, and it quotes every field. The archive methods build the folder and a
 * time-plus-GUID file name, then hand them to ArchiveFile. ArchiveFile writes on a background task
 * that nobody waits for.
 */
using Telvevan.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Connectivity
{
  internal class Utility
  {
    public static async Task<string> ToCsvString<T>(IEnumerable<T> items) where T : class
    {
      // Doubles embedded quotes and wraps the value, so He said "hi" becomes "He said ""hi""". A
      // null value gives "" because Format turns a null argument into empty text.
      Func<object, string> quote = a => string.Format("\"{0}\"", a?.ToString().Replace("\"", "\"\""));
      Func<string, string, string> join = (a, b) => a + "," + b;

      var type = typeof(T);
      var props = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
      using (var sw = new StringWriter())
      {
        // Aggregate without a seed needs at least one property; with a single property, the header
        // is just that quoted name.
        string h = props.Select(p => quote(p.Name)).Aggregate(join);
        await sw.WriteLineAsync(h);

        // A null or empty items sequence yields only the header line.
        if (items?.Count() > 0)
        {
          foreach (var item in items)
          {
            // Values follow the props array order, so each row lines up with the header.
            string l = props
              .Select(p => p.GetValue(item))
              .Select(v => quote(v))
              .Aggregate(join);

            await sw.WriteLineAsync(l);
          }
        }

        return sw.ToString();
      }
    }

    private static void ArchiveFile(string path, string filename, string content, string format = "data", ILogger log = null)
    {
      // The caller gets no completion signal and no exception. Failures go to the logger, if one
      // is given, and to the console.
      Task.Factory.StartNew(() =>
      {
        try
        {
          if (!Directory.Exists(path))
          {
            Directory.CreateDirectory(path);
          }
          // filename is reused to hold the full path with its extension.
          filename = Path.Combine(path, filename + "." + format);

          System.IO.File.WriteAllText(filename, content);
        }
        catch (Exception ex)
        {
          log?.Error(ex);
          Console.WriteLine(ex);
        }

      });
    }

    public static void ArchiveHL7Outbound(string path, string content, ILogger log = null)
    {
      // Files go to <path or current directory>/Outbound/yyyyMMdd/HHmmssfff_<guid>.hl7, one name per message.
      ArchiveFile(Path.Combine(path ?? Environment.CurrentDirectory, "Outbound", DateTime.Today.ToString("yyyyMMdd")),
        DateTime.Now.ToString("HHmmssfff") + "_" + Guid.NewGuid().ToString("N"), content, "hl7", log);
    }

    public static void ArchiveHL7Inbound(string path, string content, ILogger log = null)
    {
      // Same layout and naming as the outbound archive, but under an Inbound folder.
      ArchiveFile(Path.Combine(path ?? Environment.CurrentDirectory, "Inbound", DateTime.Today.ToString("yyyyMMdd")),
        DateTime.Now.ToString("HHmmssfff") + "_" + Guid.NewGuid().ToString("N"), content, "hl7", log);
    }
  }
}
