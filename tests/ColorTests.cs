/*
 * Scripted game sessions check how the colour editor changes a portal's glow. Each test builds a
 * command list with Commands, runs it on a GameHost and reads the printed output. PortalBlock
 * picks one portal's block from that output, and Light picks one light clause from a block. The
 * clauses are compared against VanillaLook, which is the untouched look, or against RedLight,
 * which is the custom red.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using static PortalFlare.Tests.RoutingTests;

namespace PortalFlare.Tests
{
    public class ColorTests
    {
        /// <summary>
        /// Matches the colours that ZNetScene.CreateObject gives every new portal: light (1, 0.45,
        /// 0.2), start gradient (1, 0.5, 0.2) to (1, 0.3, 0.1), and the shared material's _Color,
        /// _TintColor and _EmissionColor, with no colour-over-lifetime gradient.
        /// </summary>
        private const string VanillaLook = "  light=RGBA(1.000, 0.450, 0.200, 1.000) start=RGBA(1.000, 0.500, 0.200, 1.000) .. RGBA(1.000, 0.300, 0.100, 1.000) overLifetime=False RGBA(1.000, 1.000, 1.000, 1.000) .. RGBA(1.000, 1.000, 1.000, 1.000)\n  material _Color=RGBA(1.000, 1.000, 1.000, 1.000) _TintColor=RGBA(1.000, 0.500, 0.250, 0.500) _EmissionColor=RGBA(1.500, 0.600, 0.200, 1.000)";
        private const string RedLight = "light=RGBA(1.000, 0.000, 0.000, 1.000)";

        /// <summary>
        /// In the open editor: a custom red, applied.
        /// </summary>
        private static readonly string[] PaintRed = { "click Enable custom color on this portal", "click Selected custom color", "slide Red 1", "slide Green 0", "slide Blue 0", "click Apply" };

        /// <summary>
        /// Returns only the first light=RGBA(...) clause, so portals can be compared by glow colour
        /// alone, whatever their other lines say.
        /// </summary>
        private static string Light(string block)
        {
            return Regex.Match(block, @"light=RGBA\([^)]*\)").Value;
        }

        [Fact]
        public void CustomColorRecoloursThePortalAndGameDefaultGivesBackTheOriginalLook()
        {
            // The first show captures the painted portal and the second captures it after Game
            // Default Color, so the PortalBlock indexes 0 and 1 refer to those two moments.
            string output = new GameHost().Run(Commands("portal A 0 3", GameHost.Open("A"), PaintRed, "show", "click Game Default Color", "show"));

            string painted = GameHost.PortalBlock(output, "A", 0);
            // A pure red start colour fades to (1, 0.35, 0.35) and turns on a gradient over
            // lifetime, which the vanilla look has off.
            Assert.Contains(RedLight + " start=RGBA(1.000, 0.000, 0.000, 1.000) .. RGBA(1.000, 0.350, 0.350, 1.000) overLifetime=True gradient", painted);
            // Emission is the start colour times ColorIntensity (1.5).
            Assert.Contains("material _Color=RGBA(1.000, 0.000, 0.000, 1.000) _TintColor=RGBA(1.000, 0.000, 0.000, 1.000) _EmissionColor=RGBA(1.500, 0.000, 0.000, 1.500)", painted);
            Assert.Contains(VanillaLook, GameHost.PortalBlock(output, "A", 1));
        }

        [Fact]
        public void RandomizeColorPicksACustomColour()
        {
            string output = new GameHost().Run(Commands("portal A 0 3", GameHost.Open("A"), "click Randomize Color", "screen"));

            Assert.Contains("[x] Enable custom color on this portal", output);
            Assert.Contains("[x] Selected custom color", output);
        }

        [Fact]
        public void RandomModesSeedByPortalOrByColourGroup()
        {
            // Both by-group scripts type the same group name Sky, so A and B draw their random
            // colour from one seed.
            string[] byGroup = { "click Enable custom color on this portal", "click Apply this setting to matching color group, including unloaded portals", "type PortalFlare_ColorGroup Sky", "click Random color from color group", "click Apply", "click Close" };
            string[] byPortal = { "click Enable custom color on this portal", "click Apply this setting to matching color group, including unloaded portals", "click Random color for this portal", "click Apply", "click Close" };
            string output = new GameHost().Run(Commands("portal A 0 3", "portal B 3 0", "portal C -3 0", "portal D 0 -3", GameHost.Open("A"), byGroup, GameHost.Open("B"), byGroup, GameHost.Open("C"), byPortal, GameHost.Open("D"), byPortal, "show"));

            // Portals that share a group get equal lights, and per-portal random colours for C and
            // D differ; none of the four keeps the vanilla light.
            Assert.Equal(Light(GameHost.PortalBlock(output, "A")), Light(GameHost.PortalBlock(output, "B")));
            Assert.NotEqual(Light(GameHost.PortalBlock(output, "C")), Light(GameHost.PortalBlock(output, "D")));
            Assert.DoesNotContain("light=RGBA(1.000, 0.450, 0.200, 1.000)", output);
        }

        [Fact]
        public void SharedGroupColourReachesLoadedUnloadedAndLaterPortalsUntilReset()
        {
            GameHost host = new GameHost();
            string groups = Path.Combine(host.ConfigFolder, "PortalFlare.Groups.dat");

            // D is unloaded while A is painted, so its first block shows only the stored colour
            // settings; its light turns red only after it loads and a second passes. E is built
            // after the paint but still picks up the group's red.
            string output = host.Run(Commands("portal A 0 3 home", "portal C 30 0 home", "portal D 40 0 home", "unload D", GameHost.Open("A"), PaintRed, "show", "portal E 50 0 home", "load D", "wait 1", "show"));
            string saved = File.ReadAllText(groups);

            Assert.Contains(RedLight, GameHost.PortalBlock(output, "C", 0));
            Assert.Contains("color: enabled=True mode=1 color=#FF0000", GameHost.PortalBlock(output, "D", 0));
            Assert.Contains(RedLight, GameHost.PortalBlock(output, "D", 1));
            Assert.Contains(RedLight, GameHost.PortalBlock(output, "E", 0));
            // The saved group line holds the colour settings in tab-separated fields, ending in
            // #FF0000.
            Assert.Contains("aG9tZQ==\tTrue\t1\tTrue\t#FF0000\t-", saved);

            // This second run uses the same host and config folder, so it starts from the saved
            // group colour; resetting to Game Default must restore E's vanilla look and remove the
            // group's line from the file.
            output = host.Run(Commands("portal A 0 3 home", "portal E 50 0 home", GameHost.Open("A"), PaintRed, "click Game Default Color", "wait 1", "show"));

            Assert.Contains(VanillaLook, GameHost.PortalBlock(output, "E"));
            Assert.DoesNotContain("aG9tZQ==", File.ReadAllText(groups));
        }
    }
}
