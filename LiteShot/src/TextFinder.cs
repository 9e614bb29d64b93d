/*
 * Finds what was typed into the find bar among OCR'd words. Find matches the query, trimmed and
 * with its whitespace collapsed, case-insensitively against each line's words joined by single
 * spaces; every occurrence becomes the union of the words it touches. FindRelated falls back to
 * single words related in meaning, through RelatedWords. Rectangles are in the scanned crop's
 * coordinates, in reading order.
 */
namespace LiteShot;

/// <summary>Text search over recognised words.</summary>
internal static class TextFinder
{
    /// <summary>One rectangle per occurrence of <paramref name="query"/>: the union of the words it
    /// covers, or the one word it lies inside.</summary>
    public static List<RectangleF> Find(IReadOnlyList<IReadOnlyList<OcrWord>> lines, string query)
    {
        var found = new List<RectangleF>();
        // "  two   words " searches for "two words"; a blank query finds nothing.
        string q = string.Join(" ", query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (q.Length == 0) return found;
        foreach (var line in lines)
        {
            if (line.Count == 0) continue;
            // starts[i] is where word i begins in the joined line, as PersonalInfo.FindInLine does.
            var sb = new System.Text.StringBuilder();
            var starts = new int[line.Count];
            for (int i = 0; i < line.Count; i++)
            {
                if (i > 0) sb.Append(' ');
                starts[i] = sb.Length;
                sb.Append(line[i].Text);
            }
            string text = sb.ToString();
            // Each search resumes after the previous match, so occurrences never overlap.
            for (int at = text.IndexOf(q, StringComparison.OrdinalIgnoreCase);
                 at >= 0;
                 at = text.IndexOf(q, at + q.Length, StringComparison.OrdinalIgnoreCase))
            {
                int first = WordAt(starts, at), last = WordAt(starts, at + q.Length - 1);
                var box = line[first].Bounds;
                for (int k = first + 1; k <= last; k++) box = RectangleF.Union(box, line[k].Bounds);
                found.Add(box);
            }
        }
        return found;
    }

    /// <summary>The words related in meaning to <paramref name="query"/>; none when the word list is
    /// missing or the query gives no context.</summary>
    public static List<RectangleF> FindRelated(IReadOnlyList<IReadOnlyList<OcrWord>> lines, string query)
    {
        var related = RelatedWords.For(query);
        if (related is null) return [];
        return lines.SelectMany(line => line).Where(w => related(w.Text)).Select(w => w.Bounds).ToList();
    }

    private static int WordAt(int[] starts, int index)
    {
        int at = Array.BinarySearch(starts, index);
        // An offset inside a word or on the space after it is not found exactly; ~at - 1 is its word.
        return at >= 0 ? at : Math.Max(0, ~at - 1);
    }
}
