using System.CodeDom.Compiler;
using System.Configuration;
using System.Runtime.CompilerServices;

namespace HRGGrouperc
{

    [CompilerGenerated]
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.14.0.0")]
    internal sealed partial class Settings1 : ApplicationSettingsBase
    {

        private static Settings1 defaultInstance = ((Settings1)(Synchronized(new Settings1())));

        public static Settings1 Default
        {
            get
            {
                return defaultInstance;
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
    }
}
