/*
 * Chooses a WPF data template for a device from the upper-cased text of the bound item. Each model
 * case falls back to DefaultTemplate when its own template property is left null.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Telvevan.FSConnect.DeviceManagementModule
{
    public class DeviceIconDataTemplateSelector:DataTemplateSelector
    {
        public DataTemplate DefaultTemplate { get; set; }
        public DataTemplate FSHandyTemplate { get; set; }
        public DataTemplate FSProTemplate { get; set; }

        public DataTemplate FS502TTemplate { get; set; }
        public DataTemplate FS530Template { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // ToUpperInvariant makes matching case-insensitive, and a null item yields null and
            // lands in default. Example: "fs-pro" becomes "FS-PRO" and returns FSProTemplate.
            switch (item?.ToString()?.ToUpperInvariant())
            {
                case "FSPRO":
                case "FS-PRO":
                    return this.FSProTemplate ?? this.DefaultTemplate;
                case "FSHANDY":
                    return this.FSHandyTemplate ?? this.DefaultTemplate;
                case "FS502T":
                    return this.FS502TTemplate ?? this.DefaultTemplate;
                case "FS530":
                    return this.FS530Template ?? this.DefaultTemplate;
                default:
                    return this.DefaultTemplate;
            }
        }
    }
}
