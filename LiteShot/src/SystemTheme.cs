using Microsoft.Win32;

namespace LiteShot;

/// <summary>
/// The Windows appearance settings LiteShot follows, read once and kept until <see cref="Refresh"/>.
/// A missing key or value, or a failing call, leaves Windows' own default: light apps,
/// transparency on, the default blue accent, animations on.
/// </summary>
internal static class SystemTheme
{
    const string PersonalizeKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    const string DwmKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\DWM";

    static readonly Color DefaultAccent = Color.FromArgb(0x00, 0x78, 0xD4);

    public static bool HighContrast { get; private set; }
    public static bool AppsUseLightTheme { get; private set; } = true;
    public static bool Dark => !AppsUseLightTheme;
    public static bool TransparencyEnabled { get; private set; } = true;
    /// <summary>The accent colour, always opaque.</summary>
    public static Color Accent { get; private set; } = DefaultAccent;
    public static bool AnimationsEnabled { get; private set; } = true;

    static SystemTheme() => Refresh();

    /// <summary>Reads every setting again (after Windows reports a preference change).</summary>
    public static void Refresh()
    {
        HighContrast = SystemInformation.HighContrast;
        AppsUseLightTheme = ReadDword(PersonalizeKey, "AppsUseLightTheme") is not 0;
        TransparencyEnabled = ReadDword(PersonalizeKey, "EnableTransparency") is not 0;
        // Stored as 0xAABBGGRR; the alpha byte is dropped.
        Accent = ReadDword(DwmKey, "AccentColor") is int abgr
            ? Color.FromArgb(abgr & 0xFF, (abgr >> 8) & 0xFF, (abgr >> 16) & 0xFF)
            : DefaultAccent;
        AnimationsEnabled = ReadAnimations();
    }

    /// <summary>The DWORD value, or null when the key or value is missing or unreadable.</summary>
    static int? ReadDword(string key, string name)
    {
        try { return Registry.GetValue(key, name, null) is int value ? value : null; }
        catch { return null; }
    }

    static bool ReadAnimations()
    {
        if (!Native.IsWindows) return true;
        try { return !Native.SystemParametersInfo(Native.SPI_GETCLIENTAREAANIMATION, 0, out int on, 0) || on != 0; }
        catch { return true; }
    }
}
