/*
 * Tests what a routed or receive-only portal shows, and that each debug setting turns on only its
 * own log category. Scripts are built with the Commands and Route helpers from RoutingTests.
 */
using System.Linq;
using Xunit;
using static PortalFlare.Tests.RoutingTests;

namespace PortalFlare.Tests
{
    public class LookAndLogTests
    {
        [Fact]
        public void RoutedPortalLooksConnectedAndReceiveOnlyNeverDoes()
        {
            // B and C share a tag, so vanilla pairs them on its pass at five seconds; both are
            // receive-only by then, and the router takes their targets away.
            string output = new GameHost().Run(Commands("portal A 0 3", "portal B 3 0 Field", "portal C 40 0 Field", Route("A", "Home", "Field", "One-way route"), "wait 6", "show"));

            // A routes one-way to Field, so it both has and finds a target, and its glow is shown.
            Assert.Contains("look: haveTarget=True targetFound=True glow=shown", GameHost.PortalBlock(output, "A"));
            Assert.Contains("look: haveTarget=False targetFound=False glow=hidden", GameHost.PortalBlock(output, "B"));
        }

        [Theory]
        [InlineData("DebugLogging", "[PortalFlare] ")]
        [InlineData("DebugEditorLogging", "[PortalFlare:Editor] ")]
        [InlineData("DebugColorLogging", "[PortalFlare:Color] ")]
        [InlineData("DebugRoutingLogging", "[PortalFlare:Routing] ")]
        [InlineData("DebugZdoScanLogging", "[PortalFlare:ZDOScan] ")]
        [InlineData("DebugRenderingLogging", "[PortalFlare:Rendering] ")]
        public void EachDebugSettingTurnsOnItsOwnCategoryAlone(string setting, string category)
        {
            GameHost host = new GameHost();
            // One host runs this script twice: first with every setting at its default, then with
            // one debug setting on, so that setting is the only difference between the runs.
            string[] play = Commands("portal A 0 3 home", "portal B 3 0", "look none", "key B", Route("B", "Field", "", "Two-way route"), GameHost.Open("A"), "click Enable custom color on this portal", "click Selected custom color", "click Apply", "wait 2.5");
            string quiet = host.Run(play);
            host.Configure(setting + " = true");

            string output = host.Run(play);

            // The log prefix "[Info   :PortalFlare] " is 22 characters, so the tag starts at index
            // 22. The substring runs to its closing bracket, and a space is added to match the
            // data, e.g. "[PortalFlare:Color] ". Distinct leaves one entry only if a single
            // category logged.
            string[] categories = output.Split('\n').Where(line => line.StartsWith("[Info   :PortalFlare] [PortalFlare")).Select(line => line.Substring(22, line.IndexOf(']', 22) - 21) + " ").Distinct().ToArray();
            Assert.Equal(new[] { category }, categories);
            // The load banner is stripped first, so any "[PortalFlare" left over means a debug
            // line was written while every debug setting was off.
            Assert.DoesNotContain("[PortalFlare", quiet.Replace("[Info   :PortalFlare] PortalFlare", string.Empty));
        }
    }
}
