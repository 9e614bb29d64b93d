/*
 * Recognized words go from OcrService into per-line token spans, then into rectangles that
 * BlurAsync softens in place. Find scans one line at a time and grows a span from Match, a cue
 * word, or a following reporting verb. FromLayout reruns Find on every line, then adds column and
 * row spans that only show up across lines. Both produce (line, start, count) triples that Cover
 * turns into padded, clipped boxes. Token.From is the one place where raw OCR text becomes the
 * flags that every check reads, so all matching depends on its trimming and break rules.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using LiteShot.Overlay;

namespace LiteShot;

/// <summary>
/// Works out which recognized words are somebody's name.
/// </summary>
///
/// <remarks>
/// A name is established from the words themselves - first names and surnames from our lists,
/// titles, initials and particles joined onto them - and from its place: after a cue word, before
/// a reporting verb, or in a table column or row whose cells line up with a name already found.
/// </remarks>
static class NameFinder
{
    /// <summary>The name spans found in <paramref name="image"/>, in image coordinates.</summary>
    public static async Task<List<Rectangle>> FindAsync(Bitmap image)
    {
        // Each line is a list of OcrWord with text and float bounds; an empty page returns at
        // once, before any layout work.
        var lines = await OcrService.RecognizeWordsAsync(image).ConfigureAwait(false);
        if (lines.Count == 0)
            return [];

        var spans = new List<(int Line, int Start, int Count)>();
        for (var i = 0; i < lines.Count; i++)
            foreach (var (start, count) in Find(lines[i].Select(w => w.Text).ToList()))
                spans.Add((i, start, count));
        // Layout spans are added after the line spans; FromLayout drops only those wholly inside
        // an existing span, so two boxes here may overlap on the image.
        spans.AddRange(FromLayout(lines));

        var boxes = new List<Rectangle>();
        foreach (var (line, start, count) in spans)
        {
            var box = Cover(lines[line], start, count, image.Size);
            // Cover returns Empty when the clipped box is 2 pixels or less across, such as a span
            // almost wholly outside the image, and such boxes are not kept.
            if (!box.IsEmpty)
                boxes.Add(box);
        }
        return boxes;
    }

    /// <summary>
    /// The name box for the words [<paramref name="start"/>, <paramref name="start"/> +
    /// <paramref name="count"/>) of one line: their bounds joined, with a little room the glyphs
    /// do not fill, clipped to <paramref name="image"/>.
    /// </summary>
    public static Rectangle Cover(IReadOnlyList<OcrWord> line, int start, int count, Size image)
    {
        // Start must be a valid index and count at least 1; the union starts from the first word's
        // bounds and stretches over the rest of the span.
        var box = line[start].Bounds;
        for (var k = start + 1; k < start + count; k++)
            box = RectangleF.Union(box, line[k].Bounds);

        // Padding follows text height but never drops below 2 pixels: a 20-pixel-high box gets 4.4
        // on each side before rounding, and a 5-pixel one gets 2.
        var pad = MathF.Max(2, box.Height * 0.22f);
        var r = Rectangle.Intersect(
            Rectangle.Round(RectangleF.Inflate(box, pad, pad)),
            new Rectangle(Point.Empty, image));
        // A box narrower or shorter than 3 pixels after clipping counts as nothing, so callers
        // must check IsEmpty before using it.
        return r.Width > 2 && r.Height > 2 ? r : Rectangle.Empty;
    }

    /// <summary>
    /// Blurs the name spans in <paramref name="image"/> in place, returning how many were blurred.
    /// </summary>
    public static async Task<int> BlurAsync(Bitmap image)
    {
        var spans = await FindAsync(image).ConfigureAwait(false);
        if (spans.Count == 0)
            return 0;

        // The copy goes to every Draw call while drawing targets image, so each blur is given the
        // pixels as they were before any box was drawn.
        using var source = image.Clone(new Rectangle(Point.Empty, image.Size), image.PixelFormat);
        using var graphics = Graphics.FromImage(image);
        foreach (var span in spans)
            BlurFor(span).Draw(graphics, source);

        // This counts boxes after FindAsync dropped the empty ones, not distinct names in the
        // text.
        return spans.Count;
    }

    /// <summary>
    /// The blur used over a name's bounds <paramref name="r"/>: softened far past a drag blur,
    /// since a name should be gone, not merely smudged.
    /// </summary>
    public static BlurShape BlurFor(Rectangle r) => new()
    {
        A = r.Location,
        B = new PointF(r.Right, r.Bottom),
        Size = MathF.Max(3, r.Height * 0.32f),
    };

    /// <summary>
    /// The name spans in one line's words - (Start, Count) over positions - of the recognized
    /// names. Pure, so it can be tested without OCR or an image.
    /// </summary>
    public static List<(int Start, int Count)> Find(IReadOnlyList<string> words)
    {
        // Tokens are built once, so every rule below reads the same cleaned word, lower-case form
        // and break flags.
        var t = words.Select(Token.From).ToArray();
        var result = new List<(int, int)>();

        var i = 0;       // first word not yet passed over
        var from = 0;    // how far the previous span's run reached

        while (i < t.Length)
        {
            // Match is tried first; the cue and verb rules only run when it finds nothing at i.
            var length = Match(t, i);

            // A cue word ("Dear", "From") right before: the words after it are taken as a name.
            if (length == 0 && i > 0 && NameLists.Cues.Contains(t[i - 1].Lower)
                && !t[i - 1].BreaksAfter && IsPart(t[i]))
                length = Following(t, i, 3);

            // Name-shaped words before a reporting verb.
            if (length == 0)
                length = BeforeVerb(t, i);

            // A span found only by its place is dropped when every word of it is a plain word.
            if (length > 0 && Match(t, i) == 0 && t.Skip(i).Take(length).All(Plain))
                length = 0;

            // No span at i: step one word on; a skipped word can still join a later span through
            // the look-back below.
            if (length == 0)
            {
                i++;
                continue;
            }

            // Go back over up to two name words the span opens with, never past the last span.
            var start = i;
            // A listed first name already opens the name, so only other spans look back, and never
            // before from, so spans never overlap; a part-word just before i with no break after
            // it is taken in, at most two of them.
            if (!NameLists.FirstNames.Contains(t[i].Lower))
                while (start > from && i - start < 2 && IsPart(t[start - 1])
                    && !t[start - 1].BreaksAfter)
                    start--;

            // The count covers the looked-back words plus length; i then jumps past the span so
            // its words are not matched again.
            result.Add((start, i + length - start));
            i += length;
            from = i;
        }

        return result;
    }

    /// <summary>
    /// Words in <paramref name="t"/> starting at <paramref name="i"/> that make a name there,
    /// or 0 if none - the title word itself being the first when the span opens with one.
    /// </summary>
    private static int Match(Token[] t, int i)
    {
        var w = t[i];
        // A raw token made only of edge punctuation trims to an empty word, which can never start
        // a name.
        if (w.Word.Length == 0)
            return 0;

        // A title promises a name when a name word follows it.
        if (NameLists.Titles.Contains(w.Lower) && i + 1 < t.Length && !w.EndsWithComma
            && t[i + 1].IsNameWord)
            return 1 + Following(t, i + 1, 3);

        // From here the word itself must be name-shaped, and one right after a place word is not
        // matched from this position.
        if (!w.IsNameWord || i > 0 && NameLists.PlaceWords.Contains(t[i - 1].Lower))
            return 0;

        var firstName = NameLists.FirstNames.Contains(w.Lower);
        // Follows counts up to three later part-words or initials, plus particles and a suffix; a
        // break after the word ends the name on that word.
        var follows = w.BreaksAfter ? 0 : Following(t, i + 1, 3);

        // An all-caps first name followed by initials and then another all-caps word takes that
        // word as its surname too.
        if (firstName && w.AllCaps && !w.BreaksAfter)
        {
            // Example: listed all-caps first name, one initial, then an unlisted all-caps word.
            // Following stops at that word, since unlisted all-caps is not a name word, so follows
            // is 1; k passes the initial to i+2, which equals i+1+follows, and follows becomes 2
            // for a span of 3.
            var k = i + 1;
            while (k < i + 1 + follows && t[k].IsInitial && !t[k].BreaksAfter)
                k++;
            if (k == i + 1 + follows && k < t.Length && t[k].AllCaps && !NameLists.Stop.Contains(t[k].Lower))
                follows = k - i;
        }

        // A first name with more name words after it; an ambiguous one needs an initial or a
        // listed surname right after it.
        if (firstName && follows > 0 && (!NameLists.Ambiguous.Contains(w.Lower)
            || Initialed(t, i + 1) || NameLists.Surnames.Contains(t[i + 1].Lower)))
            return 1 + follows;

        // A first name standing alone, unless it is ambiguous or a stop word.
        if (firstName && !NameLists.Ambiguous.Contains(w.Lower) && !NameLists.Stop.Contains(w.Lower))
            return 1;

        // Every rule below needs a next word, and a stop word never opens one of them.
        if (NameLists.Stop.Contains(w.Lower) || i + 1 >= t.Length)
            return 0;

        var next = t[i + 1];

        // "Smith, John": listed surname first, then a comma and a first name.
        if (w.Word.Length > 2 && NameLists.Surnames.Contains(w.Lower) && w.EndsWithComma
            && next.IsNameWord && NameLists.FirstNames.Contains(next.Lower))
            return 2;

        // The comma case above has to come first: a trailing comma sets BreaksAfter, which returns
        // 0 here.
        if (w.BreaksAfter || !next.IsNameWord || NameLists.Stop.Contains(next.Lower))
            return 0;

        // A title-cased word that is not a plain word, before a listed surname.
        if (next.Word.Length > 2 && NameLists.Surnames.Contains(next.Lower) && w.Word.Length > 2
            && !w.AllCaps && !Plain(w))
            return 1 + Following(t, i + 1, 3);

        // A listed surname followed by a first name.
        if (w.Word.Length > 2 && NameLists.Surnames.Contains(w.Lower)
            && NameLists.FirstNames.Contains(next.Lower))
            return 1 + Following(t, i + 1, 3);

        return 0;
    }

    /// <summary>
    /// Words in <paramref name="t"/> from <paramref name="from"/> that join the name being
    /// taken: part-words and initials up to <paramref name="max"/>, name-linking particles
    /// ("van der") before a part-word, and a closing suffix.
    /// </summary>
    static int Following(Token[] t, int from, int max)
    {
        // Particles add to length but not to run, so max limits only the name words and initials
        // themselves.
        var length = 0;
        var run = 0;           // part-words and initials taken
        while (from + length < t.Length)
        {
            var w = t[from + length];

            // An initial with a break after it keeps the run going, while a part-word with one is
            // taken and then ends it.
            if (run < max && (w.IsInitial || IsPart(w)))
            {
                length++;
                run++;
                // A break after a name's own word is its end; an initial's dot is not.
                if (w.BreaksAfter && !w.IsInitial)
                    break;
                continue;
            }

            // With run at max, particles are refused, so a name already three words long takes no
            // more particles.
            var particle = Particles(t, from + length);
            if (particle > 0 && run < max)
            {
                length += particle;
                continue;
            }

            // Anything else stops the run; a suffix is the only word taken regardless of max.
            if (NameLists.Suffixes.Contains(w.Lower))
                length++;               // a suffix always ends a name
            break;
        }
        return length;
    }

    /// <summary>
    /// How many name-linking particles (at most two) stand at <paramref name="at"/> with a
    /// part-word after them, or 0.
    /// </summary>
    static int Particles(Token[] t, int at)
    {
        // At most two particles, none with a break after it, and they count only when a part-word
        // follows; a particle at the line's end gives 0.
        var count = 0;
        while (count < 2 && at + count < t.Length && NameLists.Particles.Contains(t[at + count].Lower)
            && !t[at + count].BreaksAfter)
            count++;
        return count > 0 && at + count < t.Length && IsPart(t[at + count]) ? count : 0;
    }

    /// <summary>Whether <paramref name="w"/> can be part of a name.</summary>
    static bool IsPart(Token w) => w.IsNameWord && !NameLists.Stop.Contains(w.Lower);

    /// <summary>
    /// Whether word <paramref name="k"/> is a name's initial: dotted, or a lone capital other
    /// than "I" with a part-word after it.
    /// </summary>
    static bool Initialed(Token[] t, int k) =>
        t[k].IsInitial && (t[k].Dotted || t[k].Word != "I" && k + 1 < t.Length && IsPart(t[k + 1]));

    /// <summary>Whether <paramref name="w"/> is an ordinary word and in neither name list.</summary>
    static bool Plain(Token w) =>
        NameLists.IsWord(w.Lower) && !NameLists.FirstNames.Contains(w.Lower)
        && !NameLists.Surnames.Contains(w.Lower);

    /// <summary>
    /// Up to three part-words from <paramref name="i"/> standing right before a reporting verb,
    /// or 0.
    /// </summary>
    static int BeforeVerb(Token[] t, int i)
    {
        var count = 0;
        // A part-word with a break after it stops the count without being counted, so a comma
        // between name and verb defeats this rule.
        while (count < 3 && i + count < t.Length && IsPart(t[i + count]) && !t[i + count].BreaksAfter)
            count++;
        // Two part-words then a listed verb give 2. With four part-words before the verb, the
        // count from i stops at three on a non-verb and gives 0; Find then retries at i+1, where
        // the last three reach the verb.
        return count < 1 || i + count >= t.Length || !NameLists.SaidVerbs.Contains(t[i + count].Lower)
            ? 0
            : count;
    }

    /// <summary>
    /// Name spans found from the page's layout rather than from single lines: columns under a
    /// header that reads as a name, and rows of cells lined up with names already found. Only
    /// spans not already covered by a known or added span are returned.
    /// </summary>
    public static List<(int Line, int Start, int Count)> FromLayout(
        IReadOnlyList<IReadOnlyList<OcrWord>> lines)
    {
        // Tokens run parallel to lines, so Column and Run read flags and bounds for the same word
        // position.
        var tokens = lines.Select(l => l.Select(w => Token.From(w.Text)).ToArray()).ToArray();

        // Known repeats the per-line pass, so layout rules can anchor on names already found and
        // skip returning them again.
        var known = new List<(int Line, int Start, int Count)>();
        for (var i = 0; i < lines.Count; i++)
            foreach (var (start, count) in Find(lines[i].Select(w => w.Text).ToList()))
                known.Add((i, start, count));
        var added = new List<(int Line, int Start, int Count)>();

        void Stage((int Line, int Start, int Count) span)
        {
            // Only containment in a single earlier span counts: a span that merely overlaps one,
            // or straddles two, is still added.
            if (!known.Concat(added).Any(k => k.Line == span.Line &&
                k.Start <= span.Start && span.Start + span.Count <= k.Start + k.Count))
                added.Add(span);
        }

        // Every header word that reads as a name is considered for a column.
        for (var hl = 0; hl < lines.Count; hl++)
            for (var hw = 0; hw < tokens[hl].Length; hw++)
                if (NameLists.NameHeaders.Contains(tokens[hl][hw].Lower)
                    && !tokens[hl][hw].BreaksAfter)
                    foreach (var span in Column(lines, tokens, hl, hw))
                        Stage(span);

        // ListRows also sees column spans, so a name column can anchor a row; its result passes
        // through Stage because it returns known cells too.
        foreach (var row in ListRows(lines, tokens, known.Concat(added).ToList()))
        {
            Stage(row);
        }

        // Only spans new to this pass are returned, since FindAsync already holds the per-line
        // ones.
        return added;
    }

    /// <summary>
    /// The column under the header word <paramref name="hw"/> of line <paramref name="hl"/>, as
    /// spans of name runs, or none when there is a word just above the header at its edge or
    /// fewer than two names run down under it.
    /// </summary>
    static List<(int Line, int Start, int Count)> Column(
        IReadOnlyList<IReadOnlyList<OcrWord>> lines,
        Token[][] tokens, int hl, int hw)
    {
        var header = lines[hl][hw].Bounds;
        // When the word before the header on its line is within 1.2 header heights, the column
        // edge moves to that word's left, so a two-word header aligns by its first word.
        var left = hw > 0 && lines[hl][hw].Bounds.Left - lines[hl][hw - 1].Bounds.Right < header.Height * 1.2f
            ? lines[hl][hw - 1].Bounds.Left
            : header.Left;
        // A word close above the header at the same edge means the header is not a column's top.
        var near = MathF.Max(0.8f * header.Height, 8);
        // With a 20-pixel header, near is 16: a word on another line whose left is within 16 of
        // the edge and whose bottom is less than 80 above the header's top cancels the column.
        if (lines.Where((l, i) => i != hl).SelectMany(l => l)
            .Any(w => Math.Abs(w.Bounds.Left - left) <= near &&
                w.Bounds.Bottom <= header.Top && header.Top - w.Bounds.Bottom < 4 * header.Height))
            return [];

        var below = new List<(int Line, int Word, RectangleF Bounds)>();
        for (var i = 0; i < lines.Count; i++)
        {
            if (i == hl)
                continue;
            for (var w = 0; w < lines[i].Count; w++)
            {
                // A cell carries at least two letters or digits.
                if (lines[i][w].Text.Count(char.IsLetterOrDigit) < 2)
                    continue;
                var bounds = lines[i][w].Bounds;
                // The first word below the header near its left edge is the line's cell; a line
                // whose first such word lies well right of the edge has none.
                var height = Math.Max(header.Height, bounds.Height);
                // With header and word both 20 high, height is 20: words left of edge minus 40 are
                // skipped, and the first word past edge plus 100 means the line has no cell.
                if (bounds.Top < header.Bottom || bounds.Left < left - 2 * height)
                    continue;
                if (bounds.Left > left + Math.Max(5 * height, 48))
                    break;
                // Both the accepted word and the too-far word end the scan, so each line gives at
                // most its leftmost qualifying word.
                below.Add((i, w, bounds));
                break;
            }
        }

        var spans = new List<(int, int, int)>();
        var lastTop = header.Top;
        var gap = 0f;
        var columnLeft = float.NaN;
        // Cells are walked top-down so each fall is measured from the cell above.
        foreach (var entry in below.OrderBy(c => c.Bounds.Top))
        {
            var (line, w, bounds) = entry;
            // Lines can sit level with each other, so falls smaller than half a cell's height are
            // skipped rather than ending the column.
            var fall = bounds.Top - lastTop;
            if (fall < bounds.Height * 0.5f)
                continue;                      // over or level with the last, not under it
            var height = Math.Max(header.Height, bounds.Height);
            // With height 20, the first cell may fall up to 120 below the header's top; after a 30
            // fall the limit becomes max(75, 60), so a cell 200 further down ends the column.
            if (fall > (gap == 0 ? 6 * height : Math.Max(2.5f * gap, 3 * height)))
                break;                         // too far below the last cell to be its column's
            // Once the first cell fixes the column's edge, a cell off that edge ends the column.
            if (!float.IsNaN(columnLeft) && Math.Abs(bounds.Left - columnLeft) > Math.Max(0.8f * height, 8))
                break;
            // ColumnLeft holds the first cell's left edge; later cells are measured against it, not
            // against the header.
            columnLeft = float.IsNaN(columnLeft) ? bounds.Left : columnLeft;

            // Gap keeps the largest fall so far, so one wide step loosens the limit for the rest
            // of the column.
            gap = MathF.Max(gap, fall);
            lastTop = bounds.Top;
            // A cell that is not a name still moves lastTop and gap on, so one odd cell does not
            // end the column; only name runs become spans.
            var run = Run(lines[line], tokens[line], w, inColumn: true);
            if (run > 0)
                spans.Add((line, w, run));
        }

        // A single name under a header is not taken as a column.
        return spans.Count < 2 ? [] : spans;
    }

    /// <summary>
    /// Rows of cells standing at a known name's left edge and height, evenly spaced down the
    /// page. Where enough of a row's cells are known names, its other cells that end cleanly are
    /// taken as names too.
    /// </summary>
    static List<(int Line, int Start, int Count)> ListRows(
        IReadOnlyList<IReadOnlyList<OcrWord>> lines, Token[][] tokens,
        List<(int Line, int Start, int Count)> known)
    {
        var results = new List<(int Line, int Start, int Count)>();
        foreach (var anchor in known)
        {
            // Each known span's first word is the anchor; its left edge and height define the
            // row's cells.
            var header = lines[anchor.Line][anchor.Start].Bounds;
            var cells = new List<(int Line, int Word, int Count, RectangleF Bounds)>();

            for (var l = 0; l < lines.Count; l++)
                for (var w = 0; w < lines[l].Count; w++)
                {
                    var bounds = lines[l][w].Bounds;
                    // A row's cells stand at the anchor's edge and are about its height.
                    if (Math.Abs(bounds.Left - header.Left) > header.Height * 0.6f)
                        continue;
                    // The first word at the anchor's edge decides the line: with anchor height 20,
                    // a word 12 high passes (difference 8, limit 8) but one 11 high gives the line
                    // no cell.
                    if (Math.Abs(bounds.Height - header.Height) > Math.Max(header.Height, bounds.Height) * 0.4f)
                        break;
                    var run = Run(lines[l], tokens[l], w, inColumn: false);
                    if (run <= 0)
                        break;
                    cells.Add((l, w, run, bounds));
                    break;
                }

            // Cells are sorted top-down so neighbour spacing can be measured.
            cells.Sort((x, y) => x.Bounds.Top.CompareTo(y.Bounds.Top));

            // The row runs up and down from the anchor's cell while the cells are no further
            // apart than 1.6 times the median spacing.
            var falls = cells.Zip(cells.Skip(1), (x, y) => y.Bounds.Top - x.Bounds.Top).OrderBy(g => g).ToList();
            // Fewer than three cells give fewer than two spacings, too few for a median.
            if (falls.Count < 2)
                continue;
            // Tops 100, 130, 160, 190, 400 give sorted falls 30, 30, 30, 210; gap is 30, the limit
            // 48, so a row through 130 covers 100 to 190 and leaves 400 out.
            var gap = falls[falls.Count / 2];
            // The anchor's cell is looked up by line only; if that line had no cell at the edge,
            // this anchor gives nothing.
            var at = cells.FindIndex(r => r.Line == anchor.Line);
            if (at < 0)
                continue;
            var first = at;
            var last = at;
            while (first > 0 && cells[first].Bounds.Top - cells[first - 1].Bounds.Top <= gap * 1.6f)
                first--;
            while (last < cells.Count - 1 && cells[last + 1].Bounds.Top - cells[last].Bounds.Top <= gap * 1.6f)
                last++;
            var row = cells.GetRange(first, last - first + 1);

            // Echoes marks a cell whose first word falls inside a known span on its line.
            bool Echoes((int, int, int, RectangleF) r) => known.Any(s => s.Line == r.Item1 &&
                s.Start <= r.Item2 && r.Item2 < s.Start + s.Count);
            // Named also admits cells that end cleanly; with the test below, a six-cell row with
            // two echoes passes (2 × 3 = 6) but a seven-cell row with two does not.
            bool Named((int, int, int, RectangleF) r) =>
                Echoes(r) || EndsAfter(lines[r.Item1], r.Item2 + r.Item3);

            // At least three cells, two or more of them known names and at least a third of the row.
            if (row.Count >= 3 && Enumerable.Count(row, Echoes) >= 2
                && Enumerable.Count(row, Echoes) * 3 >= row.Count)
                results.AddRange(row.Where(Named).Select(r => (r.Item1, r.Item2, r.Item3)));
        }
        // Results can repeat across anchors and include known spans; Stage in FromLayout filters
        // them.
        return results;
    }

    /// <summary>
    /// Whether the run ending before <paramref name="at"/> ends the line's words there: nothing
    /// but punctuation follows, or the next word stands more than one and a half heights away.
    /// </summary>
    static bool EndsAfter(IReadOnlyList<OcrWord> words, int at)
    {
        var last = at;
        // Words with fewer than two letters or digits are treated as punctuation and passed over.
        while (last < words.Count && words[last].Text.Count(char.IsLetterOrDigit) < 2)
            last++;
        if (last >= words.Count)
            return true;
        // At is one past the run's last word, so at - 1 is always a word of the run.
        var prev = words[at - 1].Bounds;
        // With that word 20 pixels high, the next real word must start more than 30 pixels after
        // its right edge.
        return words[last].Bounds.Left - prev.Right > prev.Height * 1.5f;
    }

    /// <summary>
    /// The name words running consecutively left to right from <paramref name="k"/>, and how
    /// many, or zero when word <paramref name="k"/> is not one. In a column a listed first name
    /// counts even when it is a stop word. The run stops at a wide gap, a break, or seven words.
    /// </summary>
    static int Run(IReadOnlyList<OcrWord> words, Token[] t, int k, bool inColumn)
    {
        // In a column, a listed first name that is also a stop word still counts, since a header
        // has vouched for the column.
        bool Part(Token w) => IsPart(w) || (inColumn && w.IsNameWord
            && NameLists.FirstNames.Contains(w.Lower));

        if (!Part(t[k]) || t[k].Word.Length < 2)
            return 0;

        var length = 1;
        // The previous word's break is checked before adding the next, so a comma or full stop
        // after a word ends the run there.
        while (k + length < t.Length && length < 7 && !t[k + length - 1].BreaksAfter)
        {
            var prev = words[k + length - 1].Bounds;
            // Gaps are measured from the previous word's right edge in units of its height: at 20
            // pixels high, a gap over 30 splits the cell.
            if (words[k + length].Bounds.Left - prev.Right > prev.Height * 1.5f)
                break;
            var w = t[k + length];

            if (Part(w) || w.IsInitial)
                length++;
            else
            {
                // Particles need a part-word after them, which is then taken on the next pass of
                // the loop.
                var particle = Particles(t, k + length);
                if (particle > 0)
                    length += particle;
                else if (NameLists.Suffixes.Contains(w.Lower))
                {
                    length++;
                    break;
                }
                else break;
            }
        }
        return length;
    }

    /// <summary>
    /// Token holds one OCR word's cleaned text and the flags the rules read; BreaksAfter and Dotted
    /// come from the raw end, so punctuation trimmed off Word still counts.
    /// </summary>
    readonly record struct Token(
        string Word, string Lower, bool IsNameWord, bool IsInitial,
        bool AllCaps, bool BreaksAfter, bool EndsWithComma, bool Dotted)
    {
        /// <summary>
        /// Characters that wrap a name without being part of it - straight and curly quotes,
        /// brackets, and the punctuation set either side of one.
        /// </summary>
        const string Edge = "\"'“”‘’()[]{}<>«»,.;:!?*•·|/\\";

        public static Token From(string raw)
        {
            // A dotted leader ends the word: cut at it and keep a single full stop.
            var split = raw.IndexOf("...", StringComparison.Ordinal);
            // A leader at position 0 is no cut, and then the single ellipsis character is tried;
            // "Smith....." becomes "Smith." and so breaks after.
            var cut = split > 0 ? split : raw.IndexOf('…');
            if (cut > 0)
                raw = raw[..cut] + ".";

            // Whitespace goes first so that edge characters behind it are reached; "(Smith),"
            // yields Smith.
            var word = raw.Trim().Trim(Edge.ToCharArray());

            // A genitive is the name's own, not the name.
            if (word.EndsWith("'s", StringComparison.OrdinalIgnoreCase)
                || word.EndsWith("’s", StringComparison.OrdinalIgnoreCase))
                word = word[..^2];
            // Trimmed keeps the raw punctuation that Word lost, so "Smith," reads as ending with a
            // comma.
            var trimmed = raw.TrimEnd();
            var comma = trimmed.EndsWith(',');
            // A full stop breaks only after a word longer than one character: "J." is an initial
            // that lets the name go on, while "Smith." ends it.
            var breaks = trimmed.Length > 0 && ",;:!?)|•".Contains(trimmed[^1]) ||
                trimmed.EndsWith('.') && word.Length > 1;
            var initial = word.Length == 1 && char.IsUpper(word[0]);
            // A name shape needs two or more characters of letters, apostrophes or hyphens, ending
            // in a letter, so "Smith2" fails.
            var shape = word.Length >= 2 && word.All(c =>
                char.IsLetter(c) || c is '\'' or '-' or '’') && char.IsLetter(word[^1]);
            var allCaps = shape && word.Where(char.IsLetter).All(char.IsUpper);
            var lower = word.ToLowerInvariant();

            // An all-caps word counts as a name word only when it is a listed name of three
            // letters or more.
            var name = (shape && char.IsUpper(word[0]))
                && (!allCaps || word.Length >= 3 &&
                    (NameLists.FirstNames.Contains(lower) ||
                     NameLists.Surnames.Contains(lower)));

            // Dotted is recorded apart from BreaksAfter, so Initialed can tell "J." from a bare
            // "J".
            return new Token(word, lower, name, initial, allCaps, breaks, comma,
                trimmed.EndsWith('.'));
        }
    }
}
