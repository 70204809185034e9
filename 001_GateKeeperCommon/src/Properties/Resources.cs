using System.Drawing;
using System.Reflection;

namespace GateKeeper.Common.Properties
{
    /// <summary>
    /// The dialog icons, embedded from Resources/*.png (blank placeholders).
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap info_red => Load("info_red");
        internal static Bitmap info_blue => Load("info_blue");
        internal static Bitmap info_green => Load("info_green");
        internal static Bitmap info_yellow => Load("info_yellow");

        private static Bitmap Load(string name)
        {
            return new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("GateKeeper.Common.Resources." + name + ".png"));
        }
    }
}
