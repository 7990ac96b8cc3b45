/*
 * Tests the plugin's load step through GameHost: the first run writes a config file holding every
 * setting, edited values are read back on the next run, and a saved group colour file is read when
 * the plugin loads. Each test builds its own GameHost and runs command scripts on it. The asserts
 * check the text output each run returns and the files left in the host's config folder.
 */
using System.IO;
using Xunit;

namespace PortalFlare.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoaderWritesEverySettingAndReadsEditedValuesBack()
        {
            GameHost host = new GameHost();
            // A run with no commands only loads the plugin, and that load must already have
            // written the config file read below.
            string first = host.Run();

            Assert.Contains("PortalFlare 1.0.0 loaded.", first);
            string config = File.ReadAllText(host.ConfigFile);
            foreach (string key in new[] { "EnableMod", "AllowPortalEditing", "OpenEditorKey", "OpenEditorDistance", "EnableAdvancedPortalLinking", "EnablePortalPermissions", "PortalLinkRefreshSeconds", "PortalLinkScanBudget", "LinkablePortalPrefabNames", "PortalPrefabNamePrefixes", "ColorIntensity", "MapMarkerIconScale", "DebugLogging", "DebugEditorLogging", "DebugColorLogging", "DebugRoutingLogging", "DebugZdoScanLogging", "DebugRenderingLogging", "DebugPortalVisualDump" })
            {
                // The leading newline ties each key to the start of a line, so a key that appears
                // only inside another line's text does not pass.
                Assert.Contains("\n" + key + " = ", config);
            }

            // An edited key is read back; a distance that doesn't parse keeps its default of 5.
            host.Configure("OpenEditorKey = K", "OpenEditorDistance = far");
            // Only the press of K, the key set above, should open the editor, so its header must
            // appear exactly once across both screen outputs.
            string output = host.Run("portal A 0 5.5", "look A", "key B", "screen", "key K", "screen");

            // The value that does not parse is written back to the file as its default on this
            // run.
            Assert.Contains("OpenEditorDistance = 5\n", File.ReadAllText(host.ConfigFile));
            Assert.Equal(1, Count(output, "=== PortalFlare ==="));
        }

        [Fact]
        public void GroupStoreIsReadAtLoadSkippingBadRows()
        {
            GameHost host = new GameHost();
            // A group colour saved by an earlier session, beside rows that are short or whose
            // group does not decode: those are skipped.
            File.WriteAllLines(Path.Combine(host.ConfigFolder, "PortalFlare.Groups.dat"), new[]
            {
                "# PortalFlare shared color group state",
                "aG9tZQ==\tTrue\t1\tTrue\t#FF0000\t-",
                "aG9tZQ==\tTrue\t1",
                "!!!\tTrue\t1\tTrue\t#00FF00\t-"
            });

            string output = host.Run("portal A 0 3 home", "wait 1", "show");

            // Pure red means the full first row set the colour, and the green from the last row
            // never reached A.
            Assert.Contains("light=RGBA(1.000, 0.000, 0.000, 1.000)", GameHost.PortalBlock(output, "A"));
        }

        private static int Count(string text, string part)
        {
            // Splitting on a string gives one more piece than there are matches, e.g. "a=b=c"
            // split on "=" gives 3 pieces, so the count is 2.
            return text.Split(part).Length - 1;
        }
    }
}
