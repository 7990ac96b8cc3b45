/*
 * Holds every setting the plug-in reads as a static ConfigEntry, filled by Bind from the plug-in's
 * BepInEx config file in four sections: General, Routing, Visuals and Debug. Every field stays
 * null until Bind runs, so Bind must come before any reader; Plugin.Awake calls it first, ahead of
 * the stores and patches that use these values. IsAdmin gives the rest of the plug-in one place to
 * ask whether the local player has admin rights.
 */
using BepInEx.Configuration;

namespace PortalFlare
{
    /// <summary>
    /// Every setting that the plug-in reads, bound to the plug-in's BepInEx config file.
    /// </summary>
    internal static class ModConfig
    {
        internal static ConfigEntry<bool> EnableMod;
        internal static ConfigEntry<bool> AllowPortalEditing;
        internal static ConfigEntry<string> OpenEditorKey;
        internal static ConfigEntry<float> OpenEditorDistance;

        internal static ConfigEntry<bool> EnableAdvancedPortalLinking;
        internal static ConfigEntry<bool> EnablePortalPermissions;
        internal static ConfigEntry<float> PortalLinkRefreshSeconds;
        internal static ConfigEntry<int> PortalLinkScanBudget;
        internal static ConfigEntry<string> LinkablePortalPrefabNames;
        internal static ConfigEntry<string> PortalPrefabNamePrefixes;

        internal static ConfigEntry<float> ColorIntensity;
        internal static ConfigEntry<float> MapMarkerIconScale;

        internal static ConfigEntry<bool> DebugLogging;
        internal static ConfigEntry<bool> DebugEditorLogging;
        internal static ConfigEntry<bool> DebugColorLogging;
        internal static ConfigEntry<bool> DebugRoutingLogging;
        internal static ConfigEntry<bool> DebugZdoScanLogging;
        internal static ConfigEntry<bool> DebugRenderingLogging;
        internal static ConfigEntry<bool> DebugPortalVisualDump;

        private const string GamePortalPrefabs = "portal_wood,portal_stone,portal";

        /// <summary>
        /// Each Bind takes the saved value for its section and key if the file has one, falls back
        /// to the default given here, and writes the file again, so after Awake the file lists
        /// every setting with its description.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            EnableMod = config.Bind("General", "EnableMod", true, "Turns the whole plug-in on or off.");
            AllowPortalEditing = config.Bind("General", "AllowPortalEditing", true, "Lets players open the portal editor.");
            OpenEditorKey = config.Bind("General", "OpenEditorKey", "B", "Key (a Unity KeyCode name) that opens the editor for the portal you look at.");
            OpenEditorDistance = config.Bind("General", "OpenEditorDistance", 5f, "How far away, in metres, a portal can be opened in the editor.");

            EnableAdvancedPortalLinking = config.Bind("Routing", "EnableAdvancedPortalLinking", true, "Routes portals by PortalFlare name and destination.");
            EnablePortalPermissions = config.Bind("Routing", "EnablePortalPermissions", true, "Enforces Private and AdminOnly access on routed portals.");
            PortalLinkRefreshSeconds = config.Bind("Routing", "PortalLinkRefreshSeconds", 2f, "Seconds between router passes (at least 0.5).");
            PortalLinkScanBudget = config.Bind("Routing", "PortalLinkScanBudget", 100, "Portals collected per frame during a router pass (at least 50).");
            // Both lists start from the same three game prefab names; one decides what the router
            // treats as a portal, the other which objects can be edited, so they can be changed
            // apart.
            LinkablePortalPrefabNames = config.Bind("Routing", "LinkablePortalPrefabNames", GamePortalPrefabs, "Comma separated prefab names that the router treats as portals.");
            PortalPrefabNamePrefixes = config.Bind("Routing", "PortalPrefabNamePrefixes", GamePortalPrefabs, "Comma separated object name prefixes of portals that can be edited.");

            ColorIntensity = config.Bind("Visuals", "ColorIntensity", 1.5f, "Emission multiplier of coloured portals (at least 1).");
            MapMarkerIconScale = config.Bind("Visuals", "MapMarkerIconScale", 2f, "Scale of PortalFlare map marker icons (0.5 to 4).");

            // All debug switches default to off, so a fresh file adds no extra log lines.
            DebugLogging = config.Bind("Debug", "DebugLogging", false, "Logs general plug-in events.");
            DebugEditorLogging = config.Bind("Debug", "DebugEditorLogging", false, "Logs editor and map marker events.");
            DebugColorLogging = config.Bind("Debug", "DebugColorLogging", false, "Logs colour saves and propagation.");
            DebugRoutingLogging = config.Bind("Debug", "DebugRoutingLogging", false, "Logs routing decisions.");
            DebugZdoScanLogging = config.Bind("Debug", "DebugZdoScanLogging", false, "Logs portal ZDO scans.");
            DebugRenderingLogging = config.Bind("Debug", "DebugRenderingLogging", false, "Logs portal recolouring.");
            DebugPortalVisualDump = config.Bind("Debug", "DebugPortalVisualDump", false, "Dumps portal visual state to the rendering log.");
        }

        internal static bool IsAdmin()
        {
            // False while ZNet.instance is null; otherwise ZNet answers for the local player.
            return ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();
        }
    }
}
