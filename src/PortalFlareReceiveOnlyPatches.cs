/*
 * Changes TeleportWorld behavior through Harmony in four groups. Travel entry methods on a
 * receive-only portal are skipped and show an on-screen message. Parameterless bool checks that
 * return false are switched to true when the portal has an outbound PortalFlare target, and each
 * UpdatePortal run is followed by reapplying that target state. A fourth prefix resolves the
 * traveling Player from the call arguments and lets PortalLinkManager.TryHandlePortalUse take over
 * the use, skipping the original when it does. The first three classes are found by Harmony's
 * attribute scan, while the fourth is installed through PatchSafely so a failure there only logs a
 * warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PortalFlare
{
    [HarmonyPatch]
    internal static class ReceiveOnlyPortalBlockPatches
    {
        /// <summary>
        /// Collects every declared, non-abstract overload of each listed name, and names the type
        /// does not declare contribute nothing. The key made of name plus metadata token keeps a
        /// method from being yielded twice.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            string[] methodNames = new string[]
            {
                "Teleport",
                "RPC_Teleport",
                "RPC_RequestTeleport",
                "OnTriggerEnter",
                "OnTriggerStay"
            };

            Type type = typeof(TeleportWorld);
            HashSet<string> emitted = new HashSet<string>();

            for (int i = 0; i < methodNames.Length; i++)
            {
                MethodInfo[] methods = AccessTools.GetDeclaredMethods(type).ToArray();
                for (int j = 0; j < methods.Length; j++)
                {
                    MethodInfo method = methods[j];
                    if (method == null || method.IsAbstract)
                    {
                        continue;
                    }

                    if (!string.Equals(method.Name, methodNames[i], StringComparison.Ordinal))
                    {
                        continue;
                    }

                    string key = method.Name + ":" + method.MetadataToken;
                    if (!emitted.Add(key))
                    {
                        continue;
                    }

                    yield return method;
                }
            }
        }

        /// <summary>
        /// Harmony binds only the instance, so this one prefix fits every overload regardless of
        /// its parameters. Returning false skips the original method, so a receive-only portal does
        /// not carry the traveler, while every other portal runs unchanged.
        /// </summary>
        private static bool Prefix(TeleportWorld __instance)
        {
            if (__instance == null || !PortalLinkManager.IsReceiveOnlyPortal(__instance))
            {
                return true;
            }

            PortalFlareLog.Routing("Blocked travel attempt through ReceiveOnly portal: " + PortalFlareLog.DescribePortal(__instance));
            TryShowBlockedMessage();
            return false;
        }

        /// <summary>
        /// Errors from the HUD are swallowed, so a missing or failing message display never turns
        /// the block into an exception.
        /// </summary>
        private static void TryShowBlockedMessage()
        {
            try
            {
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "This portal only receives travelers.");
                }
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch]
    internal static class PortalActivationPatches
    {
        /// <summary>
        /// Selects declared, non-abstract methods with one of these names that return bool and take
        /// no parameters. Each method is yielded at most once, and the inner loop stops at its
        /// first name match.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            string[] names = new string[] { "HaveTarget", "HasTarget", "IsConnected", "IsActive", "CanTeleport", "CanUse" };
            MethodInfo[] methods = AccessTools.GetDeclaredMethods(typeof(TeleportWorld)).ToArray();
            HashSet<string> emitted = new HashSet<string>();

            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (method == null || method.IsAbstract)
                {
                    continue;
                }

                if (method.ReturnType != typeof(bool))
                {
                    continue;
                }

                // Only parameterless methods are patched.
                if (method.GetParameters().Length != 0)
                {
                    continue;
                }

                for (int n = 0; n < names.Length; n++)
                {
                    if (!string.Equals(method.Name, names[n], StringComparison.Ordinal))
                    {
                        continue;
                    }

                    string key = method.Name + ":" + method.MetadataToken;
                    if (!emitted.Add(key))
                    {
                        break;
                    }

                    yield return method;
                    break;
                }
            }
        }

        /// <summary>
        /// This postfix can only widen the answer. A true result is never changed, a receive-only
        /// portal keeps vanilla's false, and only a portal with an outbound target is switched to
        /// true. ApplyRuntimeTargetState is called before the result is overridden. Example:
        /// vanilla HaveTarget returns false, the portal has an outbound target, so the state is
        /// applied and the call returns true.
        /// </summary>
        private static void Postfix(TeleportWorld __instance, ref bool __result)
        {
            if (__result)
            {
                return;
            }

            if (__instance == null)
            {
                return;
            }

            if (PortalLinkManager.IsReceiveOnlyPortal(__instance))
            {
                return;
            }

            if (PortalLinkManager.HasOutboundPortalFlareTarget(__instance))
            {
                PortalLinkManager.ApplyRuntimeTargetState(__instance);
                __result = true;
            }
        }
    }

    [HarmonyPatch]
    internal static class PortalUpdateRuntimeStatePatch
    {
        /// <summary>
        /// Picks every declared, non-abstract overload named UpdatePortal.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo[] methods = AccessTools.GetDeclaredMethods(typeof(TeleportWorld)).ToArray();
            HashSet<string> emitted = new HashSet<string>();

            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (method == null || method.IsAbstract)
                {
                    continue;
                }

                if (!string.Equals(method.Name, "UpdatePortal", StringComparison.Ordinal))
                {
                    continue;
                }

                string key = method.Name + ":" + method.MetadataToken;
                if (emitted.Add(key))
                {
                    yield return method;
                }
            }
        }

        /// <summary>
        /// Runs after each UpdatePortal call, so the target state is reapplied after vanilla's
        /// update rather than before it. Portals without an outbound target are left as vanilla set
        /// them.
        /// </summary>
        private static void Postfix(TeleportWorld __instance)
        {
            if (__instance == null)
            {
                return;
            }

            if (!PortalLinkManager.HasOutboundPortalFlareTarget(__instance))
            {
                return;
            }

            PortalLinkManager.ApplyRuntimeTargetState(__instance);
        }
    }

    internal static class PortalFlareDirectTeleportPatches
    {
        /// <summary>
        /// The same set of names that the receive-only block targets, but here they are patched
        /// manually instead of by attribute.
        /// </summary>
        private static readonly string[] CandidateNames = new string[]
        {
            "OnTriggerEnter",
            "OnTriggerStay",
            "Teleport",
            "RPC_Teleport",
            "RPC_RequestTeleport"
        };

        /// <summary>
        /// Patches each declared, non-abstract TeleportWorld method whose name is listed with
        /// Prefix at priority 800, the value of Priority.First. This places it ahead of prefixes at
        /// default priority, such as ReceiveOnlyPortalBlockPatches.Prefix. An exception stops
        /// further patching, methods already patched stay patched, and the failure is logged as a
        /// warning.
        /// </summary>
        internal static void PatchSafely(Harmony harmony)
        {
            if (harmony == null)
            {
                return;
            }

            try
            {
                int count = 0;
                MethodInfo prefix = AccessTools.DeclaredMethod(typeof(PortalFlareDirectTeleportPatches), nameof(Prefix));
                MethodInfo[] methods = AccessTools.GetDeclaredMethods(typeof(TeleportWorld)).ToArray();
                HashSet<string> emitted = new HashSet<string>();

                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method == null || method.IsAbstract)
                    {
                        continue;
                    }

                    // Enumerable.Contains uses default string equality, so the name match is
                    // ordinal and case-sensitive.
                    if (!Enumerable.Contains(CandidateNames, method.Name))
                    {
                        continue;
                    }

                    string key = method.Name + ":" + method.MetadataToken;
                    if (!emitted.Add(key))
                    {
                        continue;
                    }

                    harmony.Patch(method, prefix: new HarmonyMethod(prefix) { priority = 800 });
                    count++;
                }

                PortalFlareLog.Routing("Direct PortalFlare teleport optional patches installed. count=" + count);
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("PortalFlare direct teleport optional patch failed. GUI/routing will still load. " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(TeleportWorld __instance, object[] __args)
        {
            if (__instance == null)
            {
                return true;
            }

            try
            {
                Player player = TryGetPlayerFromArgs(__args);
                if (player == null && (__args == null || __args.Length == 0))
                {
                    // Only a method that takes no arguments is assumed to be used by the local
                    // player; an item, creature or remote request leaves the use to vanilla.
                    player = Player.m_localPlayer;
                }

                if (player == null)
                {
                    return true;
                }

                if (PortalLinkManager.TryHandlePortalUse(__instance, player))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                PortalFlareLog.Routing("Direct teleport prefix failed; falling back to vanilla. " + ex.GetType().Name + ": " + ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Scans the arguments in order and returns the first one that yields a Player: the
        /// argument itself, else a Player on its GameObject, else one on a parent. Example: a
        /// collider on a child object of the player's GameObject resolves through
        /// GetComponentInParent. Arguments that are not components are skipped.
        /// </summary>
        private static Player TryGetPlayerFromArgs(object[] args)
        {
            if (args == null)
            {
                return null;
            }

            for (int i = 0; i < args.Length; i++)
            {
                object arg = args[i];
                if (arg == null)
                {
                    continue;
                }

                Player directPlayer = arg as Player;
                if (directPlayer != null)
                {
                    return directPlayer;
                }

                Collider collider = arg as Collider;
                if (collider != null)
                {
                    Player p = collider.GetComponent<Player>();
                    if (p == null)
                    {
                        p = collider.GetComponentInParent<Player>();
                    }
                    if (p != null)
                    {
                        return p;
                    }
                }

                Component comp = arg as Component;
                if (comp != null)
                {
                    Player p = comp.GetComponent<Player>();
                    if (p == null)
                    {
                        p = comp.GetComponentInParent<Player>();
                    }
                    if (p != null)
                    {
                        return p;
                    }
                }
            }

            return null;
        }
    }
}
