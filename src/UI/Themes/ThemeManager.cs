using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace IceWhisper.UI.Themes;

/// <summary>
/// Puts the brushes that the overlay and onboarding windows look up with DynamicResource into the
/// application resources, light or dark after the Windows app theme, and swaps them when the user
/// changes that theme.
/// </summary>
public static class ThemeManager
{
    internal const string WindowBackgroundBrushKey = "IceWhisper.WindowBackgroundBrush";
    internal const string TextBrushKey = "IceWhisper.TextBrush";
    internal const string SubtleTextBrushKey = "IceWhisper.SubtleTextBrush";
    internal const string AccentBrushKey = "IceWhisper.AccentBrush";
    internal const string OverlayBackgroundBrushKey = "IceWhisper.OverlayBackgroundBrush";
    internal const string OverlayBorderBrushKey = "IceWhisper.OverlayBorderBrush";

    private const string PersonalizeKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string AppsUseLightThemeValueName = "AppsUseLightTheme";

    private static bool _isSubscribed;

    public static void Initialize()
    {
        ApplyTheme(ReadAppsUseLightTheme());
        if (!_isSubscribed)
        {
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            _isSubscribed = true;
        }
    }

    public static void Shutdown()
    {
        if (_isSubscribed)
        {
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            _isSubscribed = false;
        }
    }

    private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Switching the app theme in Windows settings arrives as a General preference change.
        if (e.Category != UserPreferenceCategory.General)
        {
            return;
        }

        // SystemEvents may raise this on its own thread; resources are changed on the UI thread.
        Application.Current?.Dispatcher.BeginInvoke(() => ApplyTheme(ReadAppsUseLightTheme()));
    }

    /// <summary>
    /// A missing key or value, or a registry that cannot be read, counts as the light theme, which
    /// is the Windows default.
    /// </summary>
    private static bool ReadAppsUseLightTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKeyPath);
            return key?.GetValue(AppsUseLightThemeValueName) is not int value || value != 0;
        }
        catch
        {
            return true;
        }
    }

    private static void ApplyTheme(bool isLight)
    {
        var resources = Application.Current?.Resources;
        if (resources is null)
        {
            return;
        }

        resources[WindowBackgroundBrushKey] = CreateBrush(isLight ? "#FFF7F9FC" : "#FF1F2329");
        resources[TextBrushKey] = CreateBrush(isLight ? "#FF1B1F24" : "#FFF2F4F7");
        resources[SubtleTextBrushKey] = CreateBrush(isLight ? "#FF5C6570" : "#FFA9B1BC");
        resources[AccentBrushKey] = CreateBrush(isLight ? "#FF1E88E5" : "#FF64B5F6");
        resources[OverlayBackgroundBrushKey] = CreateBrush(isLight ? "#D9F4F8FC" : "#D91C2128");
        resources[OverlayBorderBrushKey] = CreateBrush(isLight ? "#80FFFFFF" : "#40FFFFFF");
    }

    private static SolidColorBrush CreateBrush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }
}
