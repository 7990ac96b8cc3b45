/*
 * Scripted game sessions check when the B hotkey opens the PortalFlare window and what the window
 * does to the player and the cursor while it is open. The tests also check which targets and which
 * settings stop the window from opening.
 */
using Xunit;

namespace PortalFlare.Tests
{
    public class EditorTests
    {
        [Fact]
        public void HotkeyOpensTheWindowFreesTheCursorAndHoldsThePlayerUntilClose()
        {
            // The first show is taken with the window open, and the second is taken after Close
            // and another W press.
            string output = new GameHost().Run("portal A 0 3 home", "look A", "key B", "key W", "screen", "show", "click Close", "screen", "key W", "show");

            Assert.Contains("=== PortalFlare ===\nVanilla tag: home", output);
            foreach (string section in new[] { "== PortalFlare Routing ==", "== PortalFlare Permissions ==", "== PortalFlare Color ==", "== PortalFlare Map Marker ==" })
            {
                Assert.Contains(section, output);
            }

            // While the window is open, W leaves the player at the origin and the cursor stays
            // free. After Close, W moves the player one unit along its forward axis to (0, 0, 1),
            // and Game.Update locks and hides the cursor again.
            Assert.Contains("player Viking (1) at (0.00, 0.00, 0.00), admin False, carrying what can't travel False, cursor None visible", output);
            Assert.Contains("player Viking (1) at (0.00, 0.00, 1.00), admin False, carrying what can't travel False, cursor Locked hidden", output);
            Assert.Contains("(no window open)", output);
        }

        [Theory]
        [InlineData("look none")]
        [InlineData("look G")]
        [InlineData("look F")]
        public void NothingOpensUnlessASupportedPortalIsInReach(string look)
        {
            // G is a gate of another prefab; F is a portal beyond the editor's reach.
            string output = new GameHost().Run("portal G 0 3 home dragon_gate", "portal F 0 9 home", look, "key B", "screen");

            Assert.Contains("[Center message] Look at a portal to configure PortalFlare", output);
            Assert.Contains("(no window open)", output);
        }

        [Theory]
        [InlineData("OpenEditorKey = NoSuchKey", true)]
        [InlineData("EnableMod = false", false)]
        [InlineData("AllowPortalEditing = false", false)]
        public void SettingsDecideWhetherTheKeyOpensTheEditor(string setting, bool opens)
        {
            GameHost host = new GameHost();
            host.Configure(setting);

            string output = host.Run("portal A 0 3", "look A", "key B", "screen");

            // A key name that cannot be read still opens the window with B, while turning off the
            // mod or portal editing stops it.
            Assert.Equal(opens, output.Contains("=== PortalFlare ==="));
        }
    }
}
