using System.IO;
using System.Linq;
using GrouperDatabaseVersionAPI;
using Obtanix.Grouper.PluginLoader;
using Obtanix.Grouper.SchemaReader;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The About page's data as the shell hands it on (001 AboutScreen), over the stand-in
    /// plug-in the shell loads at start.
    /// </summary>
    public class ShellTests
    {
        [Fact]
        public void AboutListsTheLoadedPluginsVersionsAndAlgorithms()
        {
            using (var plugins = GrouperJobTests.Plugins())
            {
                var schemas = plugins.ReadSpellEpisodeSchema();
                var versions = new DatabaseVersionManager(plugins.ListPlugins().Select(t => t.Name), plugins.GetPluginDataDir());

                var plugin = Assert.Single(plugins.ListPlugins());
                Assert.Equal("SampleGrouper stand-in table 1.0", versions.GetVersion(plugin.Name));
                Assert.Equal("SampleGrouper stand-in weights 1.0", versions.GetPricingVersion(plugin.Name));
                Assert.Equal(new[] { "SPELL", "EPISODE" }, schemas[plugin.Name].Algorithms.Keys);
                Assert.All(schemas[plugin.Name].Algorithms.Values, a => Assert.False(string.IsNullOrEmpty(a.Description)));
            }
        }
    }
}
