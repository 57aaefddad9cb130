/*
 * The same IBM MQ editor as its base, but with the interval label and input shown.
 */
using System.Windows;
using System.Windows.Controls;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.ViewModel;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    public class IbmMqSubscriberNewEditorView : IbmMqConnectionNewEditorView
    {
        public IbmMqSubscriberNewEditorView(IServiceContainer container) : base(container)
        {
            // Runs after the base constructor has hidden the interval controls, so this call makes
            // them visible.
            SetIntervalVisible(true);
        }


    }
}
