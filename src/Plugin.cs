/*
 * Starts the plug-in: Awake sets the shared log, binds the settings, initialises the group store
 * and map markers, then applies the Harmony patches, so all config is in place before any patch
 * runs. Each frame Update runs the hotkey, modal input, markers and colours in that order, and
 * OnGUI draws the editor.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace PortalFlare
{
    [BepInPlugin(Guid, Name, Version)]
    internal sealed class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "PortalFlare";
        internal const string Name = "PortalFlare";
        internal const string Version = "1.0.0";

        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            ModConfig.Bind(Config);
            PortalGroupStateStore.Init();
            PortalMapMarkerManager.Init();

            Harmony harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            PortalFlareDirectTeleportPatches.PatchSafely(harmony);
            Log.LogInfo(Name + " " + Version + " loaded.");
        }

        private void Update()
        {
            PortalEditorHotkey.Update();
            PortalColorEditor.MaintainModalInput();
            PortalMapMarkerManager.Update();
            PortalColorManager.Update();
        }

        private void OnGUI()
        {
            PortalColorEditor.Draw();
        }

        internal static void DebugLog(string message)
        {
            PortalFlareLog.General(message);
        }
    }
}
