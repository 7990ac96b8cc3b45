using System.Collections.Generic;
using UnityEngine;

namespace PortalFlare
{
    /// <summary>
    /// Sets a portal's look from its stored colour data, saves colour changes for a portal and its
    /// group, and applies loaded portals again when their stored values change.
    /// </summary>
    internal static class PortalColorManager
    {
        private static readonly Dictionary<int, string> AppliedSignatures = new Dictionary<int, string>();
        private static float _nextRefresh;

        internal static void Apply(TeleportWorld portal)
        {
            if (portal == null)
            {
                return;
            }

            PortalColorData data = PortalTagUtility.GetColorData(portal);
            string group = PortalTagUtility.GetColorGroup(portal);

            // A portal with no colour of its own that shares colour with its group takes the
            // group's stored colour, which also reaches portals built or loaded after the save.
            PortalColorData shared;
            if (!data.Enabled && data.PairSharesColor && PortalGroupStateStore.TryGetColor(group, out shared))
            {
                data = shared;
            }

            PortalColorSet colors = GetColorSet(portal, data, group);
            if (colors == null)
            {
                PortalRenderer.Restore(portal);
            }
            else
            {
                PortalRenderer.Apply(portal, colors);
            }

            PortalRenderer.SetActivationVisual(portal, PortalLinkManager.HasOutboundPortalFlareTarget(portal) || PortalLinkManager.HasInboundPortalFlareTarget(portal));
            AppliedSignatures[portal.GetInstanceID()] = PortalTagUtility.GetPortalSignature(portal);
            PortalFlareLog.Color("Applied color. mode=" + data.Mode + ", enabled=" + data.Enabled + ", portal=" + PortalFlareLog.DescribePortal(portal));
        }

        internal static void SaveAndApply(TeleportWorld portal, PortalColorData data)
        {
            if (portal == null || data == null)
            {
                return;
            }

            PortalTagUtility.SetColorData(portal, data);
            if (data.PairSharesColor)
            {
                string group = PortalTagUtility.GetColorGroup(portal);
                PortalGroupStateStore.SaveColor(group, data);
                PortalLinkManager.ApplyColorDataToMatchingUnloadedPortals(portal, group, data);
            }

            Apply(portal);
            RefreshChangedPortals();
        }

        internal static void ResetToGameDefault(TeleportWorld portal)
        {
            if (portal == null)
            {
                return;
            }

            // The group is read before the reset, which clears the portal's own colour group.
            PortalColorData previous = PortalTagUtility.GetColorData(portal);
            string group = PortalTagUtility.GetColorGroup(portal);
            PortalTagUtility.SetColorData(portal, PortalColorData.Default());

            if (previous.PairSharesColor)
            {
                PortalGroupStateStore.RemoveColor(group);
                PortalLinkManager.ResetMatchingUnloadedPortals(portal, group);
            }

            Apply(portal);
            RefreshChangedPortals();
        }

        /// <summary>
        /// Throttled to twice a second of unscaled time.
        /// </summary>
        internal static void Update()
        {
            if (Time.unscaledTime < _nextRefresh)
            {
                return;
            }

            _nextRefresh = Time.unscaledTime + 0.5f;
            RefreshChangedPortals();
        }

        /// <summary>
        /// Applies every loaded portal whose stored values differ from those it was last applied
        /// with, and every portal that was never applied, such as one that has just loaded.
        /// </summary>
        internal static void RefreshChangedPortals()
        {
            TeleportWorld[] portals = Object.FindObjectsOfType<TeleportWorld>();
            for (int i = 0; i < portals.Length; i++)
            {
                TeleportWorld portal = portals[i];
                if (!PortalTagUtility.IsSupportedPortal(portal))
                {
                    continue;
                }

                string applied;
                if (AppliedSignatures.TryGetValue(portal.GetInstanceID(), out applied) && applied == PortalTagUtility.GetPortalSignature(portal))
                {
                    continue;
                }

                Apply(portal);
            }
        }

        private static PortalColorSet GetColorSet(TeleportWorld portal, PortalColorData data, string group)
        {
            if (!data.Enabled)
            {
                return null;
            }

            switch (data.Mode)
            {
                case PortalColorMode.CustomColor:
                    return PortalColorSet.FromColor(data.CustomColor);
                case PortalColorMode.RandomPerPortal:
                    return PortalColorSet.FromSeed(StableHash.HashPortalUid(portal.GetComponent<ZNetView>(), portal));
                case PortalColorMode.RandomByTag:
                    return PortalColorSet.FromSeed(StableHash.HashString(group));
                default:
                    return null;
            }
        }
    }
}
