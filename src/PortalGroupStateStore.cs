/*
 * Holds shared portal color settings per group name in memory and saves them to a tab-separated
 * file in the BepInEx config folder. Init sets the path and loads. TryGetColor, SaveColor and
 * RemoveColor each call Load first, but Load only does work on its first call. Readers get clones,
 * so editing a returned object does not change the stored entry. Every change rewrites the whole
 * file. Group names are trimmed, compared case-sensitively and written as Base64, so tabs or
 * newlines inside a name cannot break the line format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace PortalFlare
{
    internal static class PortalGroupStateStore
    {
        /// <summary>
        /// Set by Init, or set by Save if it is still empty; Load run before Init finds no path and
        /// reads nothing.
        /// </summary>
        private static string _filePath;
        private static bool _loaded;

        internal static void Init()
        {
            _filePath = Path.Combine(BepInEx.Paths.ConfigPath, "PortalFlare.Groups.dat");
            Load();
        }

        internal static void Load()
        {
            if (_loaded) return;
            // The flag is set before reading, so later calls return early even when the file was
            // missing or reading threw. Entries added before an exception stay in the table.
            _loaded = true;
            GroupColors.Clear();

            try
            {
                if (string.IsNullOrEmpty(_filePath) || !File.Exists(_filePath))
                {
                    PortalFlareLog.Color("Group state store not found yet. path='" + _filePath + "'");
                    return;
                }

                string[] lines = File.ReadAllLines(_filePath);
                foreach (string raw in lines)
                {
                    // Skips blank lines and '#' lines, including the header lines Save writes.
                    if (string.IsNullOrWhiteSpace(raw) || raw.StartsWith("#", StringComparison.Ordinal)) continue;
                    string[] parts = raw.Split('\t');
                    // Needs at least the six columns Save writes, but only the first five are
                    // read.
                    if (parts.Length < 6) continue;

                    string group = Decode(parts[0]);
                    // Malformed Base64 decodes to empty, which drops the line.
                    if (string.IsNullOrWhiteSpace(group)) continue;

                    PortalColorData data = PortalColorData.Default();
                    bool enabled;
                    // Failed parses are not checked: enabled and pair become false and mode
                    // becomes 0, and the line is still kept. Any integer is cast to the enum as it
                    // is.
                    bool.TryParse(parts[1], out enabled);

                    int mode;
                    int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out mode);

                    bool pair;
                    bool.TryParse(parts[3], out pair);

                    data.Enabled = enabled;
                    data.Mode = (PortalColorMode)mode;
                    data.PairSharesColor = pair;
                    data.ColorGroup = group;

                    Color custom;
                    // If the color text does not parse, CustomColor keeps the value from
                    // Default().
                    if (ColorParser.TryParseHtmlColor(parts[4], out custom))
                    {
                        data.CustomColor = custom;
                    }

                    // If a group appears on several lines, the last one wins.
                    GroupColors[group] = data;
                }

                PortalFlareLog.Color("Group state store loaded. groups=" + GroupColors.Count + ", path='" + _filePath + "'");
            }
            catch (Exception ex)
            {
                Plugin.DebugLog("Could not load PortalFlare group state store: " + ex.Message);
            }
        }

        internal static bool TryGetColor(string group, out PortalColorData data)
        {
            data = null;
            group = Normalize(group);
            // data stays null on every false return.
            if (string.IsNullOrEmpty(group)) return false;
            Load();

            PortalColorData stored;
            if (!GroupColors.TryGetValue(group, out stored) || stored == null) return false;

            // ColorGroup is reset to the normalized key, so a lookup for "  Blue " returns
            // ColorGroup "Blue".
            data = Clone(stored);
            data.ColorGroup = group;
            return true;
        }

        internal static void SaveColor(string group, PortalColorData data)
        {
            group = Normalize(group);
            if (string.IsNullOrEmpty(group) || data == null) return;
            Load();

            PortalColorData clone = Clone(data);
            clone.ColorGroup = group;
            // Stored group entries are always marked as pair-sharing, whatever the caller passed
            // in.
            clone.PairSharesColor = true;
            GroupColors[group] = clone;

            PortalFlareLog.Color("Saved group color state. group='" + group + "', enabled=" + clone.Enabled + ", mode=" + clone.Mode + ", color=" + ColorParser.ToHtmlColor(clone.CustomColor));
            Save();
        }

        internal static void RemoveColor(string group)
        {
            group = Normalize(group);
            if (string.IsNullOrEmpty(group)) return;
            Load();
            // The file is rewritten only when an entry was actually removed.
            if (GroupColors.Remove(group))
            {
                PortalFlareLog.Color("Removed group color state. group='" + group + "'");
                Save();
            }
        }

        internal static PortalColorData Clone(PortalColorData source)
        {
            // A null source gives defaults instead of null, so callers can assign fields without a
            // check.
            if (source == null) return PortalColorData.Default();
            return new PortalColorData
            {
                Enabled = source.Enabled,
                Mode = source.Mode,
                CustomColor = source.CustomColor,
                PairSharesColor = source.PairSharesColor,
                ColorGroup = source.ColorGroup
            };
        }

        private static void Save()
        {
            try
            {
                if (string.IsNullOrEmpty(_filePath)) _filePath = Path.Combine(BepInEx.Paths.ConfigPath, "PortalFlare.Groups.dat");
                List<string> lines = new List<string>();
                lines.Add("# PortalFlare shared color group state");
                // The '#' prefix makes Load skip these header lines.
                lines.Add("# group_base64\tenabled\tmode\tpairSharesColor\t#RRGGBB\treserved");

                foreach (KeyValuePair<string, PortalColorData> pair in GroupColors)
                {
                    PortalColorData data = pair.Value;
                    if (data == null) continue;
                    lines.Add(
                        Encode(pair.Key) + "\t" +
                        data.Enabled.ToString() + "\t" +
                        ((int)data.Mode).ToString(CultureInfo.InvariantCulture) + "\t" +
                        data.PairSharesColor.ToString() + "\t" +
                        ColorParser.ToHtmlColor(data.CustomColor) + "\t" +
                        "-");
                }

                // If writing fails, the error is only logged and the in-memory table keeps the
                // change.
                File.WriteAllLines(_filePath, lines.ToArray());
            }
            catch (Exception ex)
            {
                Plugin.DebugLog("Could not save PortalFlare group state store: " + ex.Message);
            }
        }

        private static string Normalize(string value)
        {
            // Whitespace-only names become empty, which every caller treats as having no group.
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        private static string Encode(string value)
        {
            // Encoding to UTF-8 before Base64 keeps names with tabs, newlines or non-ASCII text on
            // one field.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        private static string Decode(string value)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(value ?? string.Empty));
            }
            catch
            {
                // Invalid Base64 returns empty instead of throwing, so one bad line cannot stop
                // the load.
                return string.Empty;
            }
        }

        /// <summary>
        /// Ordinal comparison makes keys case-sensitive, so "Red" and "red" are separate groups.
        /// </summary>
        private static readonly Dictionary<string, PortalColorData> GroupColors = new Dictionary<string, PortalColorData>(StringComparer.Ordinal);
    }
}
