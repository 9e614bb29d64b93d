/*
 * Builds one process-wide font catalogue, once, in the static constructor. Fonts embedded in the
 * assembly and .ttf/.otf files from the user Fonts folder are added to a private collection and
 * also registered with GDI for this process. The collection's families are cached in an array;
 * every reader takes it under a lock, and AddUserFont replaces it after loading a new file.
 * Resolve and IsAvailable look in that cache first and then among installed system fonts.
 */
using System.Drawing.Text;

namespace LiteShot
{
    /// <summary>
    /// The fonts you can draw text in: a curated set shown first, the rest of
    /// what's installed after it, and any .ttf/.otf you add in Options (copied
    /// to the Fonts folder, loaded for the session, remembered for next time).
    /// </summary>
    internal static class FontRegistry
    {
        /// <summary>Curated picker entries: family, short group label.</summary>
        public static readonly Choice[] Curated =
        {
            new Choice("Segoe UI Semibold", "Clean"),
            new Choice("Poppins SemiBold", "Modern"),
            new Choice("Georgia", "Serif"),
            new Choice("Cascadia Mono", "Code"),
            new Choice("Permanent Marker", "Marker"),
            new Choice("Patrick Hand", "Handwritten"),
            new Choice("Pacifico", "Script"),
            new Choice("Bebas Neue", "Headline"),
            new Choice("Anton", "Impact"),
            new Choice("Archivo Black", "Heavy"),
        };

        /// <summary>
        /// Same string as the first curated entry, and the default for AppSettings.TextFamily.
        /// </summary>
        public const string DefaultFamily = "Segoe UI Semibold";

        /// <summary>User-added fonts live here.</summary>
        public static string UserFontDirectory =>
            Path.Combine(AppSettings.Directory, "Fonts");

        /// <summary>
        /// Never disposed, so every font loaded into it stays usable for the whole process.
        /// </summary>
        private static readonly PrivateFontCollection collection = new PrivateFontCollection();
        /// <summary>
        /// A snapshot of collection.Families that is replaced as a whole, never changed in place.
        /// Outside the static constructor it is read and written only while holding gate.
        /// </summary>
        private static FontFamily[] privateFamilies = Array.Empty<FontFamily>();
        private static readonly object gate = new();

        /// <summary>
        /// The runtime runs this exactly once, before any member is first used, so it needs no lock
        /// of its own.
        /// </summary>
        static FontRegistry()
        {
            var asm = typeof(FontRegistry).Assembly;
            // Only manifest resources whose names start with this namespace-and-folder prefix are
            // treated as fonts; the match is ordinal, so case must agree exactly.
            foreach (var name in asm.GetManifestResourceNames()
                .Where(n => n.StartsWith("LiteShot.Fonts.", StringComparison.Ordinal)))
            {
                using var stream = asm.GetManifestResourceStream(name);
                if (stream == null) continue;
                var bytes = new byte[stream.Length];
                stream.ReadExactly(bytes);
                // AddMemoryFont takes an unmanaged pointer, so the resource bytes are copied into
                // a block allocated here.
                var ptr = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(bytes.Length);
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, ptr, bytes.Length);
                try
                {
                    collection.AddMemoryFont(ptr, bytes.Length);
                    // Also register with GDI for this session, so anything
                    // created by name resolves here too. Process-local, no admin.
                    Native.AddFontMemResourceEx(ptr, (uint)bytes.Length, IntPtr.Zero, out _);
                }
                // The copied block is intentionally not freed here: the font resource references it
                // for the process lifetime, so freeing it would break the fonts.
                catch { /* one bad file must not break the rest */ }
            }

            // Your own fonts, from the Fonts folder.
            try
            {
                // A missing folder just means there are no user fonts. An error while listing it
                // is swallowed, and the fonts loaded so far are kept.
                if (Directory.Exists(UserFontDirectory))
                    foreach (var file in Directory.EnumerateFiles(UserFontDirectory)
                                                  .Where(IsFontFile))
                        LoadFile(file);
            }
            catch { }

            // Taken once, after every file has been added, so the cache holds both embedded and
            // user families.
            privateFamilies = collection.Families;
        }

        /// <summary>
        /// The extension test ignores case: "Brush.OTF" passes, while ".woff" or ".ttc" files are
        /// skipped.
        /// </summary>
        private static bool IsFontFile(string path)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".ttf" || ext == ".otf";
        }

        /// <summary>
        /// Shared by startup and AddUserFont. It does not refresh privateFamilies, so callers must
        /// take collection.Families afterwards to see the new family.
        /// </summary>
        private static void LoadFile(string path)
        {
            try
            {
                collection.AddFontFile(path);
                // GDI: private to this process, gone when it exits.
                Native.AddFontResourceEx(path, Native.FR_PRIVATE, IntPtr.Zero);
            }
            catch { /* one bad file must not break the rest */ }
        }

        /// <summary>
        /// User-added families only; the bundled curated families are left out.
        /// </summary>
        public static IReadOnlyList<string> UserFamilies
        {
            get
            {
                // Names are compared ignoring case, so a user font whose family equals a curated
                // name, such as a user copy of Georgia, is hidden as well. Each call returns a new
                // list in collection order.
                var bundled = Curated.Select(c => c.Family)
                                     .ToHashSet(StringComparer.OrdinalIgnoreCase);
                lock (gate)
                    return privateFamilies.Select(f => f.Name)
                                          .Where(n => !bundled.Contains(n))
                                          .ToList();
            }
        }

        /// <summary>Installed system families (the OS list, not ours).</summary>
        public static IEnumerable<string> InstalledFamilies
        {
            get
            {
                // The collection and each family it hands out hold native handles, freed here once
                // the names are read.
                using var installed = new InstalledFontCollection();
                return installed.Families.Select(f => { using (f) return f.Name; }).ToList();
            }
        }

        /// <summary>Best family for a name, falling back to the default.</summary>
        public static FontFamily Resolve(string? name)
        {
            // Lookup order: loaded private families first, ignoring case; then a system font by
            // name, which counts only when the family made reports that name back (Windows throws
            // ArgumentException for a missing one, Mono silently substitutes another). A null or
            // empty name, or a name found in neither place, ends at Ui.SemiboldFamily. A loaded
            // family text can't be measured in is passed over (Mono's libgdiplus makes fonts of a
            // private collection's families but can't measure or draw with them).
            if (!string.IsNullOrEmpty(name))
            {
                lock (gate)
                    foreach (var f in privateFamilies)
                        if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase) && Drawable(f))
                            return f;
                try
                {
                    var family = new FontFamily(name);
                    if (string.Equals(family.Name, name, StringComparison.OrdinalIgnoreCase))
                        return family;
                    family.Dispose();
                }
                catch (ArgumentException) { /* not installed */ }
            }
            return Ui.SemiboldFamily;
        }

        /// <summary>Whether a font of the family, in its first style, gives a line height.</summary>
        private static bool Drawable(FontFamily family)
        {
            try
            {
                var style = new[] { FontStyle.Regular, FontStyle.Bold, FontStyle.Italic, FontStyle.Bold | FontStyle.Italic }
                    .FirstOrDefault(family.IsStyleAvailable);
                using var font = new Font(family, 12, style);
                font.GetHeight();
                return true;
            }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Uses the same lookup order and name check as Resolve but has no fallback. The probe
        /// family is disposed at once because only its name matters.
        /// </summary>
        public static bool IsAvailable(string? name)
        {
            lock (gate)
                if (privateFamilies.Any(f => string.Equals(f.Name, name,
                        StringComparison.OrdinalIgnoreCase)))
                    return true;
            try
            {
                using var f = new FontFamily(name!);
                return string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Copies a font into your Fonts folder, loads it, and returns its
        /// first family name — what gets stored and drawn from then on (null when the file holds
        /// no readable family).
        /// </summary>
        public static string? AddUserFont(string path)
        {
            // Unlike in LoadFile, errors from creating the folder or copying the file are not
            // caught and reach the caller.
            Directory.CreateDirectory(UserFontDirectory);
            // Only the file name is kept, so a file named like one already in the folder
            // overwrites it. The full-path comparison skips copying a file onto itself when it was
            // picked from the Fonts folder.
            var dest = Path.Combine(UserFontDirectory, Path.GetFileName(path));
            if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(dest),
                               StringComparison.OrdinalIgnoreCase))
                File.Copy(path, dest, overwrite: true);

            lock (gate)
            {
                // Family names before and after loading are compared to find the family this file
                // introduced, and the lock keeps readers from seeing the cache mid-update.
                // Example: before holds the existing names, the file adds "Foo Sans", and that
                // name is returned.
                var before = privateFamilies.Select(f => f.Name).ToHashSet();
                LoadFile(dest);
                privateFamilies = collection.Families;
                var added = privateFamilies.Select(f => f.Name)
                                           .FirstOrDefault(n => !before.Contains(n));
                if (added != null) return added;
            }

            // already in the collection (re-adding): read the family anyway
            using var probe = new PrivateFontCollection();
            probe.AddFontFile(dest);
            return probe.Families.FirstOrDefault()?.Name;
        }

        /// <summary>A curated family and the short group label under it.</summary>
        public sealed record Choice(string Family, string Label);
    }
}
