/*
 * Builds the About page: the constructor fills an AboutScreenVM with rows and makes it the page's
 * data context, and a click handler opens links shown on the page. Version rows are added in a
 * fixed order: the package version, one database version per plugin, pricing versions where
 * present, the versions of loaded assemblies that have a display name, and one version per plugin.
 * Algorithm rows come from each plugin's schema.
 */
using About.Viewmodels;
using GrouperDatabaseVersionAPI;
using Obtanix.Grouper.PluginLoader;
using SharedGUIResources.Resources;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Viewmodels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Obtanix.Grouper.SchemaReader;

namespace AboutGUI
{
    /// <summary>
    /// Interaction logic for AboutScreen.xaml
    /// </summary>
    public partial class AboutScreen : Page
    {
        private AboutScreenVM _model;

        public AboutScreen(AboutSessionVM session, PluginManager plugins, Dictionary<string, Schema> schemas, string applicationPackageVersion)
        {

            // Maps assembly simple names to localized labels; only assemblies listed here get a
            // row, and the lookup is case-sensitive.
            var displayNames = new Dictionary<string, string> { 
                { "About",              Strings.About_About }, 
                { "BatchGUI",           Strings.About_BatchGUI }, 
                { "RdfGUI",             Strings.About_RdfGUI }, 
                { "GUIShell",           Strings.About_GUIShell }, 
                { "SharedGUIResources", Strings.About_SharedGUIResources }, 
                { "SingleSpellGUI",     Strings.About_SingleGUI }, 
                { "ViewerGUI",          Strings.About_ViewerGUI }, 
                { "HomeGUI",            Strings.About_HomeGUI }, 
                { "Newtonsoft.Json",    Strings.About_Json } 
            };

            this._model = new AboutScreenVM() { Session = session };

            InitializeComponent();

            this._model.GrouperVersions.Add(new AboutVersionItem() { Name = Strings.About_PackageVersion, Value = applicationPackageVersion });

            // The version manager receives every plugin name and the plugin data directory, and is
            // then queried one plugin name at a time.
            var databaseVersionManager = new DatabaseVersionManager(plugins.ListPlugins().Select(t => t.Name), plugins.GetPluginDataDir());
            foreach (var plugin in plugins.ListPlugins())
            {
                this._model.GrouperVersions.Add(new AboutVersionItem() { Name = string.Format("{0} ({1})", Strings.About_Database, plugin.Name), Value = databaseVersionManager.GetVersion(plugin.Name) });
            }
            foreach (var plugin in plugins.ListPlugins())
            {
                var pricingVersion = databaseVersionManager.GetPricingVersion(plugin.Name);
                // A plugin without pricing data returns null and gets no pricing row.
                if (pricingVersion != null)
                {
                    this._model.GrouperVersions.Add(new AboutVersionItem() { Name = string.Format("{0} ({1})", Strings.About_Pricing, plugin.Name), Value = pricingVersion });
                }
            }

            // Only assemblies already loaded into the app domain at this moment are listed, in the
            // order GetAssemblies returns them. A name in displayNames whose assembly is not
            // loaded yet is left out.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var assemblyName = assembly.GetName().Name;
                if (displayNames.ContainsKey(assemblyName))
                {
                    this._model.GrouperVersions.Add(new AboutVersionItem() { Name = displayNames[assemblyName], Value = assembly.GetName().Version.ToString() });
                }
            }
            
            foreach (var plugin in plugins.ListPlugins())
            {
                // Each plugin name must be a key in schemas, or the dictionary indexer throws
                // KeyNotFoundException.
                foreach (var algorithm in schemas[plugin.Name].Algorithms)
                {
                    // Every algorithm row shows its plugin's major.minor version; for example,
                    // major 3 and minor 1 give 3.1.
                    this._model.GrouperAlgorithms.Add(new AboutVersionItem() { Name = plugin.Name + " " + algorithm.Value.Description, Value = plugin.VersionMajor.ToString() + "." + plugin.VersionMinor.ToString() });
                }

                this._model.GrouperVersions.Add(new AboutVersionItem() { Name = string.Format("{0} ({1})", Strings.About_Plugin, plugin.Name), Value = plugin.VersionMajor.ToString() + "." + plugin.VersionMinor.ToString() + ".0.0" });
            }

            // The page binds to the model from this point on, after all rows have been added.
            this.DataContext = this._model;
        }

        private void OpenUrl_Click(object sender, MouseButtonEventArgs e)
        {
            // The link target is kept in the Tag of the clicked TextBlock.
            string url = (sender as TextBlock).Tag as string;
            // Any target that contains an @ is treated as an e-mail address and gets a mailto:
            // prefix.
            if (url.Contains("@"))
                url = "mailto:" + url;
            // The target is handed to explorer.exe, which opens it with the handler registered for
            // its scheme.
            System.Diagnostics.Process.Start("explorer.exe", url);
        }
    }
}
