/*
 * Holds per-user application settings as typed properties, reached through one shared instance.
 * Three string collections keep file-path histories for RDF, input and output files. A flag
 * records whether the log panel is open and defaults to true. Each property reads and writes the
 * ApplicationSettingsBase indexer under a string key equal to its own name, casting the stored
 * object back to the property's type.
 */
namespace BatchGUI.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.14.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// ApplicationSettingsBase.Synchronized wraps the new instance so that property access
        /// through it is synchronized, and every caller of Default shares this one wrapped object.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// This collection has no default value attribute, so it can read as null; the RDF open
        /// dialog checks for null and an empty count before taking the folder of entry 0 as its
        /// start directory.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection RDF_History {
            get {
                // The indexer key must match the property name exactly, or the value is stored
                // under a separate setting.
                return ((global::System.Collections.Specialized.StringCollection)(this["RDF_History"]));
            }
            set {
                this["RDF_History"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection Input_Histroy {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["Input_Histroy"]));
            }
            set {
                this["Input_Histroy"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection Output_Histroy {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["Output_Histroy"]));
            }
            set {
                this["Output_Histroy"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Log_IsOpen {
            get {
                return ((bool)(this["Log_IsOpen"]));
            }
            set {
                this["Log_IsOpen"] = value;
            }
        }
    }
}
