/*
 * Tests travel through routed and vanilla portals. A routed portal places the player in front of
 * and above its destination, or refuses with a centre message and leaves the player where they
 * stood. Vanilla pairs travel as vanilla does, and the EnableAdvancedPortalLinking setting turns
 * routing off.
 */
using Xunit;
using static PortalFlare.Tests.RoutingTests;

namespace PortalFlare.Tests
{
    public class TravelTests
    {
        [Fact]
        public void RoutedPortalLandsThePlayerInFrontOfAndAboveItsDestination()
        {
            // B stands at (40, 0, -20), and the player lands one unit above it and one unit along
            // z.
            string output = new GameHost().Run(Commands("portal A 0 3", "portal B 40 -20 Field", Route("A", "Home", "Field", "One-way route"), "enter A"));

            Assert.Contains("Viking is at (40.00, 1.00, -19.00)", output);
        }

        [Theory]
        [InlineData("One-way route", "Field", "enter B", "[Center message] This portal only receives travelers.")]
        [InlineData("Two-way route", "Nowhere", "enter A", "[Center message] No PortalFlare destination found.")]
        public void RoutedPortalsRefuseWithAMessage(string mode, string destination, string enter, string message)
        {
            string output = new GameHost().Run(Commands("portal A 0 3", "portal B 3 0 Field", Route("A", "Home", destination, mode), enter));

            Assert.Contains(message, output);
            Assert.Contains("Viking is at (0.00, 0.00, 0.00)", output);
        }

        [Fact]
        public void PlayerCarryingWhatCannotTravelStaysWhereItStood()
        {
            // With "carry on", the player holds something that cannot travel, so a routed portal
            // refuses too.
            string output = new GameHost().Run(Commands("portal A 0 3", "portal B 40 -20 Field", Route("A", "Home", "Field", "One-way route"), "carry on", "enter A"));

            Assert.Contains("[Center message] You are carrying something that cannot travel through portals.", output);
            Assert.Contains("Viking is at (0.00, 0.00, 0.00)", output);
        }

        [Fact]
        public void VanillaPortalTravelsTheVanillaWay()
        {
            // The pair shares a tag, so vanilla links them on its connect pass.
            string output = new GameHost().Run("portal C 20 20 pair", "portal D 30 30 pair", "wait 5.5", "enter C");

            // A vanilla arrival is two units along z with no raise, unlike the routed landing.
            Assert.Contains("Viking is at (30.00, 0.00, 32.00)", output);
        }

        [Fact]
        public void RoutingSwitchedOffLeavesARoutedPortalToVanilla()
        {
            GameHost host = new GameHost();
            host.Configure("EnableAdvancedPortalLinking = false");

            // With linking off, A's route to Zed is ignored, and A goes to B through the pair set
            // up during the 5.5 second wait.
            string output = host.Run(Commands("portal A 0 3 pair", "portal B 30 30 pair", "portal Z 40 -20 Zed", "wait 5.5", Route("A", "Home", "Zed", "One-way route"), "wait 2.5", "enter A"));

            Assert.Contains("Viking is at (30.00, 0.00, 32.00)", output);
        }
    }
}
