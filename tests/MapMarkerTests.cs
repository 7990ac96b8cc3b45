/*
 * Tests map pins added from the portal editor. The pin icon follows the route mode, the portal's
 * incoming routes or the icon chosen in the editor, and the pin is drawn double size. The pin is
 * saved to PortalFlare.MapMarkers.dat. Removal, and an add while the map is missing, are reported
 * as centre messages.
 */
using System.IO;
using Xunit;
using static PortalFlare.Tests.RoutingTests;

namespace PortalFlare.Tests
{
    public class MapMarkerTests
    {
        [Fact]
        public void AddPutsOneScaledPinWithTheRouteIconAndSavesTheChoice()
        {
            GameHost host = new GameHost();
            // Add is clicked twice, yet one pin and one saved line must remain, so a second add
            // updates the pin and does not add another.
            string output = host.Run(Commands("portal A 0 3", "portal B 40 0 Field", Route("A", "Home", "Field", "Two-way route"), GameHost.Open("A"), "click Add / Update Map Marker", "click Add / Update Map Marker", "show"));

            Assert.Contains("[Center message] Portal marker added: Home", output);
            // Appending "portal" means the pin line must end right after the scale, followed by a
            // portal block or by the end of the output.
            Assert.Contains("pin '[PortalFlare] Home' at (0.00, 0.00, 3.00) icon PortalFlare_TwoWayPoratlIcon doubleSize True image scale (2.00, 2.00, 1.00)\nportal", output + "portal");
            // Exactly one line of the file must equal this one: A's x and z, the pin label, and
            // the icon choice.
            Assert.Single(File.ReadAllLines(Path.Combine(host.ConfigFolder, "PortalFlare.MapMarkers.dat")), "0:3:[PortalFlare] Home|TwoWay");
        }

        [Fact]
        public void ChosenIconComesBackWhenTheMapIsLoadedAgain()
        {
            // The first show, right after the map is loaded again, still has the default icon. The
            // chosen icon is in place only after the one-second wait, which the last show checks.
            string output = new GameHost().Run(Commands("portal A 0 3", GameHost.Open("A"), "click Choose Marker Icon", "click One-way portal", "click Add / Update Map Marker", "map off", "map on", "show", "wait 1", "show"));

            Assert.Contains("pin '[PortalFlare] Portal' at (0.00, 0.00, 3.00) icon mapicon_Icon0", output);
            Assert.EndsWith("pin '[PortalFlare] Portal' at (0.00, 0.00, 3.00) icon PortalFlare_OneWayPortalIcon doubleSize True image scale (2.00, 2.00, 1.00)\n", output);
        }

        [Fact]
        public void PortalWithTwoRoutesLeadingInGetsTheMultiIcon()
        {
            // X and Y both route one-way to Hub, and A is the receive-only Hub, so two routes lead
            // into A.
            string output = new GameHost().Run(Commands("portal A 0 3", "portal X 3 0", "portal Y -3 0", Route("X", "Ex", "Hub", "One-way route"), Route("Y", "Why", "Hub", "One-way route"), Route("A", "Hub", "", "Receive only / destination only"), GameHost.Open("A"), "click Add / Update Map Marker", "show"));

            Assert.Contains("pin '[PortalFlare] Hub' at (0.00, 0.00, 3.00) icon PortalFlare_MultiDestinationPortalIcon", output);
        }

        [Fact]
        public void RemoveAndMissingMapAreReported()
        {
            string output = new GameHost().Run(Commands("portal A 0 3", GameHost.Open("A"), "click Add / Update Map Marker", "click Remove Marker", "click Remove Marker", "map off", "click Add / Update Map Marker", "show"));

            // The second remove finds nothing, and with the map off an add is refused, so no pin
            // is ever listed.
            Assert.Contains("[Center message] Portal marker removed.\n[Center message] No matching portal marker found.\n[Center message] Map is not ready yet.\n", output);
            Assert.DoesNotContain("pin '", output);
        }
    }
}
