using System.CodeDom.Compiler;
using System.Configuration;
using System.Runtime.CompilerServices;

namespace GUIShell.Properties
{

    [CompilerGenerated]
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.14.0.0")]
    internal sealed partial class Settings : ApplicationSettingsBase
    {

        private static Settings defaultInstance = ((Settings)(Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [UserScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [DefaultSettingValue("False")]
        public bool FullScreen
        {
            get
            {
                return ((bool)(this["FullScreen"]));
            }
            set
            {
                this["FullScreen"] = value;
            }
        }

        [UserScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [DefaultSettingValue("900")]
        public double Width
        {
            get
            {
                return ((double)(this["Width"]));
            }
            set
            {
                this["Width"] = value;
            }
        }

        [UserScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [DefaultSettingValue("750")]
        public double Height
        {
            get
            {
                return ((double)(this["Height"]));
            }
            set
            {
                this["Height"] = value;
            }
        }

        [UserScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [DefaultSettingValue("")]
        public string Notifcation_Message
        {
            get
            {
                return ((string)(this["Notifcation_Message"]));
            }
            set
            {
                this["Notifcation_Message"] = value;
            }
        }

        [UserScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [DefaultSettingValue("0")]
        public int Notifcation_Id
        {
            get
            {
                return ((int)(this["Notifcation_Id"]));
            }
            set
            {
                this["Notifcation_Id"] = value;
            }
        }

        [UserScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [DefaultSettingValue("None")]
        public string Notifcation_Type
        {
            get
            {
                return ((string)(this["Notifcation_Type"]));
            }
            set
            {
                this["Notifcation_Type"] = value;
            }
        }

        [UserScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [DefaultSettingValue("")]
        public string Notifcation_Url
        {
            get
            {
                return ((string)(this["Notifcation_Url"]));
            }
            set
            {
                this["Notifcation_Url"] = value;
            }
        }

        [UserScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [DefaultSettingValue("")]
        public string Notifcation_Url_Text
        {
            get
            {
                return ((string)(this["Notifcation_Url_Text"]));
            }
            set
            {
                this["Notifcation_Url_Text"] = value;
            }
        }

        [UserScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [DefaultSettingValue("")]
        public string Notifcation_Title
        {
            get
            {
                return ((string)(this["Notifcation_Title"]));
            }
            set
            {
                this["Notifcation_Title"] = value;
            }
        }

        [ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [DefaultSettingValue("{APP_PACKAGE_VERSION}")]
        public string Application_PackageVersion
        {
            get
            {
                return ((string)(this["Application_PackageVersion"]));
            }
        }

        [UserScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [DefaultSettingValue("%temp%\\hrg.log")]
        public string Log_Path
        {
            get
            {
                return ((string)(this["Log_Path"]));
            }
            set
            {
                this["Log_Path"] = value;
            }
        }

        [ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [DefaultSettingValue("en-GB")]
        public string Culture
        {
            get
            {
                return ((string)(this["Culture"]));
            }
        }

        [ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [DefaultSettingValue("http://updates.example/payment/1819/update.json")]
        public string Update_Url
        {
            get
            {
                return ((string)(this["Update_Url"]));
            }
        }

        [UserScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [DefaultSettingValue("True")]
        public bool PromptOnClose
        {
            get
            {
                return ((bool)(this["PromptOnClose"]));
            }
            set
            {
                this["PromptOnClose"] = value;
            }
        }
    }
}
