/*
 * Holds one portal's routing settings as mutable fields; Default() returns a new disabled, public,
 * vanilla-mode instance each call.
 */
namespace PortalFlare;

internal sealed class PortalRouteData
{
    internal bool Enabled;
    internal string Name;
    internal string Destination;
    internal PortalRouteMode Mode;
    internal PortalAccessMode AccessMode;
    internal string OwnerId;
    internal string OwnerName;

    internal static PortalRouteData Default()
    {
        // Name, Destination, OwnerId and OwnerName start as empty strings rather than null, so a
        // default instance holds no null strings.
        return new PortalRouteData
        {
            Enabled = false,
            Name = string.Empty,
            Destination = string.Empty,
            Mode = PortalRouteMode.Vanilla,
            AccessMode = PortalAccessMode.Public,
            OwnerId = string.Empty,
            OwnerName = string.Empty
        };
    }
}
