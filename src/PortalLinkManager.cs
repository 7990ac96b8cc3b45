/*
 * Keeps portals linked by name at runtime. A coroutine on the Game object, a pass that runs after
 * the game connects its own portals, and a forced refresh all collect portal ZDOs. Each enabled
 * non-Vanilla route's destination name is resolved to another portal's ZDO id, which is written
 * into the portal's "target" field; route names and destinations themselves live in separate route
 * data read through PortalTagUtility. One-way links turn their destination into a ReceiveOnly
 * portal, and two-way links give an unconfigured destination a return link. Each target write
 * takes ownership, force-sends the ZDO and refreshes the loaded component. The same matching rules
 * drive colour propagation, and a direct-trigger path checks permissions and teleports the local
 * player itself.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PortalFlare
{
    // Runtime-only portal router.
    //
    // Do not write PortalFlare destination links into the vanilla portal tag.
    // Custom links live in PortalFlare's own ZDO fields and the router resolves
    // matching PortalFlare names back to vanilla portal target ZDO ids each pass.
    internal static class PortalLinkManager
    {
        /// <summary>
        /// ZDO keys the game itself reads: "tag" holds the portal's typed name and "target" holds
        /// the ZDOID of the linked portal. Every outbound link set here ends up in the "target"
        /// field.
        /// </summary>
        private const string VanillaTagKey = "tag";
        private const string VanillaTargetKey = "target";

        /// <summary>
        /// Marks that a router coroutine has been launched; it is read together with _routerGame so
        /// that a destroyed Game does not block a new start.
        /// </summary>
        private static bool _started;
        private static Game _routerGame;

        /// <summary>
        /// Routing is active only when both config entries exist and are on. If either entry is
        /// null, the method returns false rather than throwing.
        /// </summary>
        internal static bool ShouldUsePortalFlareRouting()
        {
            return ModConfig.EnableMod != null && ModConfig.EnableMod.Value
                && ModConfig.EnableAdvancedPortalLinking != null && ModConfig.EnableAdvancedPortalLinking.Value;
        }

        /// <summary>
        /// Runs after the game's own portal connection. It starts the periodic router and then does
        /// one immediate pass over loaded portals, so configured routes overwrite whatever links
        /// the game just made.
        /// </summary>
        internal static void OnVanillaConnectPortals(Game game)
        {
            if (!ShouldUsePortalFlareRouting() || game == null)
            {
                PortalFlareLog.Routing("OnVanillaConnectPortals skipped. routingEnabled=" + ShouldUsePortalFlareRouting() + ", gameNull=" + (game == null));
                return;
            }

            PortalFlareLog.Routing("Vanilla Game.ConnectPortals finished; PortalFlare post-processing configured routes.");
            Start(game);
            TryRouteLoadedEnhancedPortals();
        }

        internal static void Start(Game game)
        {
            // A coroutine halts with its destroyed Game before it can clear _started, so a Game
            // that is gone no longer holds the router back from a new one.
            if (game == null || (_started && _routerGame != null))
            {
                return;
            }

            // The flag and game are recorded before the coroutine starts. A second call in the
            // same frame therefore returns early instead of launching a duplicate router.
            _started = true;
            _routerGame = game;
            game.StartCoroutine(RoutePortalsCoroutine(game));
            PortalFlareLog.Routing("PortalFlare router coroutine started.");
        }

        /// <summary>
        /// Quick pass that looks only at loaded TeleportWorld components of supported kinds, not at
        /// the whole ZDO store. Unlike ForceRouterRefresh, it does not clear stale targets first.
        /// </summary>
        private static void TryRouteLoadedEnhancedPortals()
        {
            if (ZDOMan.instance == null)
            {
                return;
            }

            var portals = new List<ZDO>();
            TeleportWorld[] loaded = UnityEngine.Object.FindObjectsOfType<TeleportWorld>();
            var seen = new HashSet<ZDOID>();

            for (int i = 0; i < loaded.Length; i++)
            {
                TeleportWorld portal = loaded[i];
                if (portal == null || !PortalTagUtility.IsSupportedPortal(portal))
                {
                    continue;
                }

                ZDO zdo = PortalTagUtility.GetZdo(portal);
                // The HashSet drops a second component that shares a ZDO uid, so each portal is
                // routed once per call.
                if (zdo == null || !zdo.IsValid() || !seen.Add(zdo.m_uid))
                {
                    continue;
                }

                portals.Add(zdo);
            }

            if (portals.Count == 0)
            {
                PortalFlareLog.Routing("TryRouteLoadedEnhancedPortals found 0 loaded portal ZDOs.");
                return;
            }

            PortalFlareLog.Routing("TryRouteLoadedEnhancedPortals collected " + portals.Count + " loaded portal ZDOs.");
            ConnectPortals(portals);
        }

        /// <summary>
        /// Does a full synchronous scan of every known portal ZDO, which can take longer than one
        /// coroutine step in a large world.
        /// </summary>
        internal static void ForceRouterRefresh()
        {
            if (!ShouldUsePortalFlareRouting() || ZDOMan.instance == null)
            {
                return;
            }

            var portals = new List<ZDO>();
            CollectPortalZdos(ZDOMan.instance, portals);
            PortalFlareLog.Routing("ForceRouterRefresh collected " + portals.Count + " portal ZDOs before clearing/connecting.");
            // Stale targets are cleared first on purpose. ConnectEnhancedPortal keeps an existing
            // target when it cannot find the destination, so without this step a link that no
            // longer matches its destination name would survive the refresh.
            ClearInvalidTargets(portals);
            ConnectPortals(portals);
            PortalFlareLog.Routing("Forced router refresh finished. portalCount=" + portals.Count + ".");
        }

        /// <summary>
        /// Wrapper that resolves the component's ZDO; a null or invalid ZDO gives false.
        /// </summary>
        internal static bool HasInboundPortalFlareTarget(TeleportWorld portal)
        {
            ZDO target = PortalTagUtility.GetZdo(portal);
            return HasInboundPortalFlareTarget(target);
        }

        /// <summary>
        /// Reports whether any other enabled, non-receive-only route leads here. A match can come
        /// from a stored target equal to this uid, from a destination that matches this portal's
        /// route name or vanilla tag, or from a destination equal to this portal's fallback name.
        /// The ZDO store is scanned once per call.
        /// </summary>
        private static bool HasInboundPortalFlareTarget(ZDO targetZdo)
        {
            if (targetZdo == null || !targetZdo.IsValid() || ZDOMan.instance == null)
            {
                return false;
            }

            PortalRouteData targetRoute = PortalTagUtility.GetRouteData(targetZdo);
            // The fallback name is the route name, then the vanilla tag, then the colour group.
            // For example, a portal with no route name, tag "  Camp " and group "red" yields
            // "Camp".
            string targetName = FirstNonEmpty(targetRoute != null ? targetRoute.Name : string.Empty, GetVanillaTag(targetZdo), PortalTagUtility.GetColorGroup(targetZdo));

            var portals = new List<ZDO>();
            CollectPortalZdos(ZDOMan.instance, portals);

            for (int i = 0; i < portals.Count; i++)
            {
                ZDO source = portals[i];
                if (source == null || !source.IsValid() || source.m_uid == targetZdo.m_uid)
                {
                    continue;
                }

                PortalRouteData route = PortalTagUtility.GetRouteData(source);
                if (!IsEnhanced(route) || route.Mode == PortalRouteMode.ReceiveOnly)
                {
                    continue;
                }

                // A source that already stores this portal's uid counts even if its destination
                // text no longer matches.
                ZDOID currentTarget = source.GetZDOID(VanillaTargetKey);
                if (!currentTarget.IsNone() && currentTarget == targetZdo.m_uid)
                {
                    return true;
                }

                if (!string.IsNullOrWhiteSpace(route.Destination) && MatchesDestination(targetZdo, route.Destination))
                {
                    return true;
                }

                // Unlike MatchesDestination, this check ignores case. A destination "camp"
                // therefore counts as inbound for a target whose fallback name is "Camp".
                if (!string.IsNullOrWhiteSpace(targetName) && string.Equals(route.Destination, targetName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Syncs the loaded component's cached target-found flags with the stored ZDO target, then
        /// reapplies colours. Portals that are not enhanced are left untouched.
        /// </summary>
        internal static void ApplyRuntimeTargetState(TeleportWorld portal)
        {
            if (portal == null)
            {
                return;
            }

            ZDO zdo = PortalTagUtility.GetZdo(portal);
            if (zdo == null || !zdo.IsValid())
            {
                return;
            }

            PortalRouteData route = PortalTagUtility.GetRouteData(zdo);
            if (!IsEnhanced(route))
            {
                return;
            }

            // A receive-only portal must not look like a live outbound source, so its
            // target-found state is forced off; other modes follow the stored target.
            bool hasLiveTarget = route.Mode != PortalRouteMode.ReceiveOnly && !zdo.GetZDOID(VanillaTargetKey).IsNone();
            TrySetPortalRuntimeTargetState(portal, hasLiveTarget);

            // Colours are applied after the flags change, so any visuals that depend on the
            // connected state see the new value.
            PortalColorManager.Apply(portal);
        }

        internal static bool IsReceiveOnlyPortal(TeleportWorld portal)
        {
            ZDO zdo = PortalTagUtility.GetZdo(portal);
            return IsReceiveOnlyZdo(zdo);
        }

        /// <summary>
        /// Reads only the stored route data. It does not check whether PortalFlare routing is
        /// switched on in config.
        /// </summary>
        internal static bool IsReceiveOnlyZdo(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid())
            {
                return false;
            }

            PortalRouteData route = PortalTagUtility.GetRouteData(zdo);
            return route != null && route.Enabled && route.Mode == PortalRouteMode.ReceiveOnly;
        }

        /// <summary>
        /// When a OneWay portal is saved, every other portal that shares its pair key, colour group
        /// or vanilla tag is turned into a ReceiveOnly endpoint with no outbound target. Candidates
        /// that already have their own enabled outbound route are left alone.
        /// </summary>
        internal static void ApplyTagPairRouting(TeleportWorld source)
        {
            if (!ShouldUsePortalFlareRouting() || source == null || ZDOMan.instance == null)
            {
                return;
            }

            ZDO sourceZdo = PortalTagUtility.GetZdo(source);
            if (sourceZdo == null || !sourceZdo.IsValid())
            {
                return;
            }

            PortalRouteData sourceRoute = PortalTagUtility.GetRouteData(sourceZdo);
            if (!IsEnhanced(sourceRoute))
            {
                PortalFlareLog.Routing("ApplyTagPairRouting skipped because source is not enhanced. source=" + PortalFlareLog.DescribeZdo(sourceZdo));
                return;
            }

            // Normalisation may fill in a blank name or destination from the tag or group and
            // persist it. This has to happen before the mode and pair-key checks read the route.
            NormalizeRouteForTagPair(sourceZdo, sourceRoute);

            if (sourceRoute.Mode != PortalRouteMode.OneWay)
            {
                PortalFlareLog.Routing("ApplyTagPairRouting skipped because mode is not OneWay. mode=" + sourceRoute.Mode + ", source=" + PortalFlareLog.DescribeZdo(sourceZdo));
                return;
            }

            // The pair key is the first non-blank of destination, colour group, vanilla tag and
            // route name. For example, with destination blank, group "blue" and tag "Home", the
            // key is "blue".
            string pairKey = FirstNonEmpty(
                sourceRoute.Destination,
                PortalTagUtility.GetColorGroup(sourceZdo),
                GetVanillaTag(sourceZdo),
                sourceRoute.Name);

            pairKey = Normalize(pairKey);
            if (string.IsNullOrEmpty(pairKey))
            {
                PortalFlareLog.Routing("ApplyTagPairRouting skipped because pair key is empty. source=" + PortalFlareLog.DescribeZdo(sourceZdo));
                return;
            }

            var portals = new List<ZDO>();
            CollectPortalZdos(ZDOMan.instance, portals);

            int changed = 0;
            for (int i = 0; i < portals.Count; i++)
            {
                ZDO candidate = portals[i];
                if (candidate == null || !candidate.IsValid() || candidate.m_uid == sourceZdo.m_uid)
                {
                    continue;
                }

                if (!IsSameTagPair(sourceZdo, candidate, pairKey))
                {
                    continue;
                }

                PortalRouteData candidateRoute = PortalTagUtility.GetRouteData(candidate);
                // Any enabled route whose mode is neither Vanilla nor ReceiveOnly is treated as an
                // explicit outbound choice and is not overwritten.
                if (candidateRoute != null && candidateRoute.Enabled && candidateRoute.Mode != PortalRouteMode.Vanilla && candidateRoute.Mode != PortalRouteMode.ReceiveOnly)
                {
                    PortalFlareLog.Routing("ApplyTagPairRouting found matching portal but did not override explicit outbound route. candidate=" + PortalFlareLog.DescribeZdo(candidate));
                    continue;
                }

                PortalRouteData receiveRoute = PortalRouteData.Default();
                receiveRoute.Enabled = true;
                receiveRoute.Mode = PortalRouteMode.ReceiveOnly;
                // The receiver keeps an existing identity where it has one: its route name, then
                // its vanilla tag, then its group. The pair key is used only when all three are
                // blank.
                receiveRoute.Name = FirstNonEmpty(candidateRoute != null ? candidateRoute.Name : string.Empty, GetVanillaTag(candidate), PortalTagUtility.GetColorGroup(candidate), pairKey);
                receiveRoute.Destination = string.Empty;

                PortalFlareLog.Routing("ApplyTagPairRouting setting matching tag-pair portal to ReceiveOnly. pairKey='" + pairKey + "', target=" + PortalFlareLog.DescribeZdo(candidate));
                PortalTagUtility.SetRouteData(candidate, receiveRoute);
                // The receiver's own link is cleared. Otherwise it could still send travellers
                // back to the source.
                SetTarget(candidate, ZDOID.None);
                changed++;
            }

            PortalFlareLog.Routing("ApplyTagPairRouting complete. changed=" + changed + ", pairKey='" + pairKey + "', source=" + PortalFlareLog.DescribeZdo(sourceZdo));
        }

        /// <summary>
        /// First compares the pair key with the candidate's group, vanilla tag, route name and
        /// destination. It then also accepts a candidate whose group or tag equals the source's own
        /// non-blank group or tag. All comparisons are ordinal, on trimmed values.
        /// </summary>
        private static bool IsSameTagPair(ZDO source, ZDO candidate, string pairKey)
        {
            if (candidate == null || !candidate.IsValid())
            {
                return false;
            }

            string sourceGroup = Normalize(PortalTagUtility.GetColorGroup(source));
            string candidateGroup = Normalize(PortalTagUtility.GetColorGroup(candidate));

            string sourceVanillaTag = Normalize(GetVanillaTag(source));
            string candidateVanillaTag = Normalize(GetVanillaTag(candidate));

            PortalRouteData candidateRoute = PortalTagUtility.GetRouteData(candidate);
            string candidateName = Normalize(candidateRoute != null ? candidateRoute.Name : string.Empty);
            string candidateDestination = Normalize(candidateRoute != null ? candidateRoute.Destination : string.Empty);

            // For example, with pair key "Home", a candidate whose route destination is "Home"
            // matches even if its tag and group differ.
            if (!string.IsNullOrEmpty(pairKey))
            {
                if (string.Equals(candidateGroup, pairKey, StringComparison.Ordinal)) return true;
                if (string.Equals(candidateVanillaTag, pairKey, StringComparison.Ordinal)) return true;
                if (string.Equals(candidateName, pairKey, StringComparison.Ordinal)) return true;
                if (string.Equals(candidateDestination, pairKey, StringComparison.Ordinal)) return true;
            }

            // The non-blank guards stop two portals with empty groups or empty tags from matching
            // each other.
            if (!string.IsNullOrEmpty(sourceGroup) && string.Equals(candidateGroup, sourceGroup, StringComparison.Ordinal)) return true;
            if (!string.IsNullOrEmpty(sourceVanillaTag) && string.Equals(candidateVanillaTag, sourceVanillaTag, StringComparison.Ordinal)) return true;

            return false;
        }

        /// <summary>
        /// Despite its name, this writes colour data to every matching portal ZDO the scan finds,
        /// loaded or not. Each write is force-sent so other peers receive it. The group passed in
        /// is used, not the group stored on the source.
        /// </summary>
        internal static void ApplyColorDataToMatchingUnloadedPortals(TeleportWorld source, string group, PortalColorData data)
        {
            if (source == null || data == null || ZDOMan.instance == null)
            {
                return;
            }

            ZDO sourceZdo = PortalTagUtility.GetZdo(source);
            if (sourceZdo == null || !sourceZdo.IsValid())
            {
                return;
            }

            string normalizedGroup = Normalize(group);
            string vanillaTag = Normalize(GetVanillaTag(sourceZdo));
            PortalRouteData sourceRoute = PortalTagUtility.GetRouteData(sourceZdo);

            PortalFlareLog.Color("Unloaded/loaded color propagation start. sourceGroup='" + normalizedGroup + "', sourceVanillaTag='" + vanillaTag + "', source=" + PortalFlareLog.DescribeZdo(sourceZdo));

            var portals = new List<ZDO>();
            CollectPortalZdos(ZDOMan.instance, portals);

            int changed = 0;
            for (int i = 0; i < portals.Count; i++)
            {
                ZDO candidate = portals[i];
                if (candidate == null || !candidate.IsValid() || candidate.m_uid == sourceZdo.m_uid)
                {
                    continue;
                }

                // The decision and its reason are logged per candidate by ShouldPropagateColorTo;
                // skipped candidates go to the scan log only.
                if (!ShouldPropagateColorTo(sourceZdo, normalizedGroup, vanillaTag, sourceRoute, candidate))
                {
                    PortalFlareLog.Scan("Color propagation skipped candidate: " + PortalFlareLog.DescribeZdo(candidate));
                    continue;
                }

                PortalFlareLog.Color("Color propagation matched candidate. target=" + PortalFlareLog.DescribeZdo(candidate));
                PortalTagUtility.SetColorData(candidate, data);
                // Force-sending pushes the change even for ZDOs whose objects are not instantiated
                // on this peer.
                ZDOMan.instance.ForceSendZDO(candidate.m_uid);
                changed++;
            }

            PortalFlareLog.Color("Color propagation complete. changed=" + changed + ", group='" + normalizedGroup + "', vanillaTag='" + vanillaTag + "'.");

            if (changed == 0)
            {
                PortalFlareLog.Color("No matching loaded/unloaded ZDO was available right now. Shared group state will apply when a matching portal with group/tag '" + normalizedGroup + "' loads later.");
            }
        }

        internal static void ResetMatchingUnloadedPortals(TeleportWorld source, string group)
        {
            ApplyColorDataToMatchingUnloadedPortals(source, group, PortalColorData.Default());
        }

        /// <summary>
        /// Match rules, tried in this order: same non-blank colour group; same non-blank vanilla
        /// tag; the source's route destination equals the candidate's route name or tag; the
        /// candidate's destination equals the source's route name. The last two apply only when the
        /// source route is enabled.
        /// </summary>
        private static bool ShouldPropagateColorTo(ZDO source, string sourceGroup, string sourceVanillaTag, PortalRouteData sourceRoute, ZDO candidate)
        {
            if (candidate == null || !candidate.IsValid())
            {
                return false;
            }

            string candidateGroup = Normalize(PortalTagUtility.GetColorGroup(candidate));
            string candidateVanillaTag = Normalize(GetVanillaTag(candidate));
            PortalRouteData candidateRoute = PortalTagUtility.GetRouteData(candidate);

            if (!string.IsNullOrEmpty(sourceGroup) && string.Equals(candidateGroup, sourceGroup, StringComparison.Ordinal))
            {
                PortalFlareLog.Scan("Color propagation reason: color group match sourceGroup='" + sourceGroup + "'. candidate=" + PortalFlareLog.DescribeZdo(candidate));
                return true;
            }

            if (!string.IsNullOrEmpty(sourceVanillaTag) && string.Equals(candidateVanillaTag, sourceVanillaTag, StringComparison.Ordinal))
            {
                PortalFlareLog.Scan("Color propagation reason: vanilla tag match tag='" + sourceVanillaTag + "'. candidate=" + PortalFlareLog.DescribeZdo(candidate));
                return true;
            }

            // Route-based matches link the two ends of a route. For example, a source named "A"
            // with destination "B" matches a candidate named "B" and a candidate whose destination
            // is "A".
            if (sourceRoute != null && sourceRoute.Enabled)
            {
                string srcName = Normalize(sourceRoute.Name);
                string srcDestination = Normalize(sourceRoute.Destination);
                string candName = Normalize(candidateRoute != null ? candidateRoute.Name : string.Empty);
                string candDestination = Normalize(candidateRoute != null ? candidateRoute.Destination : string.Empty);

                if (!string.IsNullOrEmpty(srcDestination))
                {
                    if (string.Equals(candName, srcDestination, StringComparison.Ordinal))
                    {
                        PortalFlareLog.Scan("Color propagation reason: route destination matched candidate route name destination='" + srcDestination + "'. candidate=" + PortalFlareLog.DescribeZdo(candidate));
                        return true;
                    }

                    if (string.Equals(candidateVanillaTag, srcDestination, StringComparison.Ordinal))
                    {
                        PortalFlareLog.Scan("Color propagation reason: route destination matched candidate vanilla tag destination='" + srcDestination + "'. candidate=" + PortalFlareLog.DescribeZdo(candidate));
                        return true;
                    }
                }

                // This is the reverse direction: it colours portals that route into the source,
                // not only the portal the source routes to.
                if (!string.IsNullOrEmpty(srcName) && string.Equals(candDestination, srcName, StringComparison.Ordinal))
                {
                    PortalFlareLog.Scan("Color propagation reason: reverse route relationship srcName='" + srcName + "'. candidate=" + PortalFlareLog.DescribeZdo(candidate));
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs until the Game object is destroyed, which halts it with its host; Start then sees
        /// the Game gone and launches a new coroutine on the next one. The refresh interval is
        /// read once and floored at 0.5 seconds, so config changes take effect only on the next
        /// start.
        /// </summary>
        private static IEnumerator RoutePortalsCoroutine(Game game)
        {
            // For example, a configured interval of 0.2 seconds becomes 0.5 seconds, while 3 stays
            // 3. A single WaitForSeconds is reused for every pass.
            WaitForSeconds wait = new WaitForSeconds(Mathf.Max(0.5f, ModConfig.PortalLinkRefreshSeconds.Value));

            while (game != null)
            {
                if (ShouldUsePortalFlareRouting() && ZDOMan.instance != null)
                {
                    var portals = new List<ZDO>();
                    int index = 0;
                    bool complete;

                    // Incrementally collect portal ZDOs so a large world does not spike one frame.
                    // The coroutine yields after the configured portal scan budget is reached.
                    do
                    {
                        // The index carries the next sector to resume from between calls. The list
                        // keeps growing until a call reports completion.
                        complete = CollectPortalZdosIncremental(ZDOMan.instance, portals, ref index);
                        // One frame is yielded after every chunk, including the final one, so a
                        // pass always spans at least one extra frame.
                        yield return null;
                    } while (!complete);

                    PortalFlareLog.Scan("Router coroutine scan complete. portalCount=" + portals.Count + ".");

                    // Unlike ForceRouterRefresh, periodic passes do not clear invalid targets. A
                    // target is kept when its destination is not found and a target already
                    // exists.
                    ConnectPortals(portals);
                    PortalFlareLog.Routing("Router coroutine pass finished. portalCount=" + portals.Count + ".");
                }

                yield return wait;
            }

            _started = false;
        }

        /// <summary>
        /// Drops stored targets on enhanced portals when the target ZDO no longer exists or no
        /// longer fits the route. Portals that are not enhanced and portals with no target are
        /// skipped.
        /// </summary>
        private static void ClearInvalidTargets(List<ZDO> portals)
        {
            ZDOMan zdoMan = ZDOMan.instance;
            if (zdoMan == null)
            {
                return;
            }

            for (int i = 0; i < portals.Count; i++)
            {
                ZDO source = portals[i];
                if (source == null || !source.IsValid())
                {
                    continue;
                }

                PortalRouteData route = PortalTagUtility.GetRouteData(source);
                if (!IsEnhanced(route))
                {
                    continue;
                }

                ZDOID current = source.GetZDOID(VanillaTargetKey);
                if (current.IsNone())
                {
                    continue;
                }

                // If GetZDO returns null, the linked portal is not known to this peer, so the
                // target is cleared.
                ZDO target = zdoMan.GetZDO(current);
                if (target == null || !IsCurrentTargetValid(portals, source, target))
                {
                    PortalFlareLog.Routing("Clearing invalid target. source=" + PortalFlareLog.DescribeZdo(source) + ", oldTarget=" + current);
                    SetTarget(source, ZDOID.None);
                }
            }
        }

        /// <summary>
        /// Portals that are not enhanced keep whatever link they have. A ReceiveOnly portal may
        /// never hold a target. Any other route needs the target to match its destination by route
        /// name or vanilla tag.
        /// </summary>
        private static bool IsCurrentTargetValid(List<ZDO> portals, ZDO source, ZDO target)
        {
            if (source == null || target == null)
            {
                return false;
            }

            PortalRouteData route = PortalTagUtility.GetRouteData(source);
            if (!IsEnhanced(route))
            {
                return true;
            }

            if (route.Mode == PortalRouteMode.ReceiveOnly)
            {
                return false;
            }

            return MatchesDestination(target, route.Destination);
        }

        /// <summary>
        /// Only enabled routes in a mode other than Vanilla are processed; vanilla portals keep the
        /// game's own links. Because destinations may be rewritten to ReceiveOnly mid-loop, a
        /// portal processed later sees any changes made by earlier sources in the list.
        /// </summary>
        private static void ConnectPortals(List<ZDO> portals)
        {
            for (int i = 0; i < portals.Count; i++)
            {
                ZDO source = portals[i];
                if (source == null || !source.IsValid())
                {
                    continue;
                }

                PortalRouteData route = PortalTagUtility.GetRouteData(source);
                if (IsEnhanced(route))
                {
                    PortalFlareLog.Routing("Processing enhanced portal route. source=" + PortalFlareLog.DescribeZdo(source));
                    ConnectEnhancedPortal(portals, source, route);
                }
                else
                {
                    PortalFlareLog.Scan("Skipping non-enhanced/vanilla portal during route processing: " + PortalFlareLog.DescribeZdo(source));
                }
            }
        }


        /// <summary>
        /// Resolves one route and writes the link. The steps are: normalise the name and
        /// destination, clear the target for ReceiveOnly or destination-less routes, look up the
        /// destination, then adjust the destination's own link according to the mode.
        /// </summary>
        private static void ConnectEnhancedPortal(List<ZDO> portals, ZDO source, PortalRouteData route)
        {
            // Normalisation runs first, so a OneWay or TwoWay portal with only a vanilla tag gets
            // a destination before the blank-destination check below.
            NormalizeRouteForTagPair(source, route);

            if (route.Mode == PortalRouteMode.ReceiveOnly || string.IsNullOrWhiteSpace(route.Destination))
            {
                PortalFlareLog.Routing("Route has no outbound target. Clearing target. mode=" + route.Mode + ", destination='" + route.Destination + "', source=" + PortalFlareLog.DescribeZdo(source));
                SetTarget(source, ZDOID.None);
                return;
            }

            // The first match in list order wins, so two portals with the same name make the
            // result depend on scan order.
            ZDO target = FindDestination(portals, source, route.Destination);
            if (target == null)
            {
                // A missing destination in this pass does not erase a link that already exists.
                // Only a portal with no prior target is explicitly cleared.
                ZDOID existing = source.GetZDOID(VanillaTargetKey);
                if (!existing.IsNone())
                {
                    PortalFlareLog.Routing("No destination visible this pass; preserving existing custom target. destination='" + route.Destination + "', existingTarget=" + existing + ", source=" + PortalFlareLog.DescribeZdo(source));
                    RefreshLoadedPortalFromZdo(source);
                }
                else
                {
                    PortalFlareLog.Routing("No destination found and no previous target exists. Clearing target. destination='" + route.Destination + "', source=" + PortalFlareLog.DescribeZdo(source));
                    SetTarget(source, ZDOID.None);
                }
                return;
            }

            PortalFlareLog.Routing("Destination found. source=" + PortalFlareLog.DescribeZdo(source) + " -> target=" + PortalFlareLog.DescribeZdo(target));
            SetTarget(source, target.m_uid);

            // A TwoWay link writes a return target only onto a destination without its own
            // enhanced route. Enhanced destinations keep routing by their own settings.
            if (route.Mode == PortalRouteMode.TwoWay)
            {
                PortalRouteData targetRoute = PortalTagUtility.GetRouteData(target);
                if (!IsEnhanced(targetRoute))
                {
                    PortalFlareLog.Routing("Two-way route setting unconfigured destination return target. target=" + PortalFlareLog.DescribeZdo(target) + " -> source=" + source.m_uid);
                    // The return link makes the unconfigured destination send travellers back to
                    // this source.
                    SetTarget(target, source.m_uid);
                }
            }
            else if (route.Mode == PortalRouteMode.OneWay)
            {
                PortalRouteData targetRoute = PortalTagUtility.GetRouteData(target);
                ZDOID targetOutbound = target.GetZDOID(VanillaTargetKey);

                // Defensive cleanup for old/natural vanilla links: a one-way destination must never
                // point back at its source.
                if (targetOutbound == source.m_uid)
                {
                    PortalFlareLog.Routing("One-way route clearing destination back-link because it pointed to source. destination=" + PortalFlareLog.DescribeZdo(target) + ", sourceUid=" + source.m_uid);
                    SetTarget(target, ZDOID.None);
                }

                // A destination with no route, or a Vanilla one, is converted to ReceiveOnly. An
                // existing ReceiveOnly destination only has its target cleared again. Any other
                // explicit route is left as it is.
                if (!IsEnhanced(targetRoute) || targetRoute.Mode == PortalRouteMode.Vanilla)
                {
                    PortalRouteData receiveRoute = PortalRouteData.Default();
                    receiveRoute.Enabled = true;
                    receiveRoute.Mode = PortalRouteMode.ReceiveOnly;
                    // The receiver name prefers the destination's vanilla tag, then this route's
                    // destination, then its colour group. For example, with tag blank, destination
                    // "Mine" and group "red", the name becomes "Mine".
                    receiveRoute.Name = FirstNonEmpty(GetVanillaTag(target), route.Destination, PortalTagUtility.GetColorGroup(target));
                    receiveRoute.Destination = string.Empty;

                    PortalFlareLog.Routing("One-way tag pair setting destination portal to ReceiveOnly. target=" + PortalFlareLog.DescribeZdo(target) + ", receiveName='" + receiveRoute.Name + "'");
                    PortalTagUtility.SetRouteData(target, receiveRoute);
                    SetTarget(target, ZDOID.None);
                }
                else if (targetRoute.Mode == PortalRouteMode.ReceiveOnly)
                {
                    SetTarget(target, ZDOID.None);
                }
                else
                {
                    PortalFlareLog.Routing("One-way target has explicit non-receive route; not overriding. target=" + PortalFlareLog.DescribeZdo(target));
                }
            }
        }

        /// <summary>
        /// Fills in a blank route name from the vanilla tag or colour group. For OneWay and TwoWay
        /// routes, it fills a blank destination from the tag, the group or the name. The passed
        /// route object is changed in place, and it is written back only when something changed.
        /// Disabled routes are left alone.
        /// </summary>
        private static void NormalizeRouteForTagPair(ZDO source, PortalRouteData route)
        {
            if (source == null || route == null || !route.Enabled)
            {
                return;
            }

            bool changed = false;

            if (string.IsNullOrWhiteSpace(route.Name))
            {
                string name = FirstNonEmpty(GetVanillaTag(source), PortalTagUtility.GetColorGroup(source));
                if (!string.IsNullOrWhiteSpace(name))
                {
                    route.Name = name;
                    changed = true;
                }
            }

            // For example, a OneWay portal with tag "Mine" and no name or destination ends up with
            // Name "Mine" and Destination "Mine". FindDestination then looks for another portal
            // with that name, skipping this one.
            if ((route.Mode == PortalRouteMode.OneWay || route.Mode == PortalRouteMode.TwoWay) && string.IsNullOrWhiteSpace(route.Destination))
            {
                string destination = FirstNonEmpty(GetVanillaTag(source), PortalTagUtility.GetColorGroup(source), route.Name);
                if (!string.IsNullOrWhiteSpace(destination))
                {
                    route.Destination = destination;
                    changed = true;
                    PortalFlareLog.Routing("Inferred missing route destination from tag/group. destination='" + destination + "', source=" + PortalFlareLog.DescribeZdo(source));
                }
            }

            // Writing only on change avoids re-saving route data on every router pass.
            if (changed)
            {
                PortalTagUtility.SetRouteData(source, route);
            }
        }

        /// <summary>
        /// Looks for a portal to link to. Route names of enhanced portals are tried across the
        /// whole list first; an exact vanilla tag match is tried only if none matches. Both
        /// comparisons are case-sensitive.
        /// </summary>
        private static ZDO FindDestination(List<ZDO> portals, ZDO source, string destination)
        {
            if (string.IsNullOrWhiteSpace(destination))
            {
                return null;
            }

            // Only the destination is trimmed here; candidate route names are compared as stored,
            // while vanilla tags are trimmed by GetVanillaTag.
            destination = destination.Trim();

            for (int i = 0; i < portals.Count; i++)
            {
                ZDO candidate = portals[i];
                // The source is excluded by reference, so a portal never resolves to itself
                // through the same list entry.
                if (candidate == null || !candidate.IsValid() || candidate == source)
                {
                    continue;
                }

                PortalRouteData candidateRoute = PortalTagUtility.GetRouteData(candidate);
                if (!IsEnhanced(candidateRoute))
                {
                    continue;
                }

                // Match the PortalFlare destination as a whole route name only.
                if (string.Equals(candidateRoute.Name, destination, StringComparison.Ordinal))
                {
                    PortalFlareLog.Routing("FindDestination matched PortalFlare route name. destination='" + destination + "', candidate=" + PortalFlareLog.DescribeZdo(candidate));
                    return candidate;
                }
            }

            // Fall back to an exact vanilla tag match when no PortalFlare route name matched.
            for (int i = 0; i < portals.Count; i++)
            {
                ZDO candidate = portals[i];
                if (candidate == null || !candidate.IsValid() || candidate == source)
                {
                    continue;
                }

                // Any portal qualifies in this pass, including unenhanced and ReceiveOnly ones.
                // Its tag only has to equal the destination exactly.
                if (string.Equals(GetVanillaTag(candidate), destination, StringComparison.Ordinal))
                {
                    PortalFlareLog.Routing("FindDestination matched vanilla tag. destination='" + destination + "', candidate=" + PortalFlareLog.DescribeZdo(candidate));
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Applies the FindDestination rules to a single ZDO: the route name of an enhanced portal,
        /// or else the vanilla tag, compared to the trimmed destination with ordinal case-sensitive
        /// equality.
        /// </summary>
        private static bool MatchesDestination(ZDO target, string destination)
        {
            if (target == null || string.IsNullOrWhiteSpace(destination))
            {
                return false;
            }

            PortalRouteData route = PortalTagUtility.GetRouteData(target);
            if (IsEnhanced(route) && string.Equals(route.Name, destination.Trim(), StringComparison.Ordinal))
            {
                return true;
            }

            return string.Equals(GetVanillaTag(target), destination.Trim(), StringComparison.Ordinal);
        }

        internal static bool IsPortalFlareEnhancedRoute(PortalRouteData route)
        {
            return IsEnhanced(route);
        }

        /// <summary>
        /// A null component is passed to GetZdo, and only the ZDO result is checked.
        /// </summary>
        internal static bool IsPortalFlareEnhancedPortal(TeleportWorld portal)
        {
            ZDO zdo = PortalTagUtility.GetZdo(portal);
            if (zdo == null || !zdo.IsValid())
            {
                return false;
            }

            return IsEnhanced(PortalTagUtility.GetRouteData(zdo));
        }

        /// <summary>
        /// The core test used throughout: route data must exist and be enabled, and its mode must
        /// not be Vanilla. ReceiveOnly counts as enhanced.
        /// </summary>
        private static bool IsEnhanced(PortalRouteData route)
        {
            return route != null && route.Enabled && route.Mode != PortalRouteMode.Vanilla;
        }

        /// <summary>
        /// Returns the first value that is not blank, trimmed. For example, ("", "  Home ", "x")
        /// gives "Home", and all-blank input gives an empty string.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return string.Empty;
            }

            for (int i = 0; i < values.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(values[i]))
                {
                    return values[i].Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// The tag is trimmed, so " Home" and "Home" compare equal in every ordinal check that uses
        /// this helper.
        /// </summary>
        private static string GetVanillaTag(ZDO zdo)
        {
            return zdo != null ? zdo.GetString(VanillaTagKey, string.Empty).Trim() : string.Empty;
        }

        /// <summary>
        /// Blank or null input becomes an empty string; anything else is trimmed, never
        /// lower-cased.
        /// </summary>
        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        /// <summary>
        /// The single write path for links. It claims ownership when a non-zero local id is found,
        /// stores the target, force-sends the ZDO, then refreshes the matching loaded component so
        /// its visuals follow.
        /// </summary>
        private static void SetTarget(ZDO zdo, ZDOID target)
        {
            if (zdo == null || ZDOMan.instance == null)
            {
                return;
            }

            // Take ownership of the portal ZDO before writing so the target change is sent
            // from this peer instead of only appearing to work locally.
            long localId = GetLocalOwnerId(ZDOMan.instance);
            if (localId != 0L)
            {
                zdo.SetOwner(localId);
            }

            ZDOID old = zdo.GetZDOID(VanillaTargetKey);
            zdo.Set(VanillaTargetKey, target);
            // Force-sending pushes the change right away instead of waiting for the regular sync.
            ZDOMan.instance.ForceSendZDO(zdo.m_uid);
            PortalFlareLog.Routing("SetTarget old=" + old + ", new=" + target + ", portal=" + PortalFlareLog.DescribeZdo(zdo));

            // This can trigger PortalColorManager.Apply through ApplyRuntimeTargetState, so every
            // target write also reapplies colours on a loaded portal.
            RefreshLoadedPortalFromZdo(zdo);
        }



        /// <summary>
        /// Counts a portal as having an outbound link if it stores a target, or if it only has a
        /// non-blank destination that has not resolved yet. ReceiveOnly and non-enhanced portals
        /// always give false.
        /// </summary>
        internal static bool HasOutboundPortalFlareTarget(TeleportWorld portal)
        {
            ZDO zdo = PortalTagUtility.GetZdo(portal);
            if (zdo == null || !zdo.IsValid())
            {
                return false;
            }

            PortalRouteData route = PortalTagUtility.GetRouteData(zdo);
            if (!IsEnhanced(route) || route.Mode == PortalRouteMode.ReceiveOnly)
            {
                return false;
            }

            if (!zdo.GetZDOID(VanillaTargetKey).IsNone())
            {
                return true;
            }

            // For example, a OneWay portal with destination "Mine" and no target yet still reports
            // true.
            return !string.IsNullOrWhiteSpace(route.Destination);
        }

        /// <summary>
        /// Finds the loaded component, if any, whose ZDO uid matches, then calls a refresh method
        /// on it and reapplies its target state. It stops at the first match; exceptions are
        /// logged, not rethrown.
        /// </summary>
        private static void RefreshLoadedPortalFromZdo(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid())
            {
                return;
            }

            try
            {
                TeleportWorld[] loaded = UnityEngine.Object.FindObjectsOfType<TeleportWorld>();
                for (int i = 0; i < loaded.Length; i++)
                {
                    TeleportWorld portal = loaded[i];
                    if (portal == null)
                    {
                        continue;
                    }

                    ZDO portalZdo = PortalTagUtility.GetZdo(portal);
                    if (portalZdo == null || portalZdo.m_uid != zdo.m_uid)
                    {
                        continue;
                    }

                    // The refresh method runs before the forced flag state, so the flags set
                    // afterwards are the final word on the component.
                    InvokeOptionalPortalRefresh(portal);
                    ApplyRuntimeTargetState(portal);
                    return;
                }
            }
            catch (Exception ex)
            {
                PortalFlareLog.Routing("RefreshLoadedPortalFromZdo failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }


        /// <summary>
        /// Sets matching bool fields on the component and its base types to the given state, using
        /// reflection. Fields already holding that value are skipped, and a failure on one field
        /// does not stop the others.
        /// </summary>
        private static void TrySetPortalRuntimeTargetState(TeleportWorld portal, bool active)
        {
            if (portal == null)
            {
                return;
            }

            try
            {
                Type type = portal.GetType();
                int changed = 0;

                // The walk stops at object, so fields declared on base classes are also checked.
                for (; type != null && type != typeof(object); type = type.BaseType)
                {
                    FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        FieldInfo field = fields[i];
                        if (field == null || field.FieldType != typeof(bool))
                        {
                            continue;
                        }

                        string name = field.Name ?? string.Empty;
                        string lower = name.ToLowerInvariant();

                        // Only touch fields that look like a target-found/target-valid flag.
                        if (lower == "m_target_found" || lower == "m_targetfound" || lower == "m_havetarget" ||
                            lower == "m_has_target" || lower == "m_hastarget" || lower == "m_targetvalid" ||
                            lower == "m_validtarget" || (lower.Contains("target") && (lower.Contains("found") || lower.Contains("valid"))))
                        {
                            try
                            {
                                object current = field.GetValue(portal);
                                // Only fields whose value differs are written and counted, so the
                                // summary log appears only when something changed.
                                if (current is bool && (bool)current == active)
                                {
                                    continue;
                                }

                                field.SetValue(portal, active);
                                changed++;

                                if (ModConfig.DebugPortalVisualDump != null && ModConfig.DebugPortalVisualDump.Value)
                                {
                                    PortalFlareLog.Routing("VISUAL-DUMP boolField set name='" + name + "', active=" + active + ", portal=" + PortalFlareLog.DescribePortal(portal));
                                }
                            }
                            catch { }
                        }
                    }
                }

                if (changed > 0)
                {
                    PortalFlareLog.Routing("Applied loaded portal runtime target state active=" + active + ", changedFields=" + changed + ", portal=" + PortalFlareLog.DescribePortal(portal));
                }
            }
            catch (Exception ex)
            {
                PortalFlareLog.Routing("TrySetPortalRuntimeTargetState failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Calls the first parameterless method found from this fixed list of names. A method that
        /// throws is logged and the next name is tried; the first success ends the search.
        /// </summary>
        private static void InvokeOptionalPortalRefresh(TeleportWorld portal)
        {
            if (portal == null)
            {
                return;
            }

            string[] methodNames = new string[]
            {
                "UpdatePortal",
                "UpdateConnection",
                "UpdateConnections",
                "UpdateStatus",
                "UpdateVisual",
                "UpdateVisuals",
                "UpdateTarget"
            };

            Type type = portal.GetType();
            for (int i = 0; i < methodNames.Length; i++)
            {
                MethodInfo method = type.GetMethod(methodNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null || method.GetParameters().Length != 0)
                {
                    continue;
                }

                try
                {
                    method.Invoke(portal, null);
                    PortalFlareLog.Routing("Invoked loaded portal refresh method '" + methodNames[i] + "' for " + PortalFlareLog.DescribePortal(portal));
                    // Returning here means at most one refresh method runs per call.
                    return;
                }
                catch (Exception ex)
                {
                    PortalFlareLog.Routing("Loaded portal refresh method '" + methodNames[i] + "' failed: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Finds a non-zero local peer id by trying the listed methods and then the listed fields
        /// by reflection, and returns 0 when none gives one. SetTarget skips taking ownership when
        /// the result is 0.
        /// </summary>
        private static long GetLocalOwnerId(ZDOMan zdoMan)
        {
            if (zdoMan == null)
            {
                return 0L;
            }

            Type type = zdoMan.GetType();

            string[] methodNames = new string[] { "GetMyID", "GetSessionID" };
            for (int i = 0; i < methodNames.Length; i++)
            {
                MethodInfo method = type.GetMethod(methodNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null || method.GetParameters().Length != 0)
                {
                    continue;
                }

                object value = method.Invoke(zdoMan, null);
                long id;
                if (TryConvertToLong(value, out id))
                {
                    return id;
                }
            }

            // The field names are tried in order, and the first one that converts to a non-zero
            // long is used.
            string[] fieldNames = new string[] { "m_myid", "m_myID", "m_sessionID", "m_sessionId" };
            for (int i = 0; i < fieldNames.Length; i++)
            {
                FieldInfo field = type.GetField(fieldNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null)
                {
                    continue;
                }

                object value = field.GetValue(zdoMan);
                long id;
                if (TryConvertToLong(value, out id))
                {
                    return id;
                }
            }

            return 0L;
        }

        /// <summary>
        /// Converts a reflected value to long. Null, values that cannot be converted, and 0 all
        /// count as failure, so 0 never passes as a valid id.
        /// </summary>
        private static bool TryConvertToLong(object value, out long id)
        {
            id = 0L;
            if (value == null)
            {
                return false;
            }

            try
            {
                id = Convert.ToInt64(value);
                // A converted 0 still returns false, with id left at 0.
                return id != 0L;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Entry point for a collider touching the portal. The Player component is looked up on the
        /// collider, then on its parents.
        /// </summary>
        internal static bool TryHandlePortalTrigger(TeleportWorld portal, Collider other)
        {
            if (portal == null || other == null)
            {
                return false;
            }

            // Colliders often sit on child objects, hence the parent lookup when the collider
            // itself has no Player.
            Player player = other.GetComponent<Player>();
            if (player == null)
            {
                player = other.GetComponentInParent<Player>();
            }

            return TryHandlePortalUse(portal, player);
        }

        /// <summary>
        /// Handles portal travel directly. It returns false when routing does not apply (disabled,
        /// wrong player, no ZDO, route not enhanced). It returns true whenever it has acted, either
        /// by showing a message that blocks travel or by teleporting.
        /// </summary>
        internal static bool TryHandlePortalUse(TeleportWorld portal, Player player)
        {
            if (portal == null || player == null)
            {
                return false;
            }

            if (!ShouldUsePortalFlareRouting())
            {
                return false;
            }

            // Only the local player is handled. When no local player exists, this check lets any
            // player through.
            if (Player.m_localPlayer != null && player != Player.m_localPlayer)
            {
                return false;
            }

            ZDO zdo = PortalTagUtility.GetZdo(portal);
            if (zdo == null || !zdo.IsValid())
            {
                return false;
            }

            PortalRouteData route = PortalTagUtility.GetRouteData(zdo);
            if (!IsEnhanced(route))
            {
                return false;
            }

            // ReceiveOnly portals report the attempt as handled, so travel through them is blocked
            // with a message.
            if (route.Mode == PortalRouteMode.ReceiveOnly)
            {
                PortalFlareLog.Routing("Blocked travel attempt through ReceiveOnly portal: " + PortalFlareLog.DescribeZdo(zdo));
                ShowCenterMessage("This portal only receives travelers.");
                return true;
            }

            string deniedReason;
            if (!CanUsePortal(zdo, route, player, out deniedReason))
            {
                PortalFlareLog.Routing("Blocked PortalFlare portal by permission. reason='" + deniedReason + "', portal=" + PortalFlareLog.DescribeZdo(zdo));
                ShowCenterMessage(deniedReason);
                return true;
            }

            // The order of checks is: the source's permission, destination resolution, the
            // destination's permission, then whether the player's inventory allows travel.
            ZDO targetZdo = ResolveCurrentDestination(zdo, route);
            if (targetZdo == null || !targetZdo.IsValid())
            {
                PortalFlareLog.Routing("PortalFlare direct trigger could not resolve destination. source=" + PortalFlareLog.DescribeZdo(zdo));
                ShowCenterMessage("No PortalFlare destination found.");
                return true;
            }

            PortalRouteData targetRoute = PortalTagUtility.GetRouteData(targetZdo);
            if (!CanArriveAtPortal(targetZdo, targetRoute, player, out deniedReason))
            {
                PortalFlareLog.Routing("Blocked PortalFlare destination by permission. reason='" + deniedReason + "', target=" + PortalFlareLog.DescribeZdo(targetZdo));
                ShowCenterMessage(deniedReason);
                return true;
            }

            // A missing IsTeleportable method counts as allowed; see IsPlayerTeleportable.
            if (!IsPlayerTeleportable(player))
            {
                PortalFlareLog.Routing("Blocked PortalFlare travel: player carries what cannot travel. portal=" + PortalFlareLog.DescribeZdo(zdo));
                ShowCenterMessage("You are carrying something that cannot travel through portals.");
                return true;
            }

            Quaternion rotation = targetZdo.GetRotation();
            // The arrival point is one unit in front of the target along its facing and one unit
            // up. For example, a target at (10,0,5) with no rotation gives (10,1,6).
            Vector3 position = targetZdo.m_position + rotation * Vector3.forward + Vector3.up;

            PortalFlareLog.Routing("PortalFlare direct teleport. source=" + PortalFlareLog.DescribeZdo(zdo) + " -> target=" + PortalFlareLog.DescribeZdo(targetZdo));
            player.TeleportTo(position, rotation, true);
            return true;
        }

        /// <summary>
        /// Picks the ZDO to teleport to. It prefers the stored target when it still matches the
        /// destination. Otherwise it searches by name and saves the result. As a last step it falls
        /// back to the stored target even though it no longer matches. It returns null when nothing
        /// can be found.
        /// </summary>
        private static ZDO ResolveCurrentDestination(ZDO source, PortalRouteData route)
        {
            if (source == null || route == null)
            {
                return null;
            }

            ZDOMan zdoMan = ZDOMan.instance;
            if (zdoMan == null)
            {
                return null;
            }

            // Prefer the already-routed target only if it can be loaded and still matches the intended destination.
            ZDOID currentTargetId = source.GetZDOID(VanillaTargetKey);
            if (!currentTargetId.IsNone())
            {
                ZDO current = zdoMan.GetZDO(currentTargetId);
                if (current != null && current.IsValid() && MatchesDestination(current, route.Destination))
                {
                    return current;
                }
            }

            // Otherwise resolve by destination name against currently known portal ZDOs.
            var portals = new List<ZDO>();
            // This is a full synchronous scan of the ZDO store, run during the trigger call.
            CollectPortalZdos(zdoMan, portals);
            ZDO resolved = FindDestination(portals, source, route.Destination);
            if (resolved != null && resolved.IsValid())
            {
                // A resolved destination is persisted, so the next use can skip the scan.
                SetTarget(source, resolved.m_uid);
                return resolved;
            }

            // Reaching this point means the stored target exists but failed the destination match
            // above, so travel still goes to the last known link.
            if (!currentTargetId.IsNone())
            {
                ZDO current = zdoMan.GetZDO(currentTargetId);
                if (current != null && current.IsValid())
                {
                    return current;
                }
            }

            return null;
        }

        /// <summary>
        /// Permission gate for the source side. Portals that are not enhanced, permissions switched
        /// off, Public access, and any access mode other than AdminOnly or Private are all allowed.
        /// AdminOnly needs ModConfig.IsAdmin. Private needs the owner, an admin, or an owner id
        /// that is blank.
        /// </summary>
        internal static bool CanUsePortal(ZDO zdo, PortalRouteData route, Player player, out string reason)
        {
            reason = string.Empty;

            if (route == null || !route.Enabled || route.Mode == PortalRouteMode.Vanilla)
            {
                return true;
            }

            if (ModConfig.EnablePortalPermissions == null || !ModConfig.EnablePortalPermissions.Value)
            {
                return true;
            }

            if (route.AccessMode == PortalAccessMode.Public)
            {
                return true;
            }

            if (route.AccessMode == PortalAccessMode.AdminOnly)
            {
                if (ModConfig.IsAdmin())
                {
                    return true;
                }

                reason = "This PortalFlare portal is admin only.";
                return false;
            }

            if (route.AccessMode == PortalAccessMode.Private)
            {
                // A private portal with no recorded owner is open to everyone.
                string owner = route.OwnerId ?? string.Empty;
                if (string.IsNullOrWhiteSpace(owner))
                {
                    return true;
                }

                // The comparison uses the local player's id from GetCurrentPlayerId, compared
                // ordinally with the trimmed owner id. An empty id never matches a non-blank
                // owner.
                string playerId = GetCurrentPlayerId();
                if (string.Equals(owner.Trim(), playerId, StringComparison.Ordinal))
                {
                    return true;
                }

                if (ModConfig.IsAdmin())
                {
                    return true;
                }

                string ownerName = string.IsNullOrWhiteSpace(route.OwnerName) ? "another player" : route.OwnerName.Trim();
                reason = "This PortalFlare portal is private. Owner: " + ownerName;
                return false;
            }

            // Access modes not handled above fall through to allowed.
            return true;
        }

        /// <summary>
        /// Applies the same access rules to the destination's route, so a Private or AdminOnly
        /// destination also blocks arrival.
        /// </summary>
        private static bool CanArriveAtPortal(ZDO zdo, PortalRouteData route, Player player, out string reason)
        {
            reason = string.Empty;

            if (route == null || !route.Enabled || route.Mode == PortalRouteMode.Vanilla)
            {
                return true;
            }

            return CanUsePortal(zdo, route, player, out reason);
        }

        /// <summary>
        /// Returns the local player's id as a string. It tries a GetPlayerID method found by
        /// reflection, then the uid of the player's network view ZDO, and returns an empty string
        /// when there is no local player or both fail.
        /// </summary>
        internal static string GetCurrentPlayerId()
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return string.Empty;
                }

                MethodInfo method = player.GetType().GetMethod("GetPlayerID", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null && method.GetParameters().Length == 0)
                {
                    object value = method.Invoke(player, null);
                    if (value != null)
                    {
                        return Convert.ToString(value);
                    }
                }

                // This fallback gives a ZDOID string, which will not equal an owner id that was
                // stored from GetPlayerID.
                ZNetView view = player.GetComponent<ZNetView>();
                if (view != null)
                {
                    ZDO zdo = view.GetZDO();
                    if (zdo != null && zdo.IsValid())
                    {
                        return zdo.m_uid.ToString();
                    }
                }
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first non-blank string from the listed methods. With no local player it
        /// returns an empty string; if no method gives a name or one throws, it returns "Player".
        /// </summary>
        internal static string GetCurrentPlayerName()
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return string.Empty;
                }

                string[] methodNames = new string[] { "GetPlayerName", "GetHoverName", "GetHoverText" };
                for (int i = 0; i < methodNames.Length; i++)
                {
                    MethodInfo method = player.GetType().GetMethod(methodNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (method == null || method.GetParameters().Length != 0)
                    {
                        continue;
                    }

                    object value = method.Invoke(player, null);
                    string name = value as string;
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        return name;
                    }
                }
            }
            catch { }

            // Reached when no method gave a usable name or an exception was swallowed.
            return "Player";
        }

        /// <summary>
        /// Asks the player's IsTeleportable method through reflection whether travel is allowed. If
        /// the method is missing, takes parameters or throws, travel is allowed.
        /// </summary>
        private static bool IsPlayerTeleportable(Player player)
        {
            if (player == null)
            {
                return false;
            }

            try
            {
                MethodInfo method = player.GetType().GetMethod("IsTeleportable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null && method.GetParameters().Length == 0)
                {
                    object value = method.Invoke(player, null);
                    // A method that returns something other than a bool counts as not
                    // teleportable.
                    return value is bool && (bool)value;
                }
            }
            catch { }

            return true;
        }

        /// <summary>
        /// Failures to show the message are swallowed, so a blocked trip never throws from here.
        /// </summary>
        private static void ShowCenterMessage(string message)
        {
            try
            {
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message);
                }
            }
            catch { }
        }



        /// <summary>
        /// Runs the incremental collector until it reports completion, all in one call.
        /// </summary>
        private static void CollectPortalZdos(ZDOMan zdoMan, List<ZDO> result)
        {
            int index = 0;
            while (!CollectPortalZdosIncremental(zdoMan, result, ref index))
            {
                // No-op. Used only by synchronous manual callers.
            }
        }

        /// <summary>
        /// Collects portal ZDOs into result and returns true once every source has been scanned.
        /// Sectors resume from index, and the call returns false early once enough portals were
        /// added in this call. Outside-sector objects, reflected containers and loaded components
        /// are scanned only on the final call.
        /// </summary>
        private static bool CollectPortalZdosIncremental(ZDOMan zdoMan, List<ZDO> result, ref int index)
        {
            if (zdoMan == null)
            {
                return true;
            }

            HashSet<int> prefabHashes = GetLinkablePortalPrefabHashes();
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            // The budget counts portals added, not ZDOs visited. For example, a config value of 10
            // becomes 50, so a call stops after the first sector that brings its additions to 50
            // or more.
            int perPass = Mathf.Max(50, ModConfig.PortalLinkScanBudget.Value);
            int added = 0;

            // Sector objects can be huge. Resume by sector index instead of allocating one giant list of every
            // ZDO in the world every link pass.
            while (zdoMan.m_objectsBySector != null && index < zdoMan.m_objectsBySector.Length)
            {
                List<ZDO> list = zdoMan.m_objectsBySector[index];
                if (list != null)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (TryAddPortalZdo(list[i], prefabHashes, seen, result))
                        {
                            added++;
                        }
                    }
                }

                index++;
                // The index is advanced before the budget check, so the next call starts at the
                // following sector and the finished sector is not scanned twice.
                if (added >= perPass)
                {
                    return false;
                }
            }

            // Outside-sector objects are drained in the same pass.
            if (zdoMan.m_objectsByOutsideSector != null)
            {
                foreach (List<ZDO> list in zdoMan.m_objectsByOutsideSector.Values)
                {
                    if (list == null)
                    {
                        continue;
                    }

                    for (int i = 0; i < list.Count; i++)
                    {
                        TryAddPortalZdo(list[i], prefabHashes, seen, result);
                    }
                }
            }

            // Reflection catches other ZDO containers that are not part of the two maps above.
            CollectPortalZdosByReflection(zdoMan, prefabHashes, seen, result);

            // Last-resort: loaded TeleportWorld components are converted back to ZDOs.
            TeleportWorld[] loadedPortals = UnityEngine.Object.FindObjectsOfType<TeleportWorld>();
            for (int i = 0; i < loadedPortals.Length; i++)
            {
                ZDO zdo = PortalTagUtility.GetZdo(loadedPortals[i]);
                TryAddPortalZdo(zdo, prefabHashes, seen, result);
            }

            // True tells the caller that the list is complete for this pass.
            return true;
        }

        /// <summary>
        /// Adds a valid ZDO that matches a configured prefab hash or carries portal-like data,
        /// unless its uid is already in the seen set. It returns true only when something was
        /// added, which is what the sector budget counts.
        /// </summary>
        private static bool TryAddPortalZdo(ZDO zdo, HashSet<int> prefabHashes, HashSet<ZDOID> seen, List<ZDO> result)
        {
            if (zdo == null || !zdo.IsValid())
            {
                return false;
            }

            // Any PortalFlare color/route/target state makes this a linkable portal even if
            // the selected prefab list is narrow or the scanned ZDO uses a variant hash.
            bool prefabMatch = prefabHashes != null && prefabHashes.Count > 0 && prefabHashes.Contains(zdo.GetPrefab());
            bool dataMatch = LooksLikePortalZdo(zdo);
            if (!prefabMatch && !dataMatch)
            {
                return false;
            }

            // Deduplication works only within one seen set; a null set disables it.
            if (seen != null && !seen.Add(zdo.m_uid))
            {
                return false;
            }

            result.Add(zdo);
            return true;
        }

        /// <summary>
        /// Treats a ZDO as a portal if any of these is present: a non-blank tag, a target, an
        /// enabled colour or route flag, or a non-blank colour group, route name or route
        /// destination. Any read failure gives false.
        /// </summary>
        private static bool LooksLikePortalZdo(ZDO zdo)
        {
            if (zdo == null)
            {
                return false;
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(zdo.GetString(VanillaTagKey, string.Empty)))
                {
                    return true;
                }

                if (!zdo.GetZDOID(VanillaTargetKey).IsNone())
                {
                    return true;
                }

                if (zdo.GetBool("pf_color_enabled", false))
                {
                    return true;
                }

                if (zdo.GetBool("pf_route_enabled", false))
                {
                    return true;
                }

                if (!string.IsNullOrWhiteSpace(zdo.GetString("pf_color_group", string.Empty)))
                {
                    return true;
                }

                if (!string.IsNullOrWhiteSpace(zdo.GetString("pf_route_name", string.Empty)))
                {
                    return true;
                }

                if (!string.IsNullOrWhiteSpace(zdo.GetString("pf_route_destination", string.Empty)))
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Reads every instance field of the ZDOMan and searches each value for ZDOs. A field that
        /// cannot be read is skipped.
        /// </summary>
        private static void CollectPortalZdosByReflection(ZDOMan zdoMan, HashSet<int> prefabHashes, HashSet<ZDOID> seen, List<ZDO> result)
        {
            if (zdoMan == null)
            {
                return;
            }

            FieldInfo[] fields = zdoMan.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < fields.Length; i++)
            {
                object value;
                try
                {
                    value = fields[i].GetValue(zdoMan);
                }
                catch
                {
                    continue;
                }

                CollectPortalZdosFromObject(value, prefabHashes, seen, result, 0);
            }
        }

        /// <summary>
        /// Searches a value recursively for ZDOs. A ZDO is offered to TryAddPortalZdo; dictionaries
        /// are searched through their values only; other enumerables are searched item by item.
        /// </summary>
        private static void CollectPortalZdosFromObject(object value, HashSet<int> prefabHashes, HashSet<ZDOID> seen, List<ZDO> result, int depth)
        {
            // The depth limit lets a field be searched at most four levels deep (depths 0 to 3),
            // so deeply nested structures are cut off.
            if (value == null || depth > 3)
            {
                return;
            }

            ZDO zdo = value as ZDO;
            if (zdo != null)
            {
                TryAddPortalZdo(zdo, prefabHashes, seen, result);
                return;
            }

            System.Collections.IDictionary dict = value as System.Collections.IDictionary;
            if (dict != null)
            {
                // Keys are not searched, so ZDOs used only as dictionary keys are not found.
                foreach (object item in dict.Values)
                {
                    CollectPortalZdosFromObject(item, prefabHashes, seen, result, depth + 1);
                }
                return;
            }

            System.Collections.IEnumerable enumerable = value as System.Collections.IEnumerable;
            // Strings are excluded because they would otherwise be walked character by character.
            if (enumerable == null || value is string)
            {
                return;
            }

            foreach (object item in enumerable)
            {
                CollectPortalZdosFromObject(item, prefabHashes, seen, result, depth + 1);
            }
        }

        /// <summary>
        /// Builds the prefab hash set from the comma-separated config list. A null config entry or
        /// blank list gives an empty set, and then only LooksLikePortalZdo can admit a ZDO.
        /// </summary>
        private static HashSet<int> GetLinkablePortalPrefabHashes()
        {
            HashSet<int> hashes = new HashSet<int>();
            string csv = ModConfig.LinkablePortalPrefabNames != null ? ModConfig.LinkablePortalPrefabNames.Value : string.Empty;
            if (!string.IsNullOrWhiteSpace(csv))
            {
                // RemoveEmptyEntries drops only zero-length pieces. A piece like " " survives the
                // split and is skipped after trimming; for example, "a, ,b" yields hashes for "a"
                // and "b" only.
                string[] names = csv.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < names.Length; i++)
                {
                    string name = names[i].Trim();
                    if (name.Length > 0)
                    {
                        hashes.Add(StableHashCode(name));
                    }
                }
            }

            return hashes;
        }

        /// <summary>
        /// Uses the game's stable string hash, so the result matches the prefab hash stored in each
        /// ZDO.
        /// </summary>
        private static int StableHashCode(string text)
        {
            return text.GetStableHashCode();
        }
    }
}
