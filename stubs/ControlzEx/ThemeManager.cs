/*
 * Stand-in for ControlzEx's theme manager, which NuGet does not serve here. It holds only what PDF
 * Central calls: ChangeTheme with a "Base.Accent" name such as "Light.Orange". The base must be
 * Light or Dark and the accent a named WPF colour; both are put into the application's resources,
 * and a name that does not resolve throws.
 */
using System.Windows;
using System.Windows.Media;

namespace ControlzEx.Theming;

public sealed class ThemeManager
{
    public static ThemeManager Current { get; } = new();

    public void ChangeTheme(Application app, string themeName, bool highContrast)
    {
        var parts = themeName.Split('.');
        if (parts.Length != 2 || (parts[0] != "Light" && parts[0] != "Dark"))
            throw new ArgumentException($"Unknown theme \"{themeName}\".", nameof(themeName));
        var accent = typeof(Colors).GetProperty(parts[1])?.GetValue(null) as Color?
                     ?? throw new ArgumentException($"Unknown accent \"{parts[1]}\".", nameof(themeName));
        app.Resources["Theme.BaseColorScheme"] = parts[0];
        app.Resources["Theme.IsHighContrast"] = highContrast;
        app.Resources["Theme.AccentColor"] = accent;
        app.Resources["Theme.AccentBrush"] = new SolidColorBrush(accent);
    }
}
