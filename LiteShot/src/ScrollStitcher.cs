/*
 * Joins successive frames of a scrolling screen capture into one tall bitmap. The first Add fixes
 * the frame width, the kept height and an ignored right margin, and every later Add reads the
 * frame's pixels, hashes each row over a chosen set of columns, and strips off the rows that match
 * at the same place at top and bottom. It then searches for the upward shift at which the new
 * frame's rows line up with the previous frame's. The changing band and its columns are measured
 * once, on the first frame pair that moves, and are reused after the first accepted shift. Each
 * accepted frame is stored as a strip of new rows with its shift, and Compose lays out the first
 * frame, the strips and the final footer before filling the side columns below.
 */
using System.Runtime.InteropServices;

namespace LiteShot;

/// <summary>
/// Joins the frames of a scrolling capture into one tall, seamless image.
/// </summary>
/// <remarks>
/// The full design lives in <c>docs/scroll-capture.md</c>; the short version is
/// that this works in <i>content</i> space and only ever asks how two adjacent
/// frames overlap. So it behaves the same for keyboard scrolling, wheel
/// scrolling, and content that is already in motion when the capture starts.
/// </remarks>
internal sealed class ScrollStitcher
{
    /// <summary>
    /// Counted against the rows left between the unchanged top and bottom; with fewer than 8 moving
    /// rows Add returns Same without searching for a shift.
    /// </summary>
    const int MinMovingRows = 8;             // a change smaller than this is the cursor, not a scroll
    /// <summary>
    /// The ratio FindShift requires of matching rows to compared rows: a shift scoring 0.85 passes,
    /// one scoring 0.84 is skipped.
    /// </summary>
    const float MinMatch = 0.85f;            // how much of the overlap has to agree
    const int MinMatchedRows = 6;            // ...and how many rows after a rejected overlap
    const int ChangedShare = 40;             // a column moved in at least 1/40th of the changed band
    /// <summary>
    /// Scrolling keeps a column only if its pixels differ from the row above more than 6 times;
    /// Busy uses the same count.
    /// </summary>
    const int MinDetail = 6;                 // content columns, not a scrollbar's stationary edges

    /// <summary>The most tall a generated image may grow before scrolling stops.</summary>
    public const int DefaultMaxHeight = 30_000;

    readonly int maxHeight;
    int width, height;        // of a frame, as kept
    /// <summary>
    /// On frames at least 200 wide this is width / 10 capped at 32: 1000 wide gives 32, 250 gives
    /// 25. These columns are left out of every comparison and out of the bottom extension in
    /// Compose.
    /// </summary>
    int ignoreRight;          // a scrollbar sits on a white page and drifts with the content
    int[] first;             // the whole first frame: headers, footers, the page itself
    int[] previous;          // the last frame added, matched to
    int[] cols = [];         // the columns good overlaps agree on
    bool colsKnown;          // ...measured, rather than the whole frame (may stay empty)
    int bandLo, bandHi;      // the changing band the columns were taken from
    /// <summary>
    /// One entry per accepted frame: its rows from at down, the shift found, and how many rows
    /// count towards Height, which is less than shift only once the cap is reached.
    /// </summary>
    readonly List<(int[] pixels, int at, int shift, int height)> strips = [];
    /// <summary>
    /// The smallest unchanged bottom seen over all accepted frames; int.MaxValue means none were
    /// accepted yet, which Footer reports as 0.
    /// </summary>
    int footer = int.MaxValue;

    /// <param name="maxHeight">
    /// Where to stop. 30 000 rather than something larger because generating a
    /// bitmap can allocate two such buffers.
    /// </param>
    public ScrollStitcher(int maxHeight = DefaultMaxHeight) => this.maxHeight = maxHeight;

    // ------------------------------------------------------------------ state

    public int MaxHeight => maxHeight;
    /// <summary>
    /// The first frame is not stored in strips, hence the + 1.
    /// </summary>
    public int Frames => first is null ? 0 : strips.Count + 1;
    public int Height => first is null ? 0 : Math.Min(maxHeight, height + strips.Sum(s => s.height));

    /// <summary>How far the last frame scrolled, in rows.</summary>
    public int LastShift { get; private set; }

    /// <summary>Rows at the top of every frame that never moved and never changed.</summary>
    public int Header { get; private set; }

    /// <summary>Rows at the bottom of every frame that never moved and never changed.</summary>
    public int Footer => footer == int.MaxValue ? 0 : footer;

    // -------------------------------------------------------------------- Add

    /// <summary>
    /// Adds a frame of the same size as the first. Its top rows, as many as the
    /// first frame kept, count as content; anything below that is discarded.
    /// </summary>
    /// <param name="expectedShift">
    /// How far the page should have moved, if known (the wheel was turned, the
    /// page moved the keyboard selection) — it decides between shifts that fit
    /// equally well, which matters once content is repeated.
    /// </param>
    public StitchStep Add(Bitmap frame, int expectedShift = 0)
    {
        // The first frame only sets up state: the size, the ignored margin, a band spanning every
        // compared column, and first and previous pointing at the same rows.
        if (first is null)
        {
            width = frame.Width;
            // A first frame taller than maxHeight keeps only its top maxHeight rows and returns
            // Full at once.
            height = Math.Min(frame.Height, maxHeight);
            ignoreRight = width >= 200 ? Math.Min(width / 10, 32) : 0;
            cols = Enumerable.Range(0, width - ignoreRight).ToArray();
            bandLo = 0; bandHi = width - ignoreRight;
            first = previous = ReadRows(frame, 0, height);
            return height < frame.Height ? StitchStep.Full : StitchStep.Added;
        }

        // Frames taller than the first are accepted; only their top height rows are read.
        if (frame.Width != width || frame.Height < height)
            throw new ArgumentException("Every frame must be the size of the first.");
        // Once the cap is reached, further frames are not even read.
        if (Height >= maxHeight) return StitchStep.Full;

        var pixels = ReadRows(frame, 0, height);

        var columns = cols;
        var before = Print(previous, columns);
        var after = Print(pixels, columns);
        // Rows whose hashes are equal at the same position, counted from the top and from the
        // bottom, are the part that did not move.
        var (overTop, overBottom) = Unchanged(before, after);
        // E.g. height 800 with 790 unchanged rows leaves 10 moving rows and goes on; 795 unchanged
        // leaves 5 and is reported as Same.
        if (height - overTop - overBottom < MinMovingRows)
            return StitchStep.Same;

        // The band and the columns with it. Which columns changed depends on how
        // far the page moved relative to the page's own content, so they can be
        // picked from a single pair of frames — and on either side of the scroll
        // origin the same motion changes a different set. Narrowing in that case
        // throws the overlap away (right detecting a scroll, left placing it
        // blind), so both stay fixed until an overlap confirms them.
        var (lo, hi) = (bandLo, bandHi);
        // Only true until the first accepted shift; after that every frame is compared over the
        // committed columns and band.
        if (!colsKnown)
        {
            (columns, lo, hi) = Scrolling(previous, pixels, overTop, height - overBottom);
            // An empty band means no column changed in enough rows.
            if (hi <= lo) return StitchStep.Same; // it rearranged a header or a footer, not a page
            // If the band has no column with enough detail, every column of the band is compared
            // instead.
            if (columns.Length == 0) columns = Enumerable.Range(lo, hi - lo).ToArray();
            // Rehashed over the narrowed columns, because the unchanged top and bottom can reach
            // further when fewer columns are compared.
            before = Print(previous, columns);
            after = Print(pixels, columns);
            (overTop, overBottom) = Unchanged(before, after);
            if (height - overTop - overBottom < MinMovingRows) return StitchStep.Same;
        }

        // Only the moving rows between the unchanged top and bottom are searched.
        int shift = FindShift(before, after, overTop, height - overBottom, expectedShift);
        // A result of 0 means no shift met both MinMatchedRows and MinMatch.
        if (shift <= 0) return StitchStep.Lost;

        // Committed only after a shift is found, so a frame that is lost never narrows the
        // columns.
        cols = columns;
        colsKnown = true;
        bandLo = lo; bandHi = hi;
        // One scroll doesn't make a whole image; a narrow page re-scrolls the
        // background under what's on top of it, and the furthest movement is
        // what the image was lost to.
        Header = strips.Count == 0 ? overTop : Math.Min(Header, overTop);
        // The footer can only shrink, so later strips take in more rows above it.
        footer = Math.Min(footer, overBottom);
        // New content begins shift rows above the footer: height 800, footer 50 and shift 120 give
        // newFrom 630, and rows 630 to 799 are stored, covering the 120 new rows and the footer.
        int newFrom = Math.Max(0, height - footer - shift);
        // Cuts the last strip so that Height never passes maxHeight; kept < shift means the cap
        // has been reached.
        int kept = Math.Min(shift, maxHeight - Height);
        var rows = new int[(height - newFrom) * width];
        Array.Copy(pixels, newFrom * width, rows, 0, rows.Length);
        strips.Add((rows, newFrom, shift, kept));
        // The next frame is matched against this one, not against the first.
        previous = pixels;
        LastShift = shift;
        return kept >= shift && Height < maxHeight ? StitchStep.Added : StitchStep.Full;
    }

    /// <summary>
    /// The shift under which <c>b[y] == a[y + shift]</c> for most of the rows
    /// the two share. <i>a</i> is the earlier frame, <i>b</i> the later one.
    /// </summary>
    /// <remarks>
    /// A later shift only displaces an earlier one by matching clearly better,
    /// so a repeated pattern one period away never displaces one that lines up.
    /// With an expected shift, near-equal matches go to the one nearest it.
    /// </remarks>
    static int FindShift(RowPrint a, RowPrint b, int lo, int hi, int expected)
    {
        // best stays 0 when no shift qualifies, which Add reads as Lost.
        int best = 0, bestMatched = 0;
        float bestMatch = 0;

        // Larger shifts compare fewer rows; the largest tried, hi - lo - 1, compares a single row,
        // so it can never reach the six matched rows it needs.
        for (int shift = 1; shift < hi - lo; shift++)
        {
            int matched = 0, compared = 0;
            // Row y of the later frame is compared with row y + shift of the earlier one, so
            // content moves up by shift rows.
            for (int y = lo; y < hi - shift; y++)
            {
                // A row of a colour common to both frames says nothing about
                // where this overlap starts.
                if (b.Flat[y] && a.Flat[y + shift]) continue;
                // This counts every compared row; the ratio below is taken over this count.
                compared++;
                if (b.Hashes[y] == a.Hashes[y + shift]) matched++;
            }
            // A shift with fewer than 6 matching rows is ignored however high its ratio, so a tiny
            // overlap at a large shift cannot win.
            if (matched < MinMatchedRows) continue;
            // Here compared is at least matched, which is at least 6, so the division is never by
            // zero.
            var match = (float)matched / compared;
            if (match < MinMatch) continue;

            // The first qualifying shift always wins. With an expected shift, a score within 0.02
            // of the best goes to whichever shift is nearer the expected one; otherwise a new
            // score must beat the best by more than 0.0001, with more matched rows breaking a tie.
            // E.g. expected 100, best 40 at 0.97 and shift 100 at 0.96: within 0.02 and nearer, so
            // 100 replaces it.
            bool better = best == 0
                || (expected > 0 && Math.Abs(match - bestMatch) < 0.02f
                    ? Math.Abs(shift - expected) < Math.Abs(best - expected)
                    : match > bestMatch + 0.0001f || (Math.Abs(match - bestMatch) <= 0.0001f && matched > bestMatched));
            if (better) { best = shift; bestMatch = match; bestMatched = matched; }
        }
        return best;
    }

    /// <summary>
    /// One hash and one flatness flag per row, but only over the columns the
    /// overlap test compares — reading the whole width of a frame to compare
    /// forty columns of two is most of what a scroll step costs.
    /// </summary>
    RowPrint Print(int[] pixels, int[] columns)
    {
        // Every row of the kept height is hashed, because Unchanged walks inward from both ends.
        var hashes = new ulong[height];
        var flat = new bool[height];
        for (int y = 0; y < height; y++)
        {
            int at = y * width;
            // FNV-1a, 64-bit offset basis and prime, folding in each pixel's 32 bits as a whole.
            ulong h = 14695981039346656037;
            bool same = true;
            // Flatness is measured against the row's first compared pixel, so columns must not be
            // empty; Add replaces an empty column set with the whole band.
            int firstPixel = pixels[at + columns[0]];
            foreach (int x in columns) { int p = pixels[at + x]; h = (h ^ (uint)p) * 1099511628211; same &= p == firstPixel; }
            hashes[y] = h;
            flat[y] = same;
        }
        return new RowPrint(hashes, flat);
    }

    (int top, int bottom) Unchanged(RowPrint a, RowPrint b)
    {
        // The two runs never overlap: bottom stops at height - top, so identical frames give top =
        // height and bottom = 0.
        int top = 0, bottom = 0;
        while (top < height && a.Hashes[top] == b.Hashes[top]) top++;
        while (bottom < height - top && a.Hashes[height - 1 - bottom] == b.Hashes[height - 1 - bottom]) bottom++;
        return (top, bottom);
    }

    /// <summary>
    /// Of the columns that changed in the changed band, which ones change as
    /// content rather than staying still as a scrollbar, and the columns in
    /// between. Distinguished by variety:
    /// a scrollbar's two edges are a handful of colours each, so the test is
    /// whether a column's content changes from row to row.
    /// </summary>
    /// <remarks>
    /// The band's extent spreads over every neighbouring column that changed at
    /// all, not just the ones that changed enough.
    /// </remarks>
    (int[] cols, int lo, int hi) Scrolling(int[] a, int[] b, int lo, int hi)
    {
        // Works on raw pixels of every column left of the ignored margin, not on hashes.
        int n = width - ignoreRight;
        var changed = new int[n];
        var detail = new int[n];
        for (int y = lo; y < hi; y++)
        {
            int at = y * width;
            for (int x = 0; x < n; x++)
            {
                // changed counts rows where the two frames differ in this column; detail counts
                // rows where either frame differs from its own row above.
                if (a[at + x] != b[at + x]) changed[x]++;
                // Only within the band: the row above it belongs to the part
                // that didn't change.
                if (y > lo)
                {
                    if (a[at + x] != a[at - width + x] || b[at + x] != b[at - width + x]) detail[x]++;
                }
            }
        }

        // The threshold grows with the band: 800 moving rows need 800 / 40 = 20 changed rows,
        // while 200 rows fall back to the floor of 8.
        int need = Math.Max(MinMovingRows, (hi - lo) / ChangedShare);
        int first = Array.FindIndex(changed, c => c >= need);
        int last = Array.FindLastIndex(changed, c => c >= need);
        // No column changed enough: lo == hi == 0, which Add reports as Same.
        if (first < 0) return (Array.Empty<int>(), 0, 0);
        while (first > 0 && changed[first - 1] > 0) first--;
        while (last < n - 1 && changed[last + 1] > 0) last++;

        // The band is widened over every adjacent column that changed at all, but only columns
        // that changed enough and have detail are compared; the returned hi is exclusive.
        return (Enumerable.Range(first, last - first + 1)
                    .Where(x => changed[x] >= need && detail[x] > MinDetail).ToArray(),
                first, last + 1);
    }

    /// <summary>True if any column in the range changes colour often down the first frame.</summary>
    bool Busy(int from, int to, int bottom)
    {
        for (int x = from; x < to; x++)
        {
            int transitions = 0;
            // Starts below Header so that header rows don't count; Compose passes height - footer
            // as bottom.
            for (int y = Header + 1; y < bottom; y++)
                if (first[y * width + x] != first[(y - 1) * width + x] && ++transitions > MinDetail) return true;
        }
        return false;
    }

    /// <summary>
    /// The column's most common colour below the header in the first frame,
    /// taken as its real background.
    /// </summary>
    int Background(int x, int bottom)
    {
        // Counts the colours of column x in the first frame from Header down to bottom.
        var colors = new Dictionary<int, int>();
        for (int y = Header; y < bottom; y++)
            colors[first[y * width + x]] = colors.GetValueOrDefault(first[y * width + x]) + 1;
        // With Header at or below bottom there is nothing to count, and the column's top pixel is
        // used.
        return colors.Count == 0 ? first[x] : colors.MaxBy(kv => kv.Value).Key;
    }

    static int[] ReadRows(Bitmap bitmap, int fromRow, int rows)
    {
        int width = bitmap.Width;
        var pixels = new int[width * rows];
        // Locking as Format32bppArgb converts any source format, so each int read is one ARGB
        // pixel.
        var data = bitmap.LockBits(new Rectangle(0, fromRow, width, rows),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            for (int y = 0; y < rows; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * width, width);
        }
        finally { bitmap.UnlockBits(data); }
        return pixels;
    }

    /// <summary>
    /// True if the two frames are the same picture. A scroll long enough to pass
    /// the overlap test scores a perfect match at a shift the separator produced,
    /// so the control asks this before counting one as progress — that is the
    /// only thing that distinguishes a page that can't move from one that moved
    /// too far to see.
    /// </summary>
    public static bool SamePixels(Bitmap a, Bitmap b)
    {
        // Both images are read in full as 32-bit ARGB and compared pixel by pixel.
        if (a.Size != b.Size) return false;
        var pixelsA = ReadRows(a, 0, a.Height);
        var pixelsB = ReadRows(b, 0, b.Height);
        return pixelsA.AsSpan().SequenceEqual(pixelsB);
    }

    /// <summary>The generated image. Throws if no frame was added.</summary>
    public Bitmap Compose()
    {
        if (first is null) throw new InvalidOperationException("No frames were added.");

        // This local shadows the field and is 0 when no shift was ever accepted.
        int footer = Footer;
        int total = Height;
        var result = new Bitmap(width, total, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        result.SetResolution(96, 96);

        // Two devices disagreeing about the stride is the classic way this bug
        // corrupts an image, so it's the only thing that writes the bits.
        var data = result.LockBits(new Rectangle(0, 0, width, total),
            System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // y is the next output row; CopyRows advances it and stops once total rows are
            // written, which trims the last strip at the cap.
            int y = 0;
            void CopyRows(int[] source, int fromRow, int rows) {
                for (int r = 0; r < rows && y < total; r++)
                    Marshal.Copy(source, (fromRow + r) * width,
                        data.Scan0 + y++ * data.Stride, width);
            }

            // The first frame down to the footer.
            CopyRows(first, 0, height - footer);
            // A strip's stored rows begin at frame row at; skipping height - footer - shift - at
            // of them reaches its new rows. With at 630, height 800, footer 50 and shift 120 the
            // copy starts at strip row 0, frame row 630.
            foreach (var (pixels, at, shift, rows) in strips) CopyRows(pixels, height - footer - shift - at, rows);
            // The footer comes from the last accepted frame, so it shows the final state; with no
            // strips it comes from the first frame.
            if (strips.Count == 0) CopyRows(first, height - footer, footer);
            else CopyRows(strips[^1].pixels, height - footer - strips[^1].at, footer);

            // Where the page stopped scrolling before the window moved on, the
            // bottom bands end in whatever was above them — a box that scrolled
            // with it, or a column that stopped at the page's own height — and
            // that stays at the very bottom of the image however far the page
            // goes. The window's sticky columns are exact; the rest of the
            // bottom rows are extended from the background below what they got.
            int columns = width - ignoreRight;
            // Side columns are rewritten only when the first frame shows detail there; plain side
            // columns keep what was copied.
            bool busyLeft = Busy(0, bandLo, height - footer);
            bool busyRight = Busy(bandHi, columns, height - footer);
            var extension = new int[width];
            // Columns inside the band stay 0 in extension and are never written, since only the
            // ranges before bandLo and from bandHi on are copied.
            for (int x = 0; x < columns; x++)
                if ((busyLeft && x < bandLo) || (busyRight && x >= bandHi)) extension[x] = Background(x, height - footer);

            // The rows between the first frame's body and the footer, which are the rows the
            // strips added.
            for (int at = height - footer; at < total - footer; at++)
            {
                if (busyLeft) Marshal.Copy(extension, 0, data.Scan0 + at * data.Stride, bandLo);
                // Byte offset bandHi * 4, because each pixel takes 4 bytes in this format.
                if (busyRight) Marshal.Copy(extension, bandHi, data.Scan0 + at * data.Stride + bandHi * 4, columns - bandHi);
            }
        }
        finally { result.UnlockBits(data); }
        return result;
    }

    /// <summary>
    /// Per-row hash and flatness of one frame, over the columns the overlap test
    /// compares. <c>Flat</c> is only ever used to <i>reject</i> agreement.
    /// </summary>
    readonly record struct RowPrint(ulong[] Hashes, bool[] Flat);
}

/// <summary>
/// Returned by Add; Same and Lost leave the stitcher's state unchanged.
/// </summary>
public enum StitchStep
{
    /// <summary>A frame was joined on.</summary>
    Added,
    /// <summary>The frame was the same picture as the last: the scroll reached the end.</summary>
    Same,
    /// <summary>It moved too fast or the content has nothing to match against.</summary>
    Lost,
    /// <summary>Enough has been captured.</summary>
    Full,
}
