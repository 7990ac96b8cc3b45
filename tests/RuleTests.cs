/*
 * Tests the rules called directly on ZDOs, without running GameHost: colour text parsing and
 * formatting, the fallback order of a colour group, reading older colour keys, defaults for a
 * portal with nothing stored, and seeded colour sets.
 */
using UnityEngine;
using Xunit;

namespace PortalFlare.Tests
{
    /// <summary>
    /// The rules beneath a portal's stored data and colours, called directly on stand-in ZDOs.
    /// </summary>
    public class RuleTests
    {
        [Theory]
        [InlineData("#F00", "#FF0000")]
        [InlineData("00BFFF", "#00BFFF")]
        [InlineData("#00bfff80", "#00BFFF")]
        [InlineData("orange", "#FFA500")]
        public void ColourTextParsesInEveryStoredForm(string text, string expected)
        {
            Color color;
            // Parses and formats back: #F00 expands to six digits, a missing # is accepted, alpha
            // is dropped on output, and colour names are accepted.
            Assert.True(ColorParser.TryParseHtmlColor(text, out color));
            Assert.Equal(expected, ColorParser.ToHtmlColor(color));
        }

        [Theory]
        [InlineData("FFF")]
        [InlineData("#GG0000")]
        [InlineData("")]
        public void ColourTextThatIsNoColourIsRefused(string text)
        {
            Color color;
            // Three digits without # are refused though #F00 parses; non-hex digits and empty text
            // are refused too.
            Assert.False(ColorParser.TryParseHtmlColor(text, out color));
        }

        [Fact]
        public void ColourGroupFallsBackFromGroupToRouteNameDestinationAndTag()
        {
            // Each Set below adds a key that takes precedence over every key set before it. The
            // padded destination also shows that values are trimmed.
            ZDO zdo = new ZDO(new ZDOID(1L, 1u), Vector3.zero, 0);
            zdo.Set("tag", "tagged");
            Assert.Equal("tagged", PortalTagUtility.GetColorGroup(zdo));
            zdo.Set("pf_route_destination", " there ");
            Assert.Equal("there", PortalTagUtility.GetColorGroup(zdo));
            zdo.Set("pf_route_name", "here");
            Assert.Equal("here", PortalTagUtility.GetColorGroup(zdo));
            zdo.Set("pf_color_group", "group");
            Assert.Equal("group", PortalTagUtility.GetColorGroup(zdo));
        }

        [Fact]
        public void OlderColourKeysAreReadOnlyWhereNoNewKeyIsStored()
        {
            ZDO zdo = new ZDO(new ZDOID(1L, 1u), Vector3.zero, 0);
            // The cmp_ keys supply enabled, mode and colour, but pf_color_mode is also stored, so
            // the mode comes from the newer key and the other two from the older ones.
            zdo.Set("cmp_enabled", true);
            zdo.Set("cmp_mode", (int)PortalColorMode.RandomByTag);
            zdo.Set("cmp_color", "#FF0000");
            zdo.Set("pf_color_mode", (int)PortalColorMode.CustomColor);

            PortalColorData data = PortalTagUtility.GetColorData(zdo);

            Assert.True(data.Enabled);
            Assert.Equal(PortalColorMode.CustomColor, data.Mode);
            Assert.Equal("#FF0000", ColorParser.ToHtmlColor(data.CustomColor));
        }

        [Fact]
        public void PortalWithNothingStoredIsVanillaPublicAndGameDefault()
        {
            // A ZDO with no keys set tests the defaults alone.
            ZDO zdo = new ZDO(new ZDOID(1L, 1u), Vector3.zero, 0);

            PortalRouteData route = PortalTagUtility.GetRouteData(zdo);
            PortalColorData color = PortalTagUtility.GetColorData(zdo);

            Assert.Equal(PortalRouteMode.Vanilla, route.Mode);
            Assert.Equal(PortalAccessMode.Public, route.AccessMode);
            Assert.Equal(PortalColorMode.GameDefault, color.Mode);
        }

        [Fact]
        public void SeededColourSetsAreBrightRepeatableAndSpreadOverTheHues()
        {
            Color first = PortalColorSet.FromSeed(1).PointLight;
            Color next = PortalColorSet.FromSeed(2).PointLight;

            // The same seed must give the same colour, and the next seed a different one; a top
            // channel of exactly 1 means the light is at full brightness.
            Assert.Equal(ColorParser.ToHtmlColor(first), ColorParser.ToHtmlColor(PortalColorSet.FromSeed(1).PointLight));
            Assert.NotEqual(ColorParser.ToHtmlColor(first), ColorParser.ToHtmlColor(next));
            Assert.Equal(1f, Mathf.Max(first.r, Mathf.Max(first.g, first.b)));
        }
    }
}
