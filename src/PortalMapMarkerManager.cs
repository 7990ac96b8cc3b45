/*
 * Places, replaces and removes portal markers on the game's minimap, choosing an embedded icon
 * that reflects each portal's routing mode and reaching the minimap's pins through reflection.
 * AddOrUpdateMarker builds a prefixed label, clears nearby prefixed markers, adds a pin through
 * whichever AddPin overload it can fill, writes a custom sprite and scale into the pin's members,
 * records the chosen icon id in a text file in the config folder, then calls any save or refresh
 * methods the minimap has. Update reapplies the saved icons and the configured scale to prefixed
 * pins at most once per half second. Sprites and the icon store are each loaded lazily once and
 * shared through the static dictionaries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;

namespace PortalFlare
{
    internal static class PortalMapMarkerManager
    {
        /// <summary>
        /// Every marker label starts with this prefix; matching, removal and scale refresh all use
        /// it to tell these markers from others, and it is stripped again only for the on-screen
        /// message.
        /// </summary>
        private const string MarkerPrefix = "[PortalFlare] ";
        /// <summary>
        /// Sprite cache keyed by resource-name suffix such as "PortalIcon.png", filled once by
        /// LoadIconsSafely; the comparer ignores case, so lookups do too.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Icon id per marker, keyed by MarkerStoreKey (rounded x, rounded z and label) and
        /// mirrored to the store file; keys that differ only in letter case count as the same
        /// marker.
        /// </summary>
        private static readonly Dictionary<string, string> _savedMarkerIcons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set before loading starts, so a resource that fails to load is not retried and GetSprite
        /// keeps returning null for it.
        /// </summary>
        private static bool _iconsLoaded;
        /// <summary>
        /// Set before the file is read, so a failed or partial read is not repeated during the
        /// session.
        /// </summary>
        private static bool _markerIconStoreLoaded;
        /// <summary>
        /// Unscaled time before which Update skips the refresh; it starts at zero, so the first
        /// call refreshes.
        /// </summary>
        private static float _nextScaleRefresh;

        /// <summary>
        /// Configured icon scale clamped to 0.5–4, falling back to 2 when the entry is missing or
        /// reading it throws; a configured 6 becomes 4 and 0.2 becomes 0.5.
        /// </summary>
        private static float IconScale
        {
            get
            {
                try { return Mathf.Clamp(ModConfig.MapMarkerIconScale != null ? ModConfig.MapMarkerIconScale.Value : 2f, 0.5f, 4f); }
                catch { return 2f; }
            }
        }

        internal static void Init()
        {
            LoadIconsSafely();
        }

        /// <summary>
        /// Uses unscaled time, so the throttled refresh keeps its half-second pace while game time
        /// is paused or slowed.
        /// </summary>
        internal static void Update()
        {
            if (Time.unscaledTime < _nextScaleRefresh)
                return;

            _nextScaleRefresh = Time.unscaledTime + 0.5f;
            RefreshVisibleMarkerIconScales();
        }

        /// <summary>
        /// Passing null as the icon id means Auto, which resolves to an id based on the portal's
        /// current mode.
        /// </summary>
        internal static void AddOrUpdateMarker(TeleportWorld portal, PortalRouteData route)
        {
            AddOrUpdateMarker(portal, route, null);
        }

        /// <summary>
        /// Needs a live minimap; otherwise the user is told and nothing changes. The icon choice is
        /// saved even when no custom sprite could be written, so the periodic refresh gets another
        /// chance to apply it.
        /// </summary>
        internal static void AddOrUpdateMarker(TeleportWorld portal, PortalRouteData route, string iconId)
        {
            if (portal == null)
                return;

            if (Minimap.instance == null)
            {
                ShowMessage("Map is not ready yet.");
                return;
            }

            // Fills the sprite cache before GetSpriteForPortal reads it; after the first load this
            // returns at once.
            LoadIconsSafely();

            string label = BuildMarkerName(portal, route);
            Vector3 pos = portal.transform.position;
            object pinType = GetPinTypeForPortal(portal, route);
            string resolvedIconId = ResolveIconId(portal, route, iconId);
            Sprite icon = GetSpriteForPortal(portal, route, resolvedIconId);

            // The removal must come before the add: it matches any prefixed marker within 30
            // units, so running it afterwards would delete the new pin as well, and skipping it
            // would leave duplicates on repeated calls.
            RemoveExistingMarkerNear(pos, label, true);
            object addedPin = TryAddPin(pos, pinType, label);

            // TryAddPin returns null only when no overload could be called or the call threw; a
            // bare object still counts as added.
            if (addedPin == null)
            {
                ShowMessage("Could not add PortalFlare map marker.");
                return;
            }

            // Returns false for the bare object TryAddPin hands back when it found no real pin,
            // which sends control into the lookup below.
            bool customIconApplied = ApplyIconToPin(addedPin, icon);

            if (!customIconApplied)
            {
                // Some Valheim/BepInEx versions return a detached/internal object.
                // Re-find the saved marker by position/name and patch the actual map pin.
                customIconApplied = ApplyIconToExistingMarkerNear(pos, label, icon);
            }

            // Stored under the portal's own position and label; the refresh later looks the choice
            // up by the pin's recorded position and name.
            SaveMarkerIconChoice(pos, label, resolvedIconId);

            TrySaveAndRefreshMap();
            RefreshVisibleMarkerIconScales();
            PortalFlareLog.Editor("Added/updated map marker. label='" + label + "', pinType=" + (pinType != null ? pinType.ToString() : null) + ", customIconApplied=" + customIconApplied + ", iconId='" + resolvedIconId + "', icon=" + (icon != null ? icon.name : "null") + ", portal=" + PortalFlareLog.DescribePortal(portal));
            // The prefix is removed so the message shows only the portal's name, e.g. "Portal
            // marker added: Home".
            ShowMessage("Portal marker added: " + label.Replace(MarkerPrefix, string.Empty));
        }

        /// <summary>
        /// Deletes every prefixed marker within 30 units of the portal, but forgets only the icon
        /// choice stored under this exact label and rounded position; the message reports whether
        /// anything matched.
        /// </summary>
        internal static void RemoveMarker(TeleportWorld portal, PortalRouteData route)
        {
            if (portal == null || Minimap.instance == null)
                return;

            string label = BuildMarkerName(portal, route);
            bool removed = RemoveExistingMarkerNear(portal.transform.position, label, true);
            RemoveMarkerIconChoice(portal.transform.position, label);
            TrySaveAndRefreshMap();
            RefreshVisibleMarkerIconScales();
            PortalFlareLog.Editor("Remove map marker result. removed=" + removed + ", label='" + label + "', portal=" + PortalFlareLog.DescribePortal(portal));
            ShowMessage(removed ? "Portal marker removed." : "No matching portal marker found.");
        }

        /// <summary>
        /// Uses the trimmed route name, else the portal's vanilla tag, else "Portal", then adds the
        /// prefix; a route named "  Home " gives "[PortalFlare] Home".
        /// </summary>
        private static string BuildMarkerName(TeleportWorld portal, PortalRouteData route)
        {
            string name = route != null && !string.IsNullOrWhiteSpace(route.Name)
                ? route.Name.Trim()
                : PortalTagUtility.GetVanillaTag(portal);

            if (string.IsNullOrWhiteSpace(name))
                name = "Portal";

            return MarkerPrefix + name;
        }

        /// <summary>
        /// Asks for the "Icon0" pin type first and "Portal" second; ParsePinType falls back to the
        /// enum's first value if neither exists.
        /// </summary>
        private static object GetPinTypeForPortal(TeleportWorld portal, PortalRouteData route)
        {
            return ParsePinType("Icon0", "Portal");
        }

        /// <summary>
        /// Chooses the id that Auto stands for. A missing or disabled route, or Vanilla mode, gives
        /// "Vanilla"; an enabled route that two or more other loaded portals send to gives "Multi";
        /// otherwise the mode's own id. An enabled OneWay portal named "Hub" with two enabled
        /// TwoWay senders whose destination is "hub" gets "Multi", while with one such sender it
        /// gets "OneWay".
        /// </summary>
        internal static string GetDefaultIconId(TeleportWorld portal, PortalRouteData route)
        {
            PortalRouteMode mode = route != null ? route.Mode : PortalRouteMode.Vanilla;
            bool enabled = route != null && route.Enabled && mode != PortalRouteMode.Vanilla;

            if (enabled && ReceivesFromMultipleSources(portal, route))
                return "Multi";

            if (!enabled)
                return "Vanilla";

            if (mode == PortalRouteMode.Vanilla) return "Vanilla";
            if (mode == PortalRouteMode.TwoWay) return "TwoWay";
            if (mode == PortalRouteMode.OneWay) return "OneWay";
            if (mode == PortalRouteMode.ReceiveOnly) return "ReceiveOnly";

            return "Vanilla";
        }

        /// <summary>
        /// Display text for an icon id; the id is normalized first, so case and surrounding spaces
        /// don't matter and unknown ids get the Auto text.
        /// </summary>
        internal static string GetIconLabel(string iconId)
        {
            string normalized = NormalizeIconId(iconId);

            if (normalized == "Auto")
                return "Auto / current portal mode";

            if (normalized == "Vanilla")
                return "Vanilla portal";

            if (normalized == "TwoWay")
                return "Two-way portal";

            if (normalized == "OneWay")
                return "One-way portal";

            if (normalized == "ReceiveOnly")
                return "Receive-only portal";

            if (normalized == "Multi")
                return "Multi-destination hub";

            return "Auto / current portal mode";
        }

        /// <summary>
        /// Turns Auto, which includes null, blank or unknown ids, into the mode-based default and
        /// leaves an explicit id as it is. The result is never "Auto", so the stored choice stays
        /// fixed if the portal's mode changes later.
        /// </summary>
        private static string ResolveIconId(TeleportWorld portal, PortalRouteData route, string iconId)
        {
            string normalized = NormalizeIconId(iconId);
            if (normalized == "Auto")
                normalized = GetDefaultIconId(portal, route);

            return normalized;
        }

        /// <summary>
        /// Resolving an already resolved id changes nothing; Vanilla, and any id without its own
        /// image, falls through to the plain portal icon.
        /// </summary>
        private static Sprite GetSpriteForPortal(TeleportWorld portal, PortalRouteData route, string iconId)
        {
            string normalized = ResolveIconId(portal, route, iconId);

            if (normalized == "Multi")
                return GetSprite("MultiDestinationPortalIcon.png");

            if (normalized == "TwoWay")
                return GetSprite("TwoWayPoratlIcon.png");

            if (normalized == "OneWay")
                return GetSprite("OneWayPortalIcon.png");

            if (normalized == "ReceiveOnly")
                return GetSprite("ReceiveOnlyPortalIcon.png");

            return GetSprite("PortalIcon.png");
        }

        /// <summary>
        /// Maps an id to one of six canonical spellings, comparing trimmed text without regard to
        /// case; null, blank and unrecognized text all become "Auto". " twoway " gives "TwoWay" and
        /// "Hub" gives "Auto".
        /// </summary>
        private static string NormalizeIconId(string iconId)
        {
            if (string.IsNullOrWhiteSpace(iconId))
                return "Auto";

            string value = iconId.Trim();
            if (string.Equals(value, "Auto", StringComparison.OrdinalIgnoreCase)) return "Auto";
            if (string.Equals(value, "Vanilla", StringComparison.OrdinalIgnoreCase)) return "Vanilla";
            if (string.Equals(value, "TwoWay", StringComparison.OrdinalIgnoreCase)) return "TwoWay";
            if (string.Equals(value, "OneWay", StringComparison.OrdinalIgnoreCase)) return "OneWay";
            if (string.Equals(value, "ReceiveOnly", StringComparison.OrdinalIgnoreCase)) return "ReceiveOnly";
            if (string.Equals(value, "Multi", StringComparison.OrdinalIgnoreCase)) return "Multi";
            return "Auto";
        }

        /// <summary>
        /// Returns the first name that is a defined member of the minimap's pin type enum;
        /// Enum.IsDefined compares names case-sensitively.
        /// </summary>
        private static object ParsePinType(params string[] names)
        {
            Type pinType = typeof(Minimap.PinType);

            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    if (Enum.IsDefined(pinType, names[i]))
                        return Enum.Parse(pinType, names[i]);
                }
                catch { }
            }

            // With no match the enum's first declared value is used, or a boxed 0 if the enum had
            // no members.
            Array values = Enum.GetValues(pinType);
            return values.Length > 0 ? values.GetValue(0) : (object)0;
        }

        /// <summary>
        /// Counts other loaded portals with an enabled, non-Vanilla route whose trimmed destination
        /// equals this portal's name ignoring case, and stops as soon as two are found.
        /// FindObjectsOfType only sees portals present in the scene, so senders that are not loaded
        /// are not counted.
        /// </summary>
        private static bool ReceivesFromMultipleSources(TeleportWorld portal, PortalRouteData route)
        {
            if (portal == null || route == null)
                return false;

            // Same name fallback as BuildMarkerName but without the "Portal" default, so an
            // unnamed portal never counts as a hub.
            string name = !string.IsNullOrWhiteSpace(route.Name)
                ? route.Name.Trim()
                : PortalTagUtility.GetVanillaTag(portal);

            if (string.IsNullOrWhiteSpace(name))
                return false;

            int sources = 0;
            TeleportWorld[] portals = UnityEngine.Object.FindObjectsOfType<TeleportWorld>();
            for (int i = 0; i < portals.Length; i++)
            {
                TeleportWorld other = portals[i];
                if (other == null || other == portal)
                    continue;

                PortalRouteData otherRoute = PortalTagUtility.GetRouteData(other);
                if (otherRoute == null || !otherRoute.Enabled || otherRoute.Mode == PortalRouteMode.Vanilla)
                    continue;

                // A null destination becomes empty text, which never equals the non-blank name
                // checked above.
                string destination = otherRoute.Destination != null ? otherRoute.Destination.Trim() : string.Empty;
                if (!string.Equals(destination, name, StringComparison.OrdinalIgnoreCase))
                    continue;

                sources++;
                if (sources >= 2)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Calls the first AddPin overload whose every parameter it can fill, and only that one,
        /// even when the call returns null. A Vector3 gets the position, a string the label, a bool
        /// is true only when its name mentions saving, integers get zero and the pin type gets
        /// pinType. Any other parameter needs a default value, or the overload is skipped.
        /// Reflection does not fix the order of methods, so which fillable overload runs is not
        /// pinned down.
        /// </summary>
        private static object TryAddPin(Vector3 pos, object pinType, string label)
        {
            try
            {
                Minimap map = Minimap.instance;
                if (map == null)
                    return null;

                MethodInfo[] methods = AccessToolsShim.GetMethods(typeof(Minimap), "AddPin");
                for (int m = 0; m < methods.Length; m++)
                {
                    MethodInfo method = methods[m];
                    ParameterInfo[] parameters = method.GetParameters();
                    object[] args = new object[parameters.Length];
                    bool supported = true;

                    for (int i = 0; i < parameters.Length; i++)
                    {
                        Type pt = parameters[i].ParameterType;
                        string pn = (parameters[i].Name ?? string.Empty).ToLowerInvariant();

                        if (pt == typeof(Vector3)) args[i] = pos;
                        else if (pt == typeof(string)) args[i] = label;
                        else if (pt == typeof(bool)) args[i] = pn.Contains("save") || pn.Contains("saved");
                        else if (pt == typeof(long)) args[i] = 0L;
                        else if (pt == typeof(int)) args[i] = 0;
                        else if (pt == typeof(Minimap.PinType)) args[i] = pinType;
                        else if (pt.IsEnum && pinType != null && pt == pinType.GetType()) args[i] = pinType;
                        else if (parameters[i].HasDefaultValue) args[i] = parameters[i].DefaultValue;
                        else { supported = false; break; }
                    }

                    if (!supported)
                        continue;

                    object result = method.Invoke(map, args);
                    if (result != null)
                        return result;

                    // When AddPin returns nothing, the new pin is looked up by position and label
                    // instead.
                    object found = FindExistingMarkerNear(pos, label, true);
                    if (found != null)
                        return found;

                    // A bare object tells the caller the add went through while carrying no pin;
                    // ApplyIconToPin rejects it, which triggers the lookup in AddOrUpdateMarker.
                    return new object();
                }
            }
            catch (Exception ex)
            {
                PortalFlareLog.Editor("TryAddPin failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Walks the pin list from the end, so removing an entry by index does not shift entries
        /// still to be visited. Each match is removed through a single-parameter RemovePin method
        /// when one accepts the pin, and otherwise taken straight out of the list. The result says
        /// whether anything matched; errors are logged and reported as false.
        /// </summary>
        private static bool RemoveExistingMarkerNear(Vector3 pos, string label, bool allowAnyPortalFlareLabel)
        {
            try
            {
                Minimap map = Minimap.instance;
                if (map == null)
                    return false;

                IList pins = GetPinsList(map);
                if (pins == null)
                    return false;

                bool removed = false;

                for (int i = pins.Count - 1; i >= 0; i--)
                {
                    object pin = pins[i];
                    if (pin == null)
                        continue;

                    string pinName = GetFieldOrProperty<string>(pin, "m_name");
                    Vector3 pinPos = GetFieldOrProperty<Vector3>(pin, "m_pos");

                    if (!IsMatchingPortalFlareMarker(pinName, pinPos, pos, label, allowAnyPortalFlareLabel))
                        continue;

                    if (!TryRemovePinWithMethod(map, pin))
                    {
                        pins.RemoveAt(i);
                    }

                    removed = true;
                }

                return removed;
            }
            catch (Exception ex)
            {
                PortalFlareLog.Editor("RemoveExistingMarkerNear failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Scans from the end of the pin list, so the last matching entry in the list is the one
        /// returned.
        /// </summary>
        private static object FindExistingMarkerNear(Vector3 pos, string label, bool allowAnyPortalFlareLabel)
        {
            Minimap map = Minimap.instance;
            if (map == null)
                return null;

            IList pins = GetPinsList(map);
            if (pins == null)
                return null;

            for (int i = pins.Count - 1; i >= 0; i--)
            {
                object pin = pins[i];
                if (pin == null)
                    continue;

                string pinName = GetFieldOrProperty<string>(pin, "m_name");
                Vector3 pinPos = GetFieldOrProperty<Vector3>(pin, "m_pos");
                if (IsMatchingPortalFlareMarker(pinName, pinPos, pos, label, allowAnyPortalFlareLabel))
                    return pin;
            }

            return null;
        }

        /// <summary>
        /// Second attempt at writing the sprite, used when the object from TryAddPin was not the
        /// real pin.
        /// </summary>
        private static bool ApplyIconToExistingMarkerNear(Vector3 pos, string label, Sprite icon)
        {
            object pin = FindExistingMarkerNear(pos, label, true);
            return ApplyIconToPin(pin, icon);
        }

        /// <summary>
        /// A pin matches if it has a name, lies within 30 world units of pos, and either carries
        /// exactly this label or, when allowed, any prefixed name. Every call here allows the
        /// prefix case, so a pin named "[PortalFlare] Old" 20 units away matches the label
        /// "[PortalFlare] Home", while one 31 units away does not.
        /// </summary>
        private static bool IsMatchingPortalFlareMarker(string pinName, Vector3 pinPos, Vector3 pos, string label, bool allowAnyPortalFlareLabel)
        {
            if (string.IsNullOrEmpty(pinName))
                return false;

            if (Vector3.Distance(pinPos, pos) > 30f)
                return false;

            if (string.Equals(pinName, label, StringComparison.Ordinal))
                return true;

            return allowAnyPortalFlareLabel && pinName.StartsWith(MarkerPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads the minimap's m_pins field; returns null when the field is missing or its value is
        /// not an IList, and callers then do nothing.
        /// </summary>
        private static IList GetPinsList(Minimap map)
        {
            FieldInfo pinsField = typeof(Minimap).GetField("m_pins", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return pinsField != null ? pinsField.GetValue(map) as IList : null;
        }

        /// <summary>
        /// Invokes the first instance RemovePin overload with exactly one parameter whose type fits
        /// the pin. False means none was found or the call threw, and the caller then removes the
        /// pin from the list itself.
        /// </summary>
        private static bool TryRemovePinWithMethod(Minimap map, object pin)
        {
            if (map == null || pin == null)
                return false;

            try
            {
                MethodInfo[] methods = AccessToolsShim.GetMethods(typeof(Minimap), "RemovePin");
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length != 1)
                        continue;

                    if (!parameters[0].ParameterType.IsInstanceOfType(pin))
                        continue;

                    method.Invoke(map, new object[] { pin });
                    return true;
                }
            }
            catch (Exception ex)
            {
                PortalFlareLog.Editor("RemovePin method failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Walks the pin's type and its base types, writing the sprite into every Sprite field and
        /// writable Sprite property whose name contains "icon" or "sprite", then applies the
        /// current scale. Returns true if at least one member was written. A null pin or sprite, or
        /// the bare object from TryAddPin, returns false before anything, the scale included, is
        /// touched.
        /// </summary>
        private static bool ApplyIconToPin(object pin, Sprite icon)
        {
            if (pin == null || icon == null)
                return false;

            if (pin.GetType() == typeof(object))
                return false;

            bool customApplied = false;

            for (Type t = pin.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                FieldInfo[] fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo f = fields[i];
                    string fn = (f.Name ?? string.Empty).ToLowerInvariant();

                    try
                    {
                        if (f.FieldType == typeof(Sprite) && (fn.Contains("icon") || fn.Contains("sprite")))
                        {
                            f.SetValue(pin, icon);
                            customApplied = true;
                        }
                    }
                    catch { }
                }

                PropertyInfo[] props = t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < props.Length; i++)
                {
                    PropertyInfo p = props[i];
                    if (!p.CanWrite || p.PropertyType != typeof(Sprite))
                        continue;

                    string pn = (p.Name ?? string.Empty).ToLowerInvariant();
                    if (!pn.Contains("icon") && !pn.Contains("sprite"))
                        continue;

                    try
                    {
                        p.SetValue(pin, icon, null);
                        customApplied = true;
                    }
                    catch { }
                }
            }

            ApplyPinDataScale(pin, IconScale);

            return customApplied;
        }

        /// <summary>
        /// Reapplies saved icons and the scale to the data of every prefixed pin, then scales the
        /// UI images under the minimap that show this code's sprites, found by the "PortalFlare_"
        /// name LoadEmbeddedSprite gives them. Inactive children are included, so hidden images are
        /// scaled too.
        /// </summary>
        internal static void RefreshVisibleMarkerIconScales()
        {
            try
            {
                Minimap map = Minimap.instance;
                if (map == null)
                    return;

                float scale = IconScale;

                IList pins = GetPinsList(map);
                if (pins != null)
                {
                    for (int i = 0; i < pins.Count; i++)
                    {
                        object pin = pins[i];
                        if (pin == null)
                            continue;

                        string pinName = GetFieldOrProperty<string>(pin, "m_name");
                        // Only the prefix decides here; unlike the near-match used for removal,
                        // position plays no part.
                        if (!IsPortalFlareMarkerName(pinName))
                            continue;

                        Vector3 pinPos = GetFieldOrProperty<Vector3>(pin, "m_pos");
                        ApplySavedIconToPin(pin, pinName, pinPos);
                        ApplyPinDataScale(pin, scale);
                    }
                }

                Image[] images = map.GetComponentsInChildren<Image>(true);
                for (int i = 0; i < images.Length; i++)
                {
                    Image img = images[i];
                    if (img == null || img.sprite == null)
                        continue;

                    string spriteName = img.sprite.name ?? string.Empty;
                    if (!spriteName.StartsWith("PortalFlare_", StringComparison.OrdinalIgnoreCase))
                        continue;

                    ApplyRectScale(img.rectTransform, scale);
                }
            }
            catch (Exception ex)
            {
                PortalFlareLog.Editor("RefreshVisibleMarkerIconScales failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static bool IsPortalFlareMarkerName(string pinName)
        {
            return !string.IsNullOrEmpty(pinName) && pinName.StartsWith(MarkerPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Scales x and y only, keeping z at 1, after clamping to the same 0.5–4 range as
        /// IconScale.
        /// </summary>
        private static void ApplyRectScale(RectTransform rect, float scale)
        {
            if (rect == null)
                return;

            scale = Mathf.Clamp(scale, 0.5f, 4f);
            rect.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>
        /// Sets every bool field or writable property whose name contains doublesize, double_size,
        /// large or big to whether the clamped scale is at least 1.5, and every float one whose
        /// name contains scale to the scale itself. With the default 2 the size flag becomes true;
        /// with 1.2 it becomes false and the floats get 1.2. Failures on single members, or on the
        /// whole walk, are swallowed.
        /// </summary>
        private static void ApplyPinDataScale(object pin, float scale)
        {
            if (pin == null)
                return;

            scale = Mathf.Clamp(scale, 0.5f, 4f);
            bool largePin = scale >= 1.5f;

            try
            {
                for (Type t = pin.GetType(); t != null && t != typeof(object); t = t.BaseType)
                {
                    FieldInfo[] fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        FieldInfo f = fields[i];
                        string fn = (f.Name ?? string.Empty).ToLowerInvariant();
                        try
                        {
                            if (f.FieldType == typeof(bool) && (fn.Contains("doublesize") || fn.Contains("double_size") || fn.Contains("large") || fn.Contains("big")))
                            {
                                f.SetValue(pin, largePin);
                                continue;
                            }

                            if (f.FieldType == typeof(float) && fn.Contains("scale"))
                            {
                                f.SetValue(pin, scale);
                            }
                        }
                        catch { }
                    }

                    PropertyInfo[] props = t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    for (int i = 0; i < props.Length; i++)
                    {
                        PropertyInfo p = props[i];
                        if (!p.CanWrite)
                            continue;

                        string pn = (p.Name ?? string.Empty).ToLowerInvariant();
                        try
                        {
                            if (p.PropertyType == typeof(bool) && (pn.Contains("doublesize") || pn.Contains("double_size") || pn.Contains("large") || pn.Contains("big")))
                            {
                                p.SetValue(pin, largePin, null);
                                continue;
                            }

                            if (p.PropertyType == typeof(float) && pn.Contains("scale"))
                            {
                                p.SetValue(pin, scale, null);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks up the icon id stored for this pin's rounded position and name and writes that
        /// sprite; pins with no stored choice keep whatever sprite they already have.
        /// </summary>
        private static void ApplySavedIconToPin(object pin, string label, Vector3 pos)
        {
            LoadMarkerIconStore();

            string iconId;
            if (!_savedMarkerIcons.TryGetValue(MarkerStoreKey(pos, label), out iconId))
                return;

            Sprite icon = GetSpriteForIconId(iconId);
            if (icon == null)
                return;

            ApplyIconToPin(pin, icon);
        }

        /// <summary>
        /// Unlike GetSpriteForPortal this does not resolve Auto, so a stored "Auto" or "Vanilla"
        /// both show the plain portal icon.
        /// </summary>
        private static Sprite GetSpriteForIconId(string iconId)
        {
            string normalized = NormalizeIconId(iconId);

            if (normalized == "Multi")
                return GetSprite("MultiDestinationPortalIcon.png");

            if (normalized == "TwoWay")
                return GetSprite("TwoWayPoratlIcon.png");

            if (normalized == "OneWay")
                return GetSprite("OneWayPortalIcon.png");

            if (normalized == "ReceiveOnly")
                return GetSprite("ReceiveOnlyPortalIcon.png");

            return GetSprite("PortalIcon.png");
        }

        /// <summary>
        /// Normalizes the id before storing and rewrites the whole file on every change.
        /// </summary>
        private static void SaveMarkerIconChoice(Vector3 pos, string label, string iconId)
        {
            LoadMarkerIconStore();
            _savedMarkerIcons[MarkerStoreKey(pos, label)] = NormalizeIconId(iconId);
            SaveMarkerIconStore();
        }

        /// <summary>
        /// The file is written only when an entry was actually removed.
        /// </summary>
        private static void RemoveMarkerIconChoice(Vector3 pos, string label)
        {
            LoadMarkerIconStore();
            if (_savedMarkerIcons.Remove(MarkerStoreKey(pos, label)))
                SaveMarkerIconStore();
        }

        /// <summary>
        /// Joins rounded x, rounded z and the label with colons, ignoring height; position (12.3,
        /// 40, -4.4) with label "[PortalFlare] Home" gives "12:-4:[PortalFlare] Home".
        /// </summary>
        private static string MarkerStoreKey(Vector3 pos, string label)
        {
            string safeLabel = label ?? string.Empty;
            int x = Mathf.RoundToInt(pos.x);
            int z = Mathf.RoundToInt(pos.z);
            return x + ":" + z + ":" + safeLabel;
        }

        /// <summary>
        /// Store file in the BepInEx config folder, holding one "key|iconId" line per marker.
        /// </summary>
        private static string MarkerStorePath
        {
            get
            {
                return Path.Combine(Paths.ConfigPath, "PortalFlare.MapMarkers.dat");
            }
        }

        /// <summary>
        /// Splits each line at its last '|', so labels containing '|' still parse while the icon id
        /// cannot contain one. Lines with no '|', an empty key or an empty id are skipped, later
        /// duplicates overwrite earlier ones, and ids are normalized, so unknown ones become
        /// "Auto".
        /// </summary>
        private static void LoadMarkerIconStore()
        {
            if (_markerIconStoreLoaded)
                return;

            _markerIconStoreLoaded = true;
            _savedMarkerIcons.Clear();

            try
            {
                string path = MarkerStorePath;
                if (!File.Exists(path))
                    return;

                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    int split = line.LastIndexOf('|');
                    if (split <= 0 || split >= line.Length - 1)
                        continue;

                    string key = line.Substring(0, split);
                    string iconId = NormalizeIconId(line.Substring(split + 1));
                    _savedMarkerIcons[key] = iconId;
                }
            }
            catch (Exception ex)
            {
                PortalFlareLog.Editor("Load marker icon store failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the whole dictionary and replaces the file; failures are only logged, and the
        /// choices in memory stay in use for the session.
        /// </summary>
        private static void SaveMarkerIconStore()
        {
            try
            {
                string path = MarkerStorePath;
                List<string> lines = new List<string>();

                foreach (KeyValuePair<string, string> pair in _savedMarkerIcons)
                {
                    lines.Add(pair.Key + "|" + NormalizeIconId(pair.Value));
                }

                File.WriteAllLines(path, lines.ToArray());
            }
            catch (Exception ex)
            {
                PortalFlareLog.Editor("Save marker icon store failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Reads a named instance field first and a property second, returning the value only if it
        /// already has type T, else the default. For m_name that default is null, so such pins fail
        /// every name check; for m_pos it is the zero vector.
        /// </summary>
        private static T GetFieldOrProperty<T>(object instance, string name)
        {
            if (instance == null)
                return default(T);

            Type t = instance.GetType();
            FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null)
            {
                object value = f.GetValue(instance);
                if (value is T) return (T)value;
            }

            PropertyInfo p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p != null)
            {
                object value = p.GetValue(instance, null);
                if (value is T) return (T)value;
            }

            return default(T);
        }

        /// <summary>
        /// Loads each of the five icons from embedded resources into _sprites; the logged count
        /// shows how many succeeded.
        /// </summary>
        private static void LoadIconsSafely()
        {
            if (_iconsLoaded)
                return;

            _iconsLoaded = true;

            LoadSpriteIntoCache("PortalIcon.png");
            LoadSpriteIntoCache("TwoWayPoratlIcon.png");
            LoadSpriteIntoCache("OneWayPortalIcon.png");
            LoadSpriteIntoCache("ReceiveOnlyPortalIcon.png");
            LoadSpriteIntoCache("MultiDestinationPortalIcon.png");

            PortalFlareLog.Editor("Map marker icons loaded. count=" + _sprites.Count);
        }

        /// <summary>
        /// Returns the cached sprite or null, filling the cache on first use.
        /// </summary>
        private static Sprite GetSprite(string suffix)
        {
            LoadIconsSafely();
            Sprite sprite;
            return _sprites.TryGetValue(suffix, out sprite) ? sprite : null;
        }

        private static void LoadSpriteIntoCache(string suffix)
        {
            Sprite loaded = LoadEmbeddedSprite(suffix);
            if (loaded != null)
                _sprites[suffix] = loaded;
            else
                PortalFlareLog.Editor("Map marker icon resource could not be loaded: " + suffix);
        }

        /// <summary>
        /// Takes the first manifest resource whose name ends with the suffix, reads it fully,
        /// decodes it into a texture and wraps the whole texture in a sprite pivoted at its centre.
        /// For "PortalIcon.png" the texture is named "PortalFlare_PortalIcon.png" and the sprite
        /// "PortalFlare_PortalIcon", the sprite name RefreshVisibleMarkerIconScales looks for.
        /// </summary>
        private static Sprite LoadEmbeddedSprite(string suffix)
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                string[] resources = asm.GetManifestResourceNames();
                string full = null;

                for (int i = 0; i < resources.Length; i++)
                {
                    if (resources[i].EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        full = resources[i];
                        break;
                    }
                }

                if (full == null)
                    return null;

                using (Stream stream = asm.GetManifestResourceStream(full))
                {
                    if (stream == null) return null;

                    byte[] bytes = new byte[stream.Length];
                    int read = 0;
                    // Stream.Read may return fewer bytes than asked for, so reading loops until
                    // the buffer is full or the stream ends.
                    while (read < bytes.Length)
                    {
                        int n = stream.Read(bytes, read, bytes.Length - read);
                        if (n <= 0)
                            break;
                        read += n;
                    }

                    // LoadImage resizes the texture to the decoded image, so the initial 2×2 size
                    // does not carry over.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                    if (!LoadImageCompat(tex, bytes))
                    {
                        // The texture is destroyed on failure so no unused texture object is left
                        // behind.
                        UnityEngine.Object.Destroy(tex);
                        return null;
                    }

                    tex.name = "PortalFlare_" + suffix;
                    tex.wrapMode = TextureWrapMode.Clamp;

                    Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    sprite.name = "PortalFlare_" + suffix.Replace(".png", string.Empty);
                    return sprite;
                }
            }
            catch (Exception ex)
            {
                PortalFlareLog.Editor("LoadEmbeddedSprite failed for '" + suffix + "': " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Tries the static ImageConversion.LoadImage first, then an instance Texture2D.LoadImage,
        /// both through reflection. A call that returns something other than bool counts as
        /// success; false comes back when a call reports failure or neither method could be used.
        /// </summary>
        private static bool LoadImageCompat(Texture2D texture, byte[] bytes)
        {
            if (texture == null || bytes == null || bytes.Length == 0)
                return false;

            // LoadImage lives in UnityEngine.ImageConversion in a separate module.
            // Avoid a compile-time dependency on ImageConversionModule by using reflection.
            try
            {
                Type imageConversionType = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                if (imageConversionType != null)
                {
                    MethodInfo conversionMethod = imageConversionType.GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(Texture2D), typeof(byte[]) }, null);
                    if (conversionMethod != null)
                    {
                        object result = conversionMethod.Invoke(null, new object[] { texture, bytes });
                        return result is bool ? (bool)result : true;
                    }
                }
            }
            catch (Exception ex)
            {
                PortalFlareLog.Editor("Reflection ImageConversion.LoadImage failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            // Fallback for older Unity builds where Texture2D.LoadImage still exists directly.
            try
            {
                MethodInfo method = typeof(Texture2D).GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(byte[]) }, null);
                if (method != null)
                {
                    object result = method.Invoke(texture, new object[] { bytes });
                    return result is bool ? (bool)result : true;
                }
            }
            catch (Exception ex)
            {
                PortalFlareLog.Editor("Texture2D.LoadImage fallback failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Calls, in this order, each of these names that exists as a parameterless instance method
        /// on the minimap. Every call has its own try, so a missing, overloaded or throwing method
        /// only skips that name.
        /// </summary>
        private static void TrySaveAndRefreshMap()
        {
            Minimap map = Minimap.instance;
            if (map == null)
                return;

            string[] methodNames =
            {
                "SaveMapData",
                "Save",
                "UpdatePins",
                "UpdateMap",
                "ForceUpdate"
            };

            for (int i = 0; i < methodNames.Length; i++)
            {
                try
                {
                    MethodInfo m = typeof(Minimap).GetMethod(methodNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (m != null && m.GetParameters().Length == 0)
                        m.Invoke(map, null);
                }
                catch { }
            }
        }

        /// <summary>
        /// Shows centred text when the message HUD exists; any error is ignored.
        /// </summary>
        private static void ShowMessage(string text)
        {
            try
            {
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false);
            }
            catch { }
        }

        /// <summary>
        /// Collects every public and non-public instance method with exactly the given name, so
        /// callers get all overloads to choose from.
        /// </summary>
        private static class AccessToolsShim
        {
            internal static MethodInfo[] GetMethods(Type type, string name)
            {
                List<MethodInfo> result = new List<MethodInfo>();
                MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                for (int i = 0; i < methods.Length; i++)
                {
                    if (string.Equals(methods[i].Name, name, StringComparison.Ordinal))
                        result.Add(methods[i]);
                }

                return result.ToArray();
            }
        }
    }
}
