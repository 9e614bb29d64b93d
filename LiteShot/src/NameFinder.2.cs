namespace LiteShot;

/// <summary>
/// Finds person names in an OCR'd capture and knows how to pixelate them.
/// Works per text line: "First Last", "Title First Last" and "Last, First" forms
/// are caught. This is for fast manual redaction, not a forensic sweep.
/// </summary>
internal static class NameFinder
{
	/// <summary>The pixelate rects for every name in the image.</summary>
	public static async Task<List<Rectangle>> FindAsync(Bitmap image)
	{
		List<List<OcrWord>> lines = await OcrService.RecognizeWordsAsync(image).ConfigureAwait(false);
		List<Rectangle> hits = [];
		var bounds = new Rectangle(Point.Empty, image.Size);
		foreach (List<OcrWord> line in lines)
		{
			var tokens = line.Select(w => w.Text).ToList();
			foreach ((int start, int count) in Find(tokens))
			{
				RectangleF r = line[start].Bounds;
				// A span covers its words' boxes joined into one rectangle.
				for (int k = start + 1; k < start + count; k++) r = RectangleF.Union(r, line[k].Bounds);
				// The padding scales with text height and is at least 2 px, so ascenders and
				// descenders stay inside the blur.
				float pad = Math.Max(2, r.Height * 0.22f);
				// The padding is clipped to the image. Slivers of 2 px or less after clipping are
				// dropped.
				Rectangle padded = Rectangle.Intersect(Rectangle.Round(RectangleF.Inflate(r, pad, pad)), bounds);
				if (padded.Width > 2 && padded.Height > 2) hits.Add(padded);
			}
		}
		return hits;
	}

	/// <summary>Pixelates every name found in the image, in place. Returns how many.</summary>
	public static async Task<int> BlurAsync(Bitmap image)
	{
		List<Rectangle> hits = await FindAsync(image).ConfigureAwait(false);
		if (hits.Count == 0) return 0;
		using Bitmap src = image.Clone(new Rectangle(Point.Empty, image.Size), image.PixelFormat);
		using Graphics g = Graphics.FromImage(image);
		foreach (Rectangle r in hits) BlurFor(r).Draw(g, src);
		return hits.Count;
	}

	/// <summary>A text-hugging blur shape covering a rect.</summary>
	public static Overlay.BlurShape BlurFor(Rectangle r) => new()
	{
		A = r.Location,
		B = new PointF(r.Right, r.Bottom),
		Size = Math.Max(3, r.Height * 0.32f),
	};

	/// <summary>(start, count) spans of tokens that read as a person's name.</summary>
	public static List<(int Start, int Count)> Find(IReadOnlyList<string> words)
	{
		Token[] t = words.Select(Token.From).ToArray();
		var spans = new List<(int, int)>();
		int i = 0;
		while (i < t.Length)
		{
			int n = Match(t, i);
			// Matched tokens are consumed, so spans never overlap and a name is reported once.
			if (n > 0) { spans.Add((i, n)); i += n; }
			else i++;
		}
		return spans;
	}

	private static int Match(Token[] t, int i)
	{
		Token w = t[i];
		if (w.Word.Length == 0) return 0;
		// A title counts only if it has no trailing comma and is followed by a name word; the
		// title is included in the span.
		if (NameLists.Titles.Contains(w.Lower) && i + 1 < t.Length && !w.EndsWithComma && t[i + 1].IsNameWord)
			return 1 + Following(t, i + 1, 2);
		if (!w.IsNameWord) return 0;
		bool first = NameLists.FirstNames.Contains(w.Lower);
		int after = w.BreaksAfter ? 0 : Following(t, i + 1, 2);
		// An ambiguous first name needs an initial or a known surname after it, so a common word
		// isn't taken as a name.
		if (first && after > 0 && (!NameLists.Ambiguous.Contains(w.Lower) || t[i + 1].IsInitial
			|| NameLists.Surnames.Contains(t[i + 1].Lower)))
			return 1 + after;
		if (first && !NameLists.Ambiguous.Contains(w.Lower) && !NameLists.Stop.Contains(w.Lower))
			return 1;
		if (!NameLists.Stop.Contains(w.Lower) && i + 1 < t.Length)
		{
			Token last = t[i + 1];
			// This is the "Last, First" form: a surname of at least 3 letters with a comma,
			// followed by a first name.
			if (w.Word.Length > 2 && NameLists.Surnames.Contains(w.Lower) && w.EndsWithComma && last.IsNameWord && NameLists.FirstNames.Contains(last.Lower))
				return 2;
			if (!w.BreaksAfter && last.IsNameWord && !NameLists.Stop.Contains(last.Lower))
			{
				// An all-caps first word is excluded here, which keeps shouted headings from
				// pairing with a surname.
				if (last.Word.Length > 2 && NameLists.Surnames.Contains(last.Lower) && w.Word.Length > 2 && !w.AllCaps) return 2;
				if (w.Word.Length > 2 && NameLists.Surnames.Contains(w.Lower) && NameLists.FirstNames.Contains(last.Lower)) return 2;
			}
		}
		return 0;
	}

	private static int Following(Token[] t, int from, int max)
	{
		int n = 0;
		while (n < max && from + n < t.Length)
		{
			Token w = t[from + n];
			// Initials are always accepted; other words must be non-stop name words.
			if (!w.IsInitial && (!w.IsNameWord || NameLists.Stop.Contains(w.Lower))) break;
			n++;
			// Trailing punctuation ends the run, except on an initial like "J.", where the next
			// word can continue.
			if (w.BreaksAfter && !w.IsInitial) break;
		}
		return n;
	}

	/// <summary>One OCR word and what it tells us about being part of a name.</summary>
	private readonly record struct Token(string Word, string Lower, bool IsNameWord,
		bool IsInitial, bool AllCaps, bool BreaksAfter, bool EndsWithComma)
	{
		private const string Edge = "\"'“”‘’()[]{}<>«»,.;:!?*•·|/\\";

		public static Token From(string raw)
		{
			string w = raw.Trim().Trim(Edge.ToCharArray());
			if (w.EndsWith("'s", StringComparison.OrdinalIgnoreCase) || w.EndsWith("’s", StringComparison.OrdinalIgnoreCase))
				w = w[..^2];
			string full = raw.TrimEnd();
			bool comma = full.EndsWith(',');
			// A period after a single letter marks an initial, not a sentence end.
			bool breaks = full.Length > 0 && ",;:!?)|•".Contains(full[^1]) || (full.EndsWith('.') && w.Length > 1);
			bool initial = w.Length == 1 && char.IsUpper(w[0]);
			bool word = w.Length >= 2 && w.All(c => char.IsLetter(c) || c is '\'' or '-' or '’') && char.IsLetter(w[^1]);
			bool allCaps = word && w.Where(char.IsLetter).All(char.IsUpper);
			string lower = w.ToLowerInvariant();
			// An all-caps word counts only if it has at least 3 letters and appears in a name
			// list.
			bool nameWord = word && char.IsUpper(w[0]) && (!allCaps || w.Length >= 3 && (NameLists.FirstNames.Contains(lower) || NameLists.Surnames.Contains(lower)));
			return new Token(w, lower, nameWord, initial, allCaps, breaks, comma);
		}
	}
}
