/*
 * Sends debug messages to the plugin logger under category prefixes, and each category writes only
 * when its own config toggle is bound and switched on. It also builds one-line text dumps of a
 * portal's ZDO state (route, color, group and link target) for those messages. ColorData and
 * RouteData combine the two by sending a ZDO dump through the color or routing category.
 */
namespace PortalFlare
{
    internal static class PortalFlareLog
    {
        internal static void General(string message)
        {
            // An entry that is not bound yet counts as off, so calls made before config setup are
            // dropped. A missing logger also drops the message, because of the null-conditional
            // call.
            if (ModConfig.DebugLogging != null && ModConfig.DebugLogging.Value)
                Plugin.Log?.LogInfo("[PortalFlare] " + message);
        }

        internal static void Editor(string message)
        {
            if (ModConfig.DebugEditorLogging != null && ModConfig.DebugEditorLogging.Value)
                Plugin.Log?.LogInfo("[PortalFlare:Editor] " + message);
        }

        internal static void Color(string message)
        {
            if (ModConfig.DebugColorLogging != null && ModConfig.DebugColorLogging.Value)
                Plugin.Log?.LogInfo("[PortalFlare:Color] " + message);
        }

        internal static void Routing(string message)
        {
            if (ModConfig.DebugRoutingLogging != null && ModConfig.DebugRoutingLogging.Value)
                Plugin.Log?.LogInfo("[PortalFlare:Routing] " + message);
        }

        internal static void Scan(string message)
        {
            if (ModConfig.DebugZdoScanLogging != null && ModConfig.DebugZdoScanLogging.Value)
                Plugin.Log?.LogInfo("[PortalFlare:ZDOScan] " + message);
        }

        internal static void Rendering(string message)
        {
            if (ModConfig.DebugRenderingLogging != null && ModConfig.DebugRenderingLogging.Value)
                Plugin.Log?.LogInfo("[PortalFlare:Rendering] " + message);
        }

        internal static string DescribePortal(TeleportWorld portal)
        {
            // A null portal gets a placeholder text instead of an exception.
            if (portal == null) return "<null portal>";
            ZDO zdo = PortalTagUtility.GetZdo(portal);
            // If no ZDO is found, the dump falls back to the portal object's name.
            return DescribeZdo(zdo, portal.name);
        }

        internal static string DescribeZdo(ZDO zdo, string fallbackName = null)
        {
            // If fallbackName is also null, the result is the literal "<null zdo>".
            if (zdo == null) return fallbackName ?? "<null zdo>";

            PortalRouteData route = PortalTagUtility.GetRouteData(zdo);
            PortalColorData color = PortalTagUtility.GetColorData(zdo);
            // A missing tag reads as empty, and surrounding whitespace is trimmed so padded tags
            // look the same as clean ones.
            string vanillaTag = zdo.GetString("tag", string.Empty).Trim();
            string group = PortalTagUtility.GetColorGroup(zdo);
            string prefab = zdo.GetPrefab().ToString();
            string target = zdo.GetZDOID("target").ToString();

            // Text values are wrapped in single quotes so that empty or space-padded names stay
            // visible in the log, and the custom color is shown in HTML form.
            return "uid=" + zdo.m_uid.ToString() +
                   ", prefab=" + prefab +
                   ", vanillaTag='" + vanillaTag + "'" +
                   ", group='" + group + "'" +
                   ", routeEnabled=" + route.Enabled.ToString() +
                   ", routeName='" + route.Name + "'" +
                   ", destination='" + route.Destination + "'" +
                   ", routeMode=" + route.Mode.ToString() +
                   ", colorEnabled=" + color.Enabled.ToString() +
                   ", colorMode=" + color.Mode.ToString() +
                   ", pairSharesColor=" + color.PairSharesColor.ToString() +
                   ", customColor=" + ColorParser.ToHtmlColor(color.CustomColor) +
                   ", target=" + target;
        }

        internal static void ColorData(string prefix, ZDO zdo)
        {
            // The description is built before Color checks its toggle, so it is computed even when
            // the message is then thrown away.
            Color(prefix + " => " + DescribeZdo(zdo));
        }

        internal static void RouteData(string prefix, ZDO zdo)
        {
            Routing(prefix + " => " + DescribeZdo(zdo));
        }
    }
}
