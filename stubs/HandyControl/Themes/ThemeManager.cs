// Compile-only stand-in for HandyControl (not served): only the members that the clients call; it does nothing.
namespace HandyControl.Themes
{
    public enum ApplicationTheme
    {
        Light,
        Dark,
    }

    /// <summary>Switches the application's light or dark theme.</summary>
    public class ThemeManager
    {
        public static ThemeManager Current { get; } = new ThemeManager();

        public ApplicationTheme ApplicationTheme { get; set; }
    }
}
