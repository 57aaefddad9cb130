namespace Telvevan.FibroViewLite.Desktop.Properties {
[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "18.4.0.0")]
internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool SettingShowBottomInfo {
            get {
                return ((bool)(this["SettingShowBottomInfo"]));
            }
            set {
                this["SettingShowBottomInfo"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int SettingSelectHisValue {
            get {
                return ((int)(this["SettingSelectHisValue"]));
            }
            set {
                this["SettingSelectHisValue"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.DateTime LastDayTipDate {
            get {
                return ((global::System.DateTime)(this["LastDayTipDate"]));
            }
            set {
                this["LastDayTipDate"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.DateTime LastDayTipMaxEDate {
            get {
                return ((global::System.DateTime)(this["LastDayTipMaxEDate"]));
            }
            set {
                this["LastDayTipMaxEDate"] = value;
            }
        }
    }
}
