/*
 * Declares the choices for a portal's routing, who may use it, and how it is coloured.
 */
namespace PortalFlare
{
    internal enum PortalRouteMode
    {
        Vanilla,
        TwoWay,
        OneWay,
        ReceiveOnly
    }

    internal enum PortalAccessMode
    {
        Public,
        Private,
        AdminOnly
    }

    internal enum PortalColorMode
    {
        GameDefault,
        CustomColor,
        RandomPerPortal,
        RandomByTag
    }
}
