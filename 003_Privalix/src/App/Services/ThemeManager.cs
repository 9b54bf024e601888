using System.Windows;

namespace Privalix.App.Services;

/// <summary>
/// Decides which palette is in use and loads it.
///
/// The palette is a merged resource dictionary, so every reference to a colour role, converter
/// and control style beneath it repaints at once.
/// </summary>
public static class ThemeManager
{
    private static readonly Uri LightUri = new("pack://application:,,,/Privalix;component/Themes/Light.xaml");
    private static readonly Uri DarkUri = new("pack://application:,,,/Privalix;component/Themes/Dark.xaml");

    public static bool IsDark { get; private set; }

    public static void Apply(Privalix.Client.AppTheme theme)
    {
        IsDark = theme switch
        {
            Privalix.Client.AppTheme.Dark => true,
            Privalix.Client.AppTheme.Light => false,
            _ => SystemPrefersDark(),
        };

        // The palette is assumed to be the first merged dictionary. It is replaced in place, so
        // the other dictionaries keep their order and precedence.
        var merged = System.Windows.Application.Current.Resources.MergedDictionaries;
        // With no merged dictionaries, such as before the application's resources load, the theme
        // is recorded but nothing is repainted.
        if (merged.Count == 0)
        {
            return;
        }
        merged[0] = new ResourceDictionary { Source = IsDark ? DarkUri : LightUri };
    }

    private static bool SystemPrefersDark()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A value of 0 means apps should use dark. A missing key, a missing value or a value
            // that is not an integer all fall back to light.
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch
        {
            return false;
        }
    }
}
