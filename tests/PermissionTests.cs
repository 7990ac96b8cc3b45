/*
 * Tests route access modes. A private portal admits only its owner and admins, and an admin-only
 * rule applies when leaving and when arriving. An owner can be claimed from the editor, and the
 * EnablePortalPermissions setting turns the checks off. The "player" command switches the current
 * player, and each "is at" line shows whether travel happened.
 */
using Xunit;
using static PortalFlare.Tests.RoutingTests;

namespace PortalFlare.Tests
{
    public class PermissionTests
    {
        /// <summary>
        /// Opens the editor on the portal, picks the access option by its label, applies it and
        /// closes; the portal's route must already be set.
        /// </summary>
        private static string[] Restrict(string label, string access)
        {
            return Commands(GameHost.Open(label), "click " + access, "click Apply", "click Close");
        }

        private const string Private = "Private - only owner/admin may use this PortalFlare route";
        private const string AdminOnly = "Admin only - server admins only";

        [Fact]
        public void PrivatePortalLetsItsOwnerAndAdminsThrough()
        {
            // Alice places A and so owns it. Bob is refused until admin is on, and then he
            // travels.
            string output = new GameHost().Run(Commands("player Alice 7", "portal A 0 3", "portal B 40 -20 Field", Route("A", "Home", "Field", "One-way route"), Restrict("A", Private), "enter A", "player Bob 8", "enter A", "admin on", "enter A"));

            // B stands at (40, 0, -20), and arrival is one unit above it and one unit along z.
            Assert.Contains("Alice is at (40.00, 1.00, -19.00)", output);
            Assert.Contains("[Center message] This PortalFlare portal is private. Owner: Alice\nBob is at (0.00, 0.00, 0.00)", output);
            Assert.Contains("Bob is at (40.00, 1.00, -19.00)", output);
        }

        [Fact]
        public void ClaimOwnerMakesTheCurrentPlayerTheOwner()
        {
            // Bob picks Private and claims ownership himself, so after Apply he travels and Alice,
            // who placed A, is refused.
            string output = new GameHost().Run(Commands("player Alice 7", "portal A 0 3", "portal B 40 -20 Field", Route("A", "Home", "Field", "One-way route"), "player Bob 8", GameHost.Open("A"), "click " + Private, "click Claim Owner", "click Apply", "click Close", "enter A", "player Alice 7", "enter A"));

            Assert.Contains("Bob is at (40.00, 1.00, -19.00)", output);
            Assert.Contains("[Center message] This PortalFlare portal is private. Owner: Bob\nAlice is at (0.00, 0.00, 0.00)", output);
        }

        [Fact]
        public void ArrivingAtAnAdminOnlyPortalIsCheckedLikeLeavingIt()
        {
            // Only B, the receive-only destination, is admin only, yet entering A is refused: the
            // rule is checked at arrival too.
            string output = new GameHost().Run(Commands("portal A 0 3", "portal B 3 0", Route("B", "Field", "", "Receive only / destination only"), Route("A", "Home", "Field", "One-way route"), Restrict("B", AdminOnly), "enter A", "admin on", "enter A"));

            Assert.Contains("[Center message] This PortalFlare portal is admin only.\nViking is at (0.00, 0.00, 0.00)", output);
            Assert.Contains("Viking is at (3.00, 1.00, 1.00)", output);
        }

        [Fact]
        public void PermissionsSwitchedOffLetEveryoneThrough()
        {
            GameHost host = new GameHost();
            host.Configure("EnablePortalPermissions = false");

            // With permission checks off, even an admin-only portal lets a non-admin through.
            string output = host.Run(Commands("portal A 0 3", "portal B 40 -20 Field", Route("A", "Home", "Field", "One-way route"), Restrict("A", AdminOnly), "enter A"));

            Assert.Contains("Viking is at (40.00, 1.00, -19.00)", output);
        }
    }
}
