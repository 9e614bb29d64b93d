/*
 * Decides whether a word is related in meaning to a query, using a gzip-compressed word hierarchy
 * embedded in the assembly and loaded once through a Lazy on first use. For maps the query to its
 * senses and keeps only those deep enough in the hierarchy. It returns a cached predicate that
 * accepts a word when one of its senses is an asked sense, lies up to two steps above one, or has
 * an asked sense within Reach steps above it. Clean and Forms normalise both the query and
 * candidates: trimmed, lowercased, with simple plural endings tried.
 */
using System.Globalization;
using System.IO.Compression;

namespace LiteShot;

/// <summary>Words whose meaning the word you typed sits inside, found through a bundled word hierarchy:
/// the parent edges between senses and the senses each word can name.</summary>
internal static class RelatedWords
{
    /// <summary>Reads the bundled table: a header line, the sense count, one line of parent senses per sense,
    /// then a line before the words, each word against its senses.</summary>
    private static Table? Load()
    {
        using Stream? resource = typeof(RelatedWords).Assembly.GetManifestResourceStream("LiteShot.related-words.gz");
        if (resource is null)
            return null;
        using var data = new StreamReader(new GZipStream(resource, CompressionMode.Decompress));

        data.ReadLine();
        // The count line's first two characters are skipped before parsing. Exactly that many
        // parent lines must follow, and sense numbers elsewhere index into them.
        int count = int.Parse(data.ReadLine().AsSpan(2), NumberStyles.Integer);
        int[][] ancestors = new int[count][];
        for (int s = 0; s < count; s++)
            ancestors[s] = Numbers(data.ReadLine()!);

        data.ReadLine();
        var vocabulary = new Dictionary<string, int[]>(StringComparer.Ordinal);
        // Words are read until a blank line or the end of the stream. Each line is a word, a tab
        // and comma-separated sense numbers, and a repeated word keeps its last line.
        for (string? line = data.ReadLine(); !string.IsNullOrEmpty(line); line = data.ReadLine())
        {
            int tab = line.IndexOf('\t');
            vocabulary[line[..tab]] = Numbers(line[(tab + 1)..]);
        }
        return new Table(ancestors, vocabulary);
    }

    /// <summary>
    /// An empty string gives no numbers, so a sense with no parents is a root.
    /// </summary>
    private static int[] Numbers(string s) => s.Length == 0 ? [] : s.Split(',').Select(int.Parse).ToArray();

    /// <summary>A test for whether a word names one of the senses of what was typed, something within two
    /// steps above them, or something under them. Null when the table is missing or the query gives no
    /// context.</summary>
    public static Func<string, bool>? For(string query)
    {
        Table? t = table.Value;
        if (t is null || CatchAll.Contains(Clean(query)))
            return null;                              // a failed load, or a word with everything under it

        // A sense is kept only with at least four ancestors within 64 steps, so one with three
        // ancestors up to the root is dropped.
        int[] asked = Senses(t, query)
            .Where(s => Ancestors(t, s, 64).Count >= 4)
            .ToArray();                               // a sense near the top of the tree gives no context
        if (asked.Length == 0)
            return null;
        var asking = asked.ToHashSet();
        // Senses within two steps above the ones asked about count as related too.
        var broader = asked.SelectMany(s => Ancestors(t, s, 2).Keys).ToHashSet();

        var seen = new Dictionary<string, bool>(StringComparer.Ordinal);
        // The closure owns the seen cache, so each query gets its own cache and a repeated word
        // costs one lookup.
        return word =>
        {
            string key = Clean(word);
            if (key.Length < 2)
                return false;
            if (seen.TryGetValue(key, out bool cached))
                return cached;
            bool related = false;
            foreach (int sense in Senses(t, key))
            {
                // A sense passes if it is asked about, lies within two steps above one, or has an
                // asked sense among its ancestors within Reach steps, meaning it lies beneath it.
                if (!asking.Contains(sense) && !broader.Contains(sense)
                    && !Ancestors(t, sense, Reach).Keys.Any(asking.Contains))
                    continue;
                related = true;
                break;
            }
            return seen[key] = related;
        };
    }

    /// <summary>How many steps up from a candidate's sense the senses asked about are looked for.</summary>
    private const int Reach = 14;

    /// <summary>Words so general that everything sits under them; asking about one gives no context.</summary>
    private static readonly HashSet<string> CatchAll = new(StringComparer.Ordinal)
    {
        "thing", "things", "stuff", "object", "objects", "item", "items", "entity", "something",
        "anything", "everything", "matter", "part", "parts", "kind", "sort", "type", "way", "piece",
        "unit", "whole", "group", "set",
    };

    /// <summary>
    /// The first form found in the table wins, so "banks" uses its own entry if present and falls
    /// back to "bank" only otherwise; an unknown word has no senses.
    /// </summary>
    private static int[] Senses(Table t, string word) => Forms(Clean(word))
        .Select(form => t.Words.TryGetValue(form, out int[]? s) ? s : null)
        .OfType<int[]>()
        .FirstOrDefault() ?? [];

    /// <summary>A noun and its plural, which are the same thing as far as this is concerned: banks, flies,
    /// factories.</summary>
    private static IEnumerable<string> Forms(string w)
    {
        yield return w;
        // Candidates overlap: "flies" yields flies, fly, fli and flie, while the length checks
        // keep "gas" from being cut to "ga".
        if (w.EndsWith("ies") && w.Length > 4) yield return w[..^3] + "y";
        if (w.EndsWith("ves") && w.Length > 4) { yield return w[..^3] + "f"; yield return w[..^3] + "fe"; }
        if (w.EndsWith("es") && w.Length > 3) yield return w[..^2];
        if (w.EndsWith('s') && w.Length > 3) yield return w[..^1];
    }

    public static string Clean(string word)
    {
        // Strips non-letters from both ends and lowercases, so "(Bank)," becomes "bank" and a
        // string with no letters becomes empty.
        int a = 0, b = word.Length;
        while (a < b && !char.IsLetter(word[a])) a++;
        while (b > a && !char.IsLetter(word[b - 1])) b--;
        return word[a..b].ToLowerInvariant();
    }

    /// <summary>
    /// Walks up the parent edges breadth-first for at most depth levels, mapping each ancestor to
    /// the level where it was first reached, its shortest distance. TryAdd stops a shared ancestor
    /// from being expanded twice.
    /// </summary>
    private static Dictionary<int, int> Ancestors(Table t, int sense, int depth)
    {
        var depths = new Dictionary<int, int>();
        var frontier = new List<int> { sense };
        for (int level = 1; level <= depth && frontier.Count > 0; level++)
        {
            var next = new List<int>();
            foreach (int s in frontier)
                foreach (int a in t.Parents[s])
                    if (depths.TryAdd(a, level))
                        next.Add(a);
            frontier = next;
        }
        return depths;
    }

    /// <summary>
    /// Lazy runs Load once on first use and keeps a null result too, so a missing resource is not
    /// retried.
    /// </summary>
    private static readonly Lazy<Table?> table = new(Load);

    private sealed record Table(int[][] Parents, Dictionary<string, int[]> Words);
}
