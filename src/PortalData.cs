/*
 * Converts portal colors between hex text and Unity Color values, and reads and writes per-portal
 * route and color settings as named keys on the portal's network ZDO. The TeleportWorld overloads
 * resolve the ZDO through GetZdo and forward to the ZDO overloads, which return defaults or do
 * nothing when there is no ZDO. Readers catch exceptions and return whatever they read before the
 * failure, with defaults for the rest. Writers set their keys in order and then request a send of
 * the ZDO. GetColorGroup and GetPortalSignature build derived strings from both records, and
 * IsSupportedPortal filters portals by configured prefab name prefixes.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace PortalFlare
{
    internal static class ColorParser
    {
        /// <summary>
        /// Unity's HTML parser is tried first, and anything it rejects falls through to the bare
        /// hex path below.
        /// </summary>
        internal static bool TryParseHtmlColor(string text, out Color color)
        {
            color = Color.white;
            if (ColorUtility.TryParseHtmlString(text, out color))
            {
                return true;
            }

            // Fall back to plain RRGGBB and RRGGBBAA hex values, with or without a leading '#'.
            string cleaned = (text ?? string.Empty).Trim().TrimStart('#');
            // After trimming, only 6 or 8 hex digits can still succeed. Null becomes empty here
            // and fails this length check, and so do bare 3- or 4-digit short forms.
            if (cleaned.Length != 6 && cleaned.Length != 8)
            {
                return false;
            }

            uint value;
            // HexNumber allows no sign or "0x" prefix, so any non-hex character fails, and 8
            // digits always fit in a uint.
            if (!uint.TryParse(cleaned, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
            {
                return false;
            }

            // Six digits are read as RRGGBB with alpha fixed at 1. Example: "00BFFF" gives value
            // 0x00BFFF, so red 0, green 191/255 (about 0.75) and blue 1.
            if (cleaned.Length == 6)
            {
                color = new Color(
                    ((value >> 16) & 0xFF) / 255f,
                    ((value >> 8) & 0xFF) / 255f,
                    (value & 0xFF) / 255f,
                    1f);
            }
            else
            {
                // Eight digits are read as RRGGBBAA, so alpha comes from the lowest byte. Example:
                // "FF000080" gives full red with alpha 128/255, about 0.5.
                color = new Color(
                    ((value >> 24) & 0xFF) / 255f,
                    ((value >> 16) & 0xFF) / 255f,
                    ((value >> 8) & 0xFF) / 255f,
                    (value & 0xFF) / 255f);
            }

            return true;
        }

        /// <summary>
        /// Only RGB is written and alpha is dropped, so a color saved through SetColorData reads
        /// back with alpha 1.
        /// </summary>
        internal static string ToHtmlColor(Color color)
        {
            return "#" + ColorUtility.ToHtmlStringRGB(color);
        }
    }

    internal static class PortalTagUtility
    {
        internal static string GetVanillaTag(TeleportWorld portal)
        {
            ZDO zdo = GetZdo(portal);
            // A missing ZDO and a missing "tag" key both yield an empty string, and surrounding
            // whitespace is removed.
            return zdo != null ? zdo.GetString("tag", string.Empty).Trim() : string.Empty;
        }

        internal static string GetTag(TeleportWorld portal)
        {
            return GetVanillaTag(portal);
        }

        internal static PortalRouteData GetRouteData(TeleportWorld portal)
        {
            return GetRouteData(GetZdo(portal));
        }

        internal static PortalRouteData GetRouteData(ZDO zdo)
        {
            // Starting from the defaults means a null ZDO, or a read that throws partway, still
            // returns a complete record. Fields read before the failure keep their stored values.
            PortalRouteData data = PortalRouteData.Default();
            if (zdo == null)
            {
                return data;
            }

            try
            {
                data.Enabled = zdo.GetBool("pf_route_enabled", false);
                data.Name = zdo.GetString("pf_route_name", string.Empty).Trim();
                data.Destination = zdo.GetString("pf_route_destination", string.Empty).Trim();
                data.Mode = (PortalRouteMode)zdo.GetInt("pf_route_mode", (int)PortalRouteMode.Vanilla);
                data.AccessMode = (PortalAccessMode)zdo.GetInt("pf_access_mode", (int)PortalAccessMode.Public);
                data.OwnerId = zdo.GetString("pf_access_owner_id", string.Empty).Trim();
                data.OwnerName = zdo.GetString("pf_access_owner_name", string.Empty).Trim();
            }
            catch (Exception ex)
            {
                Plugin.DebugLog("Could not read PortalFlare route data: " + ex.Message);
            }

            return data;
        }

        internal static void SetRouteData(TeleportWorld portal, PortalRouteData data)
        {
            SetRouteData(GetZdo(portal), data);
        }

        /// <summary>
        /// Null strings are saved as empty and other strings are trimmed, matching the trimming
        /// GetRouteData does on read.
        /// </summary>
        internal static void SetRouteData(ZDO zdo, PortalRouteData data)
        {
            if (zdo == null || data == null)
            {
                return;
            }

            try
            {
                zdo.Set("pf_route_enabled", data.Enabled);
                zdo.Set("pf_route_name", data.Name != null ? data.Name.Trim() : string.Empty);
                zdo.Set("pf_route_destination", data.Destination != null ? data.Destination.Trim() : string.Empty);
                zdo.Set("pf_route_mode", (int)data.Mode);
                zdo.Set("pf_access_mode", (int)data.AccessMode);
                zdo.Set("pf_access_owner_id", data.OwnerId != null ? data.OwnerId.Trim() : string.Empty);
                zdo.Set("pf_access_owner_name", data.OwnerName != null ? data.OwnerName.Trim() : string.Empty);

                // When ZDOMan.instance is null the keys are still set, but no send is requested.
                if (ZDOMan.instance != null)
                {
                    ZDOMan.instance.ForceSendZDO(zdo.m_uid);
                }

                PortalFlareLog.Routing("Saved route data: " + PortalFlareLog.DescribeZdo(zdo));
            }
            catch (Exception ex)
            {
                Plugin.DebugLog("Could not save PortalFlare route data: " + ex.Message);
            }
        }

        internal static PortalColorData GetColorData(TeleportWorld portal)
        {
            return GetColorData(GetZdo(portal));
        }

        internal static PortalColorData GetColorData(ZDO zdo)
        {
            PortalColorData data = PortalColorData.Default();
            if (zdo == null)
            {
                return data;
            }

            try
            {
                // Each pf_ key falls back to the matching cmp_ key when absent, and then to the
                // built-in default. Example: with no pf_color_enabled key and cmp_enabled true,
                // Enabled is true.
                data.Enabled = zdo.GetBool("pf_color_enabled", zdo.GetBool("cmp_enabled", false));
                data.Mode = (PortalColorMode)zdo.GetInt("pf_color_mode", zdo.GetInt("cmp_mode", (int)PortalColorMode.GameDefault));
                data.PairSharesColor = zdo.GetBool("pf_color_group_shared", zdo.GetBool("cmp_pair_shared", true));
                data.ColorGroup = zdo.GetString("pf_color_group", string.Empty).Trim();

                // An unparsable stored string leaves CustomColor at the value from
                // PortalColorData.Default.
                string color = zdo.GetString("pf_color", zdo.GetString("cmp_color", "#00BFFF"));
                Color parsed;
                if (ColorParser.TryParseHtmlColor(color, out parsed))
                {
                    data.CustomColor = parsed;
                }
            }
            catch (Exception ex)
            {
                Plugin.DebugLog("Could not read PortalFlare color data: " + ex.Message);
            }

            return data;
        }

        internal static void SetColorData(TeleportWorld portal, PortalColorData data)
        {
            SetColorData(GetZdo(portal), data);
        }

        internal static void SetColorData(ZDO zdo, PortalColorData data)
        {
            if (zdo == null || data == null)
            {
                return;
            }

            try
            {
                // Only pf_ keys are written. Once a portal is saved, the cmp_ keys that
                // GetColorData reads as fallbacks no longer take effect.
                zdo.Set("pf_color_enabled", data.Enabled);
                zdo.Set("pf_color_mode", (int)data.Mode);
                zdo.Set("pf_color", ColorParser.ToHtmlColor(data.CustomColor));
                zdo.Set("pf_color_group_shared", data.PairSharesColor);
                zdo.Set("pf_color_group", data.ColorGroup != null ? data.ColorGroup.Trim() : string.Empty);

                if (ZDOMan.instance != null)
                {
                    ZDOMan.instance.ForceSendZDO(zdo.m_uid);
                }

                PortalFlareLog.Color("Saved color data: " + PortalFlareLog.DescribeZdo(zdo));
            }
            catch (Exception ex)
            {
                Plugin.DebugLog("Could not save PortalFlare color data: " + ex.Message);
            }
        }

        internal static string GetColorGroup(TeleportWorld portal)
        {
            return GetColorGroup(GetZdo(portal));
        }

        /// <summary>
        /// Returns the first non-blank value of: explicit color group, route name, route
        /// destination, vanilla tag. Example: an empty group with route name " Home " returns
        /// "Home". Each call reads the ZDO through both GetColorData and GetRouteData.
        /// </summary>
        internal static string GetColorGroup(ZDO zdo)
        {
            if (zdo == null)
            {
                return string.Empty;
            }

            PortalColorData colorData = GetColorData(zdo);
            if (!string.IsNullOrWhiteSpace(colorData.ColorGroup))
            {
                return colorData.ColorGroup.Trim();
            }

            PortalRouteData routeData = GetRouteData(zdo);
            if (!string.IsNullOrWhiteSpace(routeData.Name))
            {
                return routeData.Name.Trim();
            }

            if (!string.IsNullOrWhiteSpace(routeData.Destination))
            {
                return routeData.Destination.Trim();
            }

            return zdo.GetString("tag", string.Empty).Trim();
        }

        internal static string GetPortalSignature(TeleportWorld portal)
        {
            PortalColorData color = GetColorData(portal);
            PortalRouteData route = GetRouteData(portal);

            // Joins the vanilla tag and every stored route and color field with '|', writing bools
            // as True/False and enums as ints. A change to any single field changes the string.
            // The exception is the color, which goes through ToHtmlColor, so alpha changes and
            // differences below hex RGB precision do not show.
            return GetVanillaTag(portal) + "|" +
                   route.Enabled + "|" +
                   route.Name + "|" +
                   route.Destination + "|" +
                   (int)route.Mode + "|" +
                   (int)route.AccessMode + "|" +
                   route.OwnerId + "|" +
                   route.OwnerName + "|" +
                   color.Enabled + "|" +
                   (int)color.Mode + "|" +
                   ColorParser.ToHtmlColor(color.CustomColor) + "|" +
                   color.PairSharesColor + "|" +
                   color.ColorGroup;
        }

        internal static ZDO GetZdo(TeleportWorld portal)
        {
            if (portal == null)
            {
                return null;
            }

            try
            {
                // Any exception while getting the ZNetView or its ZDO yields null, so callers only
                // need a null check.
                ZNetView view = portal.GetComponent<ZNetView>();
                return view != null ? view.GetZDO() : null;
            }
            catch
            {
                return null;
            }
        }

        internal static bool IsSupportedPortal(TeleportWorld portal)
        {
            if (portal == null || portal.gameObject == null)
            {
                return false;
            }

            // Prefixes come from a comma-separated config value and each is trimmed. They are
            // matched case-sensitively against the start of the GameObject name. Example: "gate_a,
            // gate_b" matches "gate_a(Clone)", while an empty or all-blank value matches nothing.
            string prefabName = portal.gameObject.name;
            string prefixesText = ModConfig.PortalPrefabNamePrefixes.Value ?? string.Empty;
            string[] prefixes = prefixesText.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < prefixes.Length; i++)
            {
                string prefix = prefixes[i].Trim();
                if (prefix.Length > 0 && prefabName.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
