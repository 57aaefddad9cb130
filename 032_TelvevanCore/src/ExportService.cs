/*
 * Keeps a name-keyed registry of report renderers and exports an object by passing it, together
 * with a per-call copy of the configuration, to the renderer named in the export options.
 * Renderers must be registered with RegisterRenderer before Export can find them.
 * StreamExportService validates its inputs, looks up the renderer by name and renders into the
 * options' stream. It then rethrows any error the renderer recorded on its context and closes the
 * stream, if there is one, however the call ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Telvevan.Core
{
    public abstract class ExportService : IExportService
    {

        /// <summary>
        /// Shared with subclasses; StreamExportService works on a Clone of it so it can add
        /// per-call values.
        /// </summary>
        protected IConfiguration _configuration;

        public ExportService(IConfiguration configuration)
        {
            _configuration = configuration;

        }
        /// <summary>
        /// Keyed by registration name; the first registration of a name is the one that stays.
        /// </summary>
        private IDictionary<string, RendererModel> _rendererDic = new Dictionary<string, RendererModel>();
        /// <summary>
        /// Lazily yields each registered renderer whose IsSupport accepts the type, so the filter
        /// runs only when the result is enumerated.
        /// </summary>
        public IEnumerable<RendererModel> GetSupported(Type type)
        {
            foreach (var item in _rendererDic.Values.Where(r => r.Renderer.IsSupport(type)))
            {
                yield return item;
            }
        }
        public abstract Task Export(object data, ExportOptions options, Action<int> progressChanged);
        /// <summary>
        /// A name that is already registered is ignored without error, so a second registration
        /// cannot replace the first; a null displayName falls back to the name in RendererModel.
        /// </summary>
        public void RegisterRenderer(string name, IReportRenderer renderer, string displayName = null,string format = null, string template = null)
        {
            if (!_rendererDic.ContainsKey(name))
            {
                _rendererDic.Add(name, new RendererModel(name, renderer, displayName) { Format= format,Template=template});
            }
        }

        /// <summary>
        /// Returns only the renderer, not its Format or Template; an unknown name gives null and
        /// false.
        /// </summary>
        public bool TryGetRenderer(string name, out IReportRenderer renderer)
        {
            if (_rendererDic.TryGetValue(name, out RendererModel result))
            {
                renderer = result.Renderer;
                return true;
            }
            renderer = null;
            return false;

        }
    }

    public class StreamExportService : ExportService
    {
        public StreamExportService(IConfiguration configuration) : base(configuration)
        {


        }


        /// <summary>
        /// Checks data, then options, then that the stream exists and is writable, so the first
        /// failing check decides which exception is thrown.
        /// </summary>
        public async override Task Export(object data, ExportOptions options, Action<int> progressChanged = null)
        {
            try
            {


                if (data == null)
                {
                    throw new ArgumentNullException("data");
                }


                if (options == null)
                {
                    throw new ArgumentNullException("options");
                }

                if (options.Stream == null || !options.Stream.CanWrite)
                {
                    throw new ArgumentException("Can't write to stream");
                }


                // If no renderer has this name, Export finishes without writing anything, but the
                // finally block still closes the stream.
                if (TryGetRenderer(options.Renderer, out IReportRenderer renderer))
                {
                    // The options are stored under the key "options" on the copy, so the renderer
                    // can read them from its configuration without changing the shared one.
                    var configuration = _configuration.Clone();
                    configuration.SetValue<ExportOptions>("options", options);
                    var context = new RendererContext(options.Stream, data, configuration, progressChanged);
                    await renderer.Render(context);
                    // A renderer can report failure through context.Error instead of throwing;
                    // rethrowing it here makes the caller see it as an exception.
                    if (context.Error != null)
                    {
                        throw context.Error;
                    }

                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {

                // Runs after success, failed validation or a render error alike, so the caller's
                // stream is closed in every case; the null-conditionals cover null options or a
                // null stream.
                options?.Stream?.Close();
            }

        }
    }
}
