/*
 * Keeps one process-wide set of private fonts: faces embedded in the assembly plus .ttf and .otf
 * files in the user's Fonts folder. Name lookups check these first and then fall back to system
 * fonts. The static constructor loads everything once, and AddUserFont later adds to the same
 * collection. Because reading Families builds a new array each time, readers use the
 * privateFamilies snapshot. After construction, every republish and every read of that snapshot
 * happens under gate.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Reflection;
using System.Runtime.InteropServices;

namespace LiteShot;

// Fonts the renderer can actually use: embedded faces plus private copies of user-picked files.
static class FontRegistry
{
    public static string UserFontDirectory => Path.Combine(AppSettings.Directory, "Fonts");

    public sealed record Choice(string Family, string Label);

    /// <summary>
    /// These are presets offered by label, and nothing guarantees that each family is loadable.
    /// IsAvailable checks that by name.
    /// </summary>
    public static readonly Choice[] Curated =
    {
        new(DefaultFamily, "Clean"),
        new("Poppins SemiBold", "Modern"),
        new("Georgia", "Serif"),
        new("Cascadia Mono", "Code"),
        new("Permanent Marker", "Marker"),
        new("Patrick Hand", "Handwritten"),
        new("Pacifico", "Script"),
        new("Bebas Neue", "Headline"),
        new("Anton", "Impact"),
        new("Archivo Black", "Heavy"),
    };

    public const string DefaultFamily = "Segoe UI Semibold";

    static readonly PrivateFontCollection collection = new();
    // Families allocates a fresh array per call, so readers use this snapshot,
    // which is republished under the lock after fonts are added.
    static FontFamily[] privateFamilies = Array.Empty<FontFamily>();
    static readonly object gate = new();

    static FontRegistry()
    {
        var asm = typeof(FontRegistry).Assembly;
        foreach (var name in asm.GetManifestResourceNames().Where(n => n.StartsWith("LiteShot.Fonts.", StringComparison.Ordinal)))
        {
            using var s = asm.GetManifestResourceStream(name);
            if (s is null) continue;
            var data = new byte[s.Length];
            s.ReadExactly(data);
            // The unmanaged copy is never freed, because AddMemoryFont needs that memory to stay
            // valid for as long as the collection uses the face.
            var ptr = Marshal.AllocCoTaskMem(data.Length);
            Marshal.Copy(data, 0, ptr, data.Length);
            try
            {
                collection.AddMemoryFont(ptr, data.Length);
                // The same bytes are also registered through Native.AddFontMemResourceEx,
                // separately from the GDI+ collection. Failures of either call are swallowed, so
                // one bad resource doesn't stop the rest from loading.
                Native.AddFontMemResourceEx(ptr, (uint)data.Length, IntPtr.Zero, out _);
            }
            catch { }
        }

        try
        {
            if (Directory.Exists(UserFontDirectory))
                foreach (var file in Directory.EnumerateFiles(UserFontDirectory).Where(IsFontFile))
                    LoadFile(file);
        }
        catch { }
        // Assigned without the lock because the static constructor runs once, before any other
        // member can read the field.
        privateFamilies = collection.Families;
    }

    static bool IsFontFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".ttf" or ".otf";
    }

    static void LoadFile(string path)
    {
        try
        {
            collection.AddFontFile(path);
            Native.AddFontResourceEx(path, 0x10 /* FR_PRIVATE */, IntPtr.Zero);
        }
        catch { }
    }

    // Names of user-picked fonts (private fonts that aren't curated/embedded).
    public static IReadOnlyList<string> UserFamilies
    {
        get
        {
            // The comparison ignores case, so an embedded face whose family matches a curated name
            // is left out whatever its casing.
            var bundled = Curated.Select(c => c.Family).ToHashSet(StringComparer.OrdinalIgnoreCase);
            lock (gate) return privateFamilies.Select(f => f.Name).Where(n => !bundled.Contains(n)).ToList();
        }
    }

    public static IEnumerable<string> InstalledFamilies
    {
        get
        {
            using var installed = new InstalledFontCollection();
            // ToList runs before the using statement disposes the collection. Each FontFamily is
            // disposed right after its name is read.
            return installed.Families.Select(f => { using (f) return f.Name; }).ToList();
        }
    }

    public static FontFamily Resolve(string? name)
    {
        if (!string.IsNullOrEmpty(name))
        {
            // Private fonts win over a system font with the same name. For unknown names the
            // FontFamily constructor throws ArgumentException, which drops through to the
            // fallback.
            lock (gate)
                foreach (var f in privateFamilies)
                    if (f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return f;
            try { return new FontFamily(name); }
            catch (ArgumentException) { }
        }
        return Ui.SemiboldFamily;
    }

    // Name-matched, so an uninstalled preset is detectable.
    public static bool IsAvailable(string? name)
    {
        lock (gate)
            if (privateFamilies.Any(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) return true;
        // The probe family is disposed at once, since only whether construction succeeded matters.
        try { using var _ = new FontFamily(name!); return true; }
        catch (ArgumentException) { return false; }
    }

    // Installs a font file privately and returns its family name, skipping
    // families already loaded so a second variant can't steal the match.
    public static string? AddUserFont(string path)
    {
        Directory.CreateDirectory(UserFontDirectory);
        var dest = Path.Combine(UserFontDirectory, Path.GetFileName(path));
        // Skipped when the chosen file already lives in the Fonts folder, because copying a file
        // onto itself would fail.
        if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
            File.Copy(path, dest, overwrite: true);
        lock (gate)
        {
            var before = privateFamilies.Select(f => f.Name).ToHashSet();
            LoadFile(dest);
            privateFamilies = collection.Families;
            // For example, adding a Bold file for a family that is already loaded adds no new
            // name. Then added is null and control drops to the probe below.
            var added = privateFamilies.Select(f => f.Name).FirstOrDefault(n => !before.Contains(n));
            if (added is not null) return added;
        }
        // inspection only — never publish the throwaway collection
        using var probe = new PrivateFontCollection();
        // Unlike LoadFile, this call isn't wrapped in a catch, so an unreadable file throws to the
        // caller. A file with no families yields null.
        probe.AddFontFile(dest);
        return probe.Families.FirstOrDefault()?.Name;
    }
}
