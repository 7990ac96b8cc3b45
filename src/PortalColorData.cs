/*
 * Holds one portal's color settings as mutable fields; Default() builds a new, disabled instance
 * each call.
 */
namespace PortalFlare;

internal sealed class PortalColorData
{
    internal bool Enabled;
    internal PortalColorMode Mode;
    internal UnityEngine.Color CustomColor;
    internal bool PairSharesColor;
    internal string ColorGroup;

    internal static PortalColorData Default()
    {
        // Starts in GameDefault mode with pair color sharing on, an empty group, and CustomColor
        // preset to opaque RGBA (0, 0.75, 1, 1).
        return new PortalColorData
        {
            Enabled = false,
            Mode = PortalColorMode.GameDefault,
            CustomColor = new UnityEngine.Color(0f, 0.75f, 1f, 1f),
            PairSharesColor = true,
            ColorGroup = string.Empty
        };
    }
}
