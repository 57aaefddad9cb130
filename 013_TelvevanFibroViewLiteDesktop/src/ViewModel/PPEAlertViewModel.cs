using Telvevan.Core;
using Telvevan.Core.Presentation;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    /// <summary>
    /// ViewModel for the PPE alert.
    /// </summary>
    public class PPEAlertViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds the Message value.
        /// </summary>
        private string message;

        /// <summary>
        /// Initializes a new instance of the <see cref="PPEAlertViewModel"/> class.
        /// </summary>
        public PPEAlertViewModel(IServiceContainer container) : base(container) { }

        /// <summary>
        /// Gets or sets the Message property.
        /// </summary>
        public string Message
        {
            get { return message; }
            // SetProperty raises the change notification the bound alert text relies on.
            set { this.SetProperty(ref message, value);  }
        }

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            // The payload is optional and may be any type; only a string replaces Message, so a
            // null or non-string payload leaves the previous text in place.
            var payload = ViewContainer.Payload as string;
            if (payload != null)
                Message = payload;
        }
    }
}
