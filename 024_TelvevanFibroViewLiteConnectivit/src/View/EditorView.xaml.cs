/*
 * Base class for editor controls that exchange their content as a JSON string. Setting
 * ContentString passes the text to the derived class's OnSetContentString. The returned object is
 * wrapped in an ObservableObject, which IsDirty then reports on. Reading ContentString and raising
 * OnSaved both call OnGetContentString. Derived classes use Serialize and Deserialize, which share
 * one set of settings.
 */
using System;
using System.Windows.Controls;
using Telvevan.Core.Presentation;
using Newtonsoft.Json;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    public abstract class EditorView : UserControl, IEditorView, IView
    {
        /// <summary>
        /// TypeNameHandling.Auto writes a type name when an object's actual type differs from its
        /// declared type, so Deserialize can rebuild the same derived types.
        /// </summary>
        private JsonSerializerSettings _jsonSerializerSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto
        };

        private IObservableObject _observableObject;

        internal abstract object OnSetContentString(string content);
        internal abstract string OnGetContentString();

        /// <summary>
        /// IsDirty reports false until ContentString has been set at least once.
        /// </summary>
        public bool IsDirty => _observableObject?.IsDirty ?? false;

        public string ContentString
        {
            get => OnGetContentString();
            set => SetContentString(value);
        }

        private void SetContentString(string content)
        {
            var contentObj = OnSetContentString(content);
            // Each assignment replaces the tracker, discarding the previous IsDirty state.
            _observableObject = new ObservableObject<object>(contentObj);
        }

        public bool IsInbound { get; set; }

        public event EventHandler<string> OnSaved;

        /// <summary>
        /// Raises the on saved.
        /// </summary>
        protected void RaiseOnSaved()
        {
            // Subscribers receive the content freshly produced by OnGetContentString at the moment
            // the event is raised.
            OnSaved?.Invoke(this, ContentString);
        }

        /// <summary>
        /// Serializes the specified object.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        protected string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj, _jsonSerializerSettings);
        }

        /// <summary>
        /// Deserializes the specified value.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        protected T Deserialize<T>(string value)
        {
            // A null value is passed to the serializer as an empty string.
            return JsonConvert.DeserializeObject<T>(value ?? string.Empty, _jsonSerializerSettings);
        }
    }
}
