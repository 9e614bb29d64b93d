/*
 * Finds places in a screenshot to blur and blurs them. FindAsync runs OCR once and passes each
 * recognised line to FindInLine, which matches patterns and typed keywords on the line's words
 * joined into one string and adds NameFinder's names. FindAsync then adds names spanning two lines
 * and, when asked, face rectangles, and drops near-duplicates. Word spans become pixel rectangles
 * through NameFinder.Cover. BlurAsync draws one BlurShape per result, reading pixels from an
 * untouched copy of the image.
 */
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using LiteShot.Overlay;

namespace LiteShot;

/// <summary>Finds personal information worth covering with a blur: faces, e-mail addresses, phone numbers,
/// card-like numbers, and the text you type. Text is found by OCR, so a match covers whole recognised words.</summary>
internal static class PersonalInfo
{
    /// <summary>
    /// The domain needs at least one dot and must end in two or more letters, so user@host alone
    /// does not match.
    /// </summary>
    private static readonly Regex Email = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}",
        RegexOptions.Compiled);

    // Seven or more digits, optionally led by a country code and split by spaces, dots or dashes.
    private static readonly Regex Phone = new(
        @"(?<![\w-]|\d\s)(?:\+?\d{1,3}[\s.-]?)?(?:\(\d{2,4}\)|\d{2,4})[\s.-]\d{3,4}[\s.-]\d{3,4}(?![\w-]|\s\d)",
        RegexOptions.Compiled);

    /// <summary>
    /// Three, two and four digits joined by dashes, not touching other digits, so part of a longer
    /// number is not taken.
    /// </summary>
    private static readonly Regex Ssn = new(@"(?<!\d)\d{3}-\d{2}-\d{4}(?!\d)", RegexOptions.Compiled);

    // Thirteen to nineteen digits, optionally split by spaces or dashes; a match only counts if it passes Luhn.
    private static readonly Regex CardLike = new(@"(?<!\d)(?:\d[ -]?){12,18}\d(?!\d)", RegexOptions.Compiled);

    /// <summary>
    /// The local Cover captures found and image, so every rule adds straight into the one result
    /// list; an empty rectangle from NameFinder.Cover is skipped.
    /// </summary>
    public static async Task<List<Redaction>> FindAsync(Bitmap image, IReadOnlyList<string> keywords, bool faces)
    {
        List<Redaction> found = [];
        List<List<OcrWord>> lines = await OcrService.RecognizeWordsAsync(image).ConfigureAwait(false);
        foreach (var line in lines)
        {
            List<string> words = line.Select(w => w.Text).ToList();
            foreach ((int start, int count) in FindInLine(words, keywords))
                Cover(line, start, count);
        }
        // A name that spans two lines, which the per-line scan cannot connect.
        foreach ((int line, int start, int count) in NameFinder.FromLayout(lines))
            Cover(lines[line], start, count);
        if (faces)
            try
            {
                foreach (Rectangle face in await FaceFinder.FindAsync(image).ConfigureAwait(false))
                    found.Add(new Redaction(face, true));
            }
            catch
            {
                // An unreadable face detector is not a reason to skip the rest.
            }
        return Distinct(found);

        void Cover(IReadOnlyList<OcrWord> line, int start, int count)
        {
            Rectangle area = NameFinder.Cover(line, start, count, image.Size);
            if (!area.IsEmpty)
                found.Add(new Redaction(area, false));
        }
    }

    /// <summary>Every span of words in one line that should be hidden. A span covers the whole match even
    /// when it crosses a word boundary, so the blur hides the end of a word and not just its start.</summary>
    public static List<(int Start, int Count)> FindInLine(IReadOnlyList<string> words, IReadOnlyList<string> keywords)
    {
        // Names come first in the same span list as pattern and keyword matches; an empty line
        // returns only those.
        var spans = new List<(int Start, int Count)>(NameFinder.Find(words));
        if (words.Count == 0)
            return spans;
        var sb = new System.Text.StringBuilder();
        // Words are joined with single spaces and starts[i] records where word i begins, so
        // character matches map back to word indexes. For "call", "555", "0199" the line is "call
        // 555 0199" and starts is [0, 5, 9].
        var starts = new int[words.Count];
        for (int i = 0; i < words.Count; i++)
        {
            if (i > 0)
                sb.Append(' ');
            starts[i] = sb.Length;
            sb.Append(words[i]);
        }
        string line = sb.ToString();

        void Span(int index, int length)
        {
            // A match at offset 5 of length 8 ends at 12, so first is 1, last is 2 and the span is
            // (1, 2).
            int first = WordAt(starts, index);
            int last = WordAt(starts, index + length - 1);
            spans.Add((first, last - first + 1));
        }

        foreach (Match m in Email.Matches(line))
            Span(m.Index, m.Length);
        foreach (Match m in Phone.Matches(line))
        {
            int digits = Digits(m.Value);
            if (digits >= 7 && digits <= 15)
                Span(m.Index, m.Length);
        }
        foreach (Match m in Ssn.Matches(line))
            Span(m.Index, m.Length);
        // Only 13 to 19 digit runs passing Luhn count, which rejects about nine in ten arbitrary
        // digit runs.
        foreach (Match m in CardLike.Matches(line))
            if (Luhn(m.Value))
                Span(m.Index, m.Length);

        foreach (string keyword in keywords)
        {
            // Keywords shorter than two characters after trimming are ignored. Matching ignores
            // case, and each search resumes after the previous match, so overlapping occurrences
            // are not reported.
            string k = keyword.Trim();
            if (k.Length < 2)
                continue;
            for (int at = line.IndexOf(k, StringComparison.OrdinalIgnoreCase);
                 at >= 0;
                 at = line.IndexOf(k, at + k.Length, StringComparison.OrdinalIgnoreCase))
                Span(at, k.Length);
        }
        return spans;
    }

    /// <summary>Blurs everything found and returns how many places were covered.</summary>
    public static async Task<int> BlurAsync(Bitmap image, IReadOnlyList<string> keywords)
    {
        List<Redaction> found = await FindAsync(image, keywords, faces: true).ConfigureAwait(false);
        if (found.Count == 0)
            return 0;

        // Graphics.DrawImage forbids drawing a bitmap back onto itself, and a blur has to read its own
        // pixels to work out what to put instead.
        using var source = image.Clone(new Rectangle(Point.Empty, image.Size), image.PixelFormat);
        using var g = Graphics.FromImage(image);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Every shape reads from the copy, so where blurs overlap a later one never picks up an
        // earlier one's result.
        foreach (Redaction r in found)
            BlurFor(r).Draw(g, source);
        return found.Count;
    }

    /// <summary>The blur for one place that should be hidden: a rectangle sized to the text height for a
    /// word, an oval for a face.</summary>
    public static BlurShape BlurFor(Redaction r)
    {
        // Size follows the text height with a floor of 3: a 20-pixel-high word gets 6.4, a 5-pixel
        // one gets 3.
        if (!r.Face)
            return new BlurShape { A = r.Area.Location, B = new PointF(r.Area.Right, r.Area.Bottom), Size = Math.Max(3f, r.Area.Height * .32f), Auto = true };
        return new BlurShape { A = r.Area.Location, B = new PointF(r.Area.Right, r.Area.Bottom), Oval = true, Size = 20f, Auto = true };
    }

    private static int WordAt(int[] starts, int index)
    {
        int at = Array.BinarySearch(starts, index);
        // An offset inside a word or on the space after it is not found exactly; ~at is the first
        // start beyond it, so ~at - 1 is the word it belongs to.
        return at >= 0 ? at : Math.Max(0, ~at - 1);
    }

    private static int Digits(string s) => s.Count(char.IsDigit);

    /// <summary>
    /// Separators are ignored. Going from the rightmost digit, every second digit is doubled, and a
    /// result over 9 is reduced by 9, so a doubled 8 counts as 7. The total must be a multiple of
    /// 10.
    /// </summary>
    private static bool Luhn(string s)
    {
        int[] digits = s.Where(char.IsDigit).Select(c => c - '0').ToArray();
        if (digits.Length is < 13 or > 19)
            return false;
        int sum = 0;
        for (int i = 0; i < digits.Length; i++)
        {
            int d = digits[^(i + 1)];
            if (i % 2 == 1)
            {
                d *= 2;
                if (d > 9)
                    d -= 9;
            }
            sum += d;
        }
        return sum % 10 == 0;
    }

    /// <summary>Drops any place that is mostly covered by a larger one of the same kind already kept.</summary>
    private static List<Redaction> Distinct(List<Redaction> all)
    {
        List<Redaction> kept = [];
        // Largest first, so each rectangle is tested against bigger ones already kept. It is
        // dropped when one of the same kind overlaps at least 85% of its own area, so faces and
        // text never remove each other.
        foreach (var r in all.OrderByDescending(x => x.Area.Width * x.Area.Height))
            if (!kept.Any(k => k.Face == r.Face
                               && Rectangle.Intersect(k.Area, r.Area) is var overlap && overlap.Width * overlap.Height >= .85 * r.Area.Width * r.Area.Height))
                kept.Add(r);
        return kept;
    }
}

/// <summary>A place to hide, in image coordinates: recognised text, or a face (blurred as an oval).</summary>
internal sealed record Redaction(Rectangle Area, bool Face);
