/*
 * Tests how routes are stored in a portal's ZDO and how they set portal targets. Also holds the
 * Route and Commands helpers that the other test classes use to build scripts. Each "show" lists
 * every portal's position, load state, tag and target, then its stored route fields; modes are
 * printed as numbers: 1 for two-way, 2 for one-way, 3 for receive-only.
 */
using System.Collections.Generic;
using Xunit;

namespace PortalFlare.Tests
{
    public class RoutingTests
    {
        /// <summary>
        /// Opens the editor on a portal, sets its route and applies it.
        /// </summary>
        internal static string[] Route(string label, string name, string destination, string mode)
        {
            // Starts from the commands that open the editor, so a route is always set through the
            // editor's fields and ends with Apply then Close. An empty destination types nothing
            // after the field name.
            List<string> commands = new List<string>(GameHost.Open(label));
            commands.Add("type PortalFlare_RouteName " + name);
            commands.Add("type PortalFlare_Destination " + destination);
            commands.Add("click " + mode);
            commands.Add("click Apply");
            commands.Add("click Close");
            return commands.ToArray();
        }

        /// <summary>
        /// Flattens single commands and command arrays into one array, keeping their order.
        /// </summary>
        internal static string[] Commands(params object[] parts)
        {
            List<string> commands = new List<string>();
            foreach (object part in parts)
            {
                if (part is string[])
                {
                    commands.AddRange((string[])part);
                }
                else
                {
                    // Any element that is neither a string nor a string array throws here at the
                    // cast.
                    commands.Add((string)part);
                }
            }

            return commands.ToArray();
        }

        [Fact]
        public void RouteIsStoredInTheZdoNotTheTagAndReceiveOnlyHasNoTarget()
        {
            // A keeps its tag 'home' while its route is Home to Field, so the route lives in its
            // own fields. Receive-only B is left with no target.
            string output = new GameHost().Run(Commands("portal A 0 3 home", "portal B 3 0", Route("A", "Home", "Field", "Two-way route"), Route("B", "Field", "", "Receive only / destination only"), "wait 2.5", "show"));

            Assert.Contains("portal A at (0.00, 0.00, 3.00) loaded, tag 'home', target B\n  route: enabled=True name='Home' destination='Field' mode=1", output);
            Assert.Contains("portal B at (3.00, 0.00, 0.00) loaded, tag '', target none\n  route: enabled=True name='Field' destination='' mode=3", output);
        }

        [Fact]
        public void TwoWayRouteSetsTheReturnTargetOfAnUnconfiguredDestination()
        {
            // B has no route of its own, yet after the 2.5 second wait the two-way route has set
            // its target back to A.
            string output = new GameHost().Run(Commands("portal A 0 3", "portal B 50 50 Field", Route("A", "Home", "Field", "Two-way route"), "wait 2.5", "show"));

            Assert.Contains("portal A at (0.00, 0.00, 3.00) loaded, tag '', target B", output);
            Assert.Contains("portal B at (50.00, 0.00, 50.00) loaded, tag 'Field', target A", output);
        }

        [Fact]
        public void OneWayRouteMakesItsDestinationAndTagPairReceiveOnly()
        {
            // B and C share the tag "field"; B is unloaded, so only its ZDO is changed.
            string output = new GameHost().Run(Commands("portal A 0 3", "portal B 50 50 field", "portal C 60 60 field", "wait 5.5", "unload B", Route("A", "Hub", "field", "One-way route"), "wait 2.5", "show"));

            Assert.Contains("portal A at (0.00, 0.00, 3.00) loaded, tag '', target B\n  route: enabled=True name='Hub' destination='field' mode=2", output);
            Assert.Contains("portal B at (50.00, 0.00, 50.00) unloaded, tag 'field', target none\n  route: enabled=True name='field' destination='' mode=3", output);
            Assert.Contains("portal C at (60.00, 0.00, 60.00) loaded, tag 'field', target none\n  route: enabled=True name='field' destination='' mode=3", output);
        }

        [Fact]
        public void DisableRoutingResetsTheRouteAndClearsTargetsThatNoLongerMatch()
        {
            // A routes to B by its name; B is then renamed, so A's stored target no longer
            // matches, and a refresh forced from any portal clears it. A is routed to B again and
            // its routing disabled: vanilla's next pass drops the link to B, whose tag differs.
            string output = new GameHost().Run(Commands("portal A 0 3 t1", "portal B 3 0", "portal D 0 -3", Route("A", "Alpha", "Bravo", "One-way route"), Route("B", "Bravo", "", "Two-way route"), "wait 2.5", "show", Route("B", "Charlie", "", "Two-way route"), "wait 2.5", "show", GameHost.Open("D"), "click Disable Routing", "show", "enter A", "click Close", Route("A", "Alpha", "Charlie", "Two-way route"), "wait 2.5", "show", GameHost.Open("A"), "click Disable Routing", "click Close", "wait 5.5", "show", "enter A"));

            // Each index picks A's block from a later show in the script, in order.
            Assert.Contains("target B", GameHost.PortalBlock(output, "A", 0));
            Assert.Contains("target B", GameHost.PortalBlock(output, "A", 1));
            // Once B is renamed Charlie, A's destination Bravo matches no portal. The target is
            // cleared while A's route stays.
            Assert.Contains("target none\n  route: enabled=True name='Alpha'", GameHost.PortalBlock(output, "A", 2));
            // Disable Routing puts every route field of D back to its default, and the refresh it
            // forces is what cleared A's stale target.
            Assert.Contains("route: enabled=False name='' destination='' mode=0 access=0", GameHost.PortalBlock(output, "D", 2));
            Assert.Contains("[Center message] No PortalFlare destination found.", output);
            // Routing A to Charlie links it to B again.
            Assert.Contains("target B", GameHost.PortalBlock(output, "A", 3));
            // With A's routing disabled, vanilla's pass drops the link because A's tag t1 differs
            // from B's tag.
            Assert.Contains("target none", GameHost.PortalBlock(output, "A", 4));
            // The last enter A happens with routing off and no vanilla pair, so the player stays
            // at the origin.
            Assert.EndsWith("[Center message] This portal is not connected.\nViking is at (0.00, 0.00, 0.00)\n", output);
        }
    }
}
