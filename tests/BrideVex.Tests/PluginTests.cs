/*
 * Checks that Plugin.Initialize resolves the extensionless image paths in its manifest against
 * files on disk and indexes icons and state images by action UUID. Each test instance gets a
 * unique temp root, which Dispose deletes recursively.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using Xunit;

namespace BrideVex.Tests
{
    public class PluginTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "BrideVexTests_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void Initialize_ResolvesExtensions_PrefersStateImages_AndIndexesStates()
        {
            Directory.CreateDirectory(Path.Combine(root, "icons"));
            Directory.CreateDirectory(Path.Combine(root, "images"));
            // Empty files are enough, since the lookups below depend only on which file exists and
            // its extension.
            File.WriteAllText(Path.Combine(root, "icons", "action.png"), "");
            File.WriteAllText(Path.Combine(root, "images", "on.png"), "");
            File.WriteAllText(Path.Combine(root, "images", "off.svg"), "");
            // path must be set before Initialize, because manifest image paths are resolved under
            // it.
            Plugin plugin = new Plugin { path = root };
            plugin.manifest = JObject.Parse(@"{ ""Actions"": [
                { ""Icon"": ""icons/action"", ""UUID"": ""com.test.icon"" },
                { ""UUID"": ""com.test.states"", ""States"": [ { ""Image"": ""images/on"" }, { ""Image"": ""images/off"" } ], ""Icon"": ""icons/action"" } ] }");

            plugin.Initialize();

            Assert.Equal(Path.Combine(root, "icons", "action.png"), plugin.GetIconForAction("com.test.icon"));
            // For an action with States, the first state's image wins over its Icon. Entry 1
            // resolves to ".svg" because that is the file present, so the extension is chosen file
            // by file.
            Assert.Equal(Path.Combine(root, "images", "on.png"), plugin.GetIconForAction("com.test.states"));
            Assert.Equal(Path.Combine(root, "images", "off.svg"), plugin.GetStateImageForAction("com.test.states", 1));
            // An action without States has no state image, and an unknown UUID gives null for the
            // icon.
            Assert.Null(plugin.GetStateImageForAction("com.test.icon", 0));
            Assert.Null(plugin.GetIconForAction("com.test.unknown"));
        }
    }
}
