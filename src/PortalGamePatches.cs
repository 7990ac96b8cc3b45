using HarmonyLib;

namespace PortalFlare
{
    /// <summary>
    /// Runs after vanilla's connect pass, which pairs portals by tag, so that the router can set
    /// the PortalFlare targets on top; the first call starts the router's coroutine.
    /// </summary>
    [HarmonyPatch(typeof(Game), "ConnectPortals")]
    internal static class GameConnectPortalsPatch
    {
        private static void Postfix(Game __instance)
        {
            PortalFlareLog.Routing("Game.ConnectPortals postfix: vanilla connect pass finished.");
            PortalLinkManager.OnVanillaConnectPortals(__instance);
        }
    }

    /// <summary>
    /// Keeps keys typed into the open editor from moving the player.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class PlayerTakeInputPatch
    {
        private static void Postfix(ref bool __result)
        {
            if (PortalColorEditor.ShouldBlockGameInput())
            {
                __result = false;
            }
        }
    }
}
