// Compile-only stand-in for HandyControl (not served): only the members that the clients call; it does nothing.
namespace HandyControl.Data
{
    public enum ShowAnimation
    {
        VerticalMove,
    }

    public enum DrawerShowMode
    {
        Cover,
        Push,
    }

    public enum TitlePlacementType
    {
        Top,
    }
}
