/*
 * Hashes strings case-insensitively with a fixed xor-and-multiply loop, and gives a portal an int
 * key from its ZDO uid or, failing that, its instance ID.
 */
using UnityEngine;

namespace PortalFlare
{
    internal static class StableHash
    {
        internal static int HashString(string text)
        {
            unchecked
            {
                int hash = (int)2166136261;
                if (string.IsNullOrEmpty(text))
                {
                    return hash;
                }

                for (int i = 0; i < text.Length; i++)
                {
                    // Lowercasing first makes "Gate" and "gate" hash alike.
                    char c = char.ToLowerInvariant(text[i]);
                    hash = hash ^ c;
                    hash = hash * 16777619;
                }

                return hash;
            }
        }

        /// <summary>
        /// Any exception reading the ZDO falls through to the instance ID, and with neither the
        /// result is 0.
        /// </summary>
        internal static int HashPortalUid(ZNetView view, Object fallback)
        {
            try
            {
                if (view != null && view.GetZDO() != null)
                {
                    return view.GetZDO().m_uid.GetHashCode();
                }
            }
            catch (System.Exception)
            {
            }

            return fallback != null ? fallback.GetInstanceID() : 0;
        }
    }
}
