using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.Text.RegularExpressions;

namespace LiteShot;

/// <summary>
/// Turns a captured/edited bitmap into the formats LiteShot offers: clipboard
/// (as a bitmap and as a "PNG" datastream), a file on disk, a save dialog, or print.
/// </summary>
internal static class ImageOutput
{
	/// <summary>The bitmap encoded as PNG bytes.</summary>
	public static byte[] ToPng(Bitmap img)
	{
		// Both streams are disposed on return; ToArray copies the bytes out first, so the returned
		// array stays valid.
		using var ms = new MemoryStream();
		using (Bitmap rgb = ToRgb(img)) rgb.Save(ms, ImageFormat.Png);
		return ms.ToArray();
	}

	/// <summary>
	/// Copies the image to the clipboard both as a standard bitmap and as a
	/// "PNG" datastream, for programs that prefer the latter.
	/// </summary>
	public static void CopyToClipboard(Bitmap img)
	{
		// The clipboard gets a copy kept here until the next copy: Mono's X11 clipboard holds on to
		// the bitmap it was given, and callers dispose theirs right after.
		var copy = new Bitmap(img);
		var data = new DataObject();
		data.SetData(DataFormats.Bitmap, true, copy);
		// The stream is not disposed here because the clipboard reads it when the data object is
		// placed.
		data.SetData("PNG", false, new MemoryStream(ToPng(img)));
		// The final true keeps the data after the app exits. A busy clipboard is retried up to 10
		// times, 100 ms apart.
		Clipboard.SetDataObject(data, true, 10, 100);
		clipboardImage?.Dispose();
		clipboardImage = copy;
	}

	private static Bitmap? clipboardImage;

	/// <summary>The image file extension matching <c>AppSettings.Current.ImageFormat</c>.</summary>
	public static string Extension => AppSettings.Current.ImageFormat switch
	{
		"jpg" => ".jpg",
		"bmp" => ".bmp",
		_ => ".png",
	};

	/// <summary>
	/// Expands a filename pattern into a filename (no extension): literal text plus
	/// <c>{token}</c> placeholders that follow .NET date/time format strings, e.g.
	/// <c>Screenshot_{yyyy-MM-dd_HH-mm-ss}</c>, <c>{yyyy-MM-dd}T{HH.mm.ss}</c>,
	/// <c>Shot {yyyy} {MMMM} {d}-{ddd}</c>. Anything that does not parse as a date format
	/// is left as-is, so a name can keep literal braces. Characters that are illegal
	/// in file names are replaced with "_".
	/// </summary>
	public static string BuildFileName(string pattern, DateTime time)
	{
		// Only innermost brace pairs match. "{yyyy}" becomes "2024"-style text, while a token that
		// throws FormatException stays with its braces.
		string name = Regex.Replace(pattern, @"\{([^{}]+)\}", m =>
		{
			try { return time.ToString(m.Groups[1].Value, CultureInfo.InvariantCulture); }
			catch (FormatException) { return m.Value; }
		});
		// A format such as "{HH:mm}" yields ':', which is replaced here, so "12:30" becomes
		// "12_30".
		foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
		// An all-blank or empty pattern falls back to "Screenshot".
		return string.IsNullOrWhiteSpace(name) ? "Screenshot" : name.Trim();
	}

	/// <summary>Saves into the configured folder and returns the path. Never overwrites.</summary>
	public static string SaveToFolder(Bitmap img)
	{
		AppSettings s = AppSettings.Current;
		Directory.CreateDirectory(s.SaveFolder);
		string path = UniquePath(Path.Combine(s.SaveFolder, BuildFileName(s.FileNamePattern, DateTime.Now) + Extension));
		Save(img, path);
		return path;
	}

	/// <summary>
	/// If "a.png" exists this tries "a (2).png", then "a (3).png", and so on. The check is
	/// unbounded and only looks at existence when called.
	/// </summary>
	private static string UniquePath(string path)
	{
		if (!File.Exists(path)) return path;
		string dir = Path.GetDirectoryName(path)!, name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
		for (int i = 2; ; i++)
		{
			string candidate = Path.Combine(dir, $"{name} ({i}){ext}");
			if (!File.Exists(candidate)) return candidate;
		}
	}

	public static void Save(Bitmap img, string path)
	{
		using Bitmap rgb = ToRgb(img);
		// The encoder follows the path's extension, not the format setting, so a dialog-chosen
		// ".bmp" is honoured. Unknown extensions get PNG bytes.
		string ext = Path.GetExtension(path).ToLowerInvariant();
		switch (ext)
		{
			case ".jpg" or ".jpeg":
				ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
				using (EncoderParameters ep = new(1))
				{
					// The Quality parameter must be a long. The setting is clamped to the
					// encoder's 1–100 range.
					ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Clamp(AppSettings.Current.JpegQuality, 1, 100));
					rgb.Save(path, jpeg, ep);
				}
				break;
			case ".bmp": rgb.Save(path, ImageFormat.Bmp); break;
			default: rgb.Save(path, ImageFormat.Png); break;
		}
	}

	/// <summary>A 24-bit, 96-dpi copy with any transparency flattened onto white.</summary>
	private static Bitmap ToRgb(Bitmap img)
	{
		// Drawing onto a 24-bit surface drops alpha, which is why the clear to white comes first.
		var copy = new Bitmap(img.Width, img.Height, PixelFormat.Format24bppRgb);
		// Fixing 96 dpi keeps saved files from carrying the source's resolution metadata.
		copy.SetResolution(96, 96);
		using var g = Graphics.FromImage(copy);
		g.Clear(Color.White);
		g.CompositingMode = CompositingMode.SourceOver;
		// NearestNeighbor with Half pixel offset copies pixels 1:1 at equal size, without edge
		// blending or half-pixel shift.
		g.InterpolationMode = InterpolationMode.NearestNeighbor;
		g.PixelOffsetMode = PixelOffsetMode.Half;
		g.DrawImage(img, new Rectangle(0, 0, img.Width, img.Height), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel);
		return copy;
	}

	/// <summary>Shows the native Save As dialog. Returns the saved path, or null if cancelled.</summary>
	public static string? SaveWithDialog(IWin32Window? owner, Bitmap img)
	{
		AppSettings s = AppSettings.Current;
		// If the remembered directory is gone, this falls back to the configured folder.
		string dir = Directory.Exists(s.LastSaveDirectory) ? s.LastSaveDirectory : s.SaveFolder;
		try { Directory.CreateDirectory(dir); } catch { /* ignore */ }

		using var dlg = new SaveFileDialog
		{
			Title = "Save screenshot",
			Filter = "PNG image (*.png)|*.png|JPEG image (*.jpg)|*.jpg|Bitmap (*.bmp)|*.bmp",
			FilterIndex = s.ImageFormat switch { "jpg" => 2, "bmp" => 3, _ => 1 },
			FileName = BuildFileName(s.FileNamePattern, DateTime.Now) + Extension,
			InitialDirectory = dir,
			AddExtension = true,
			OverwritePrompt = true,
		};
		if (dlg.ShowDialog(owner) != DialogResult.OK) return null;
		Save(img, dlg.FileName);
		// The directory is remembered only after a successful save.
		s.LastSaveDirectory = Path.GetDirectoryName(dlg.FileName)!;
		s.Save();
		return dlg.FileName;
	}

	/// <summary>Prints the screenshot, scaled down to fit the page and centred.</summary>
	public static bool Print(IWin32Window? owner, Bitmap img)
	{
		using var doc = new PrintDocument { DocumentName = "LiteShot screenshot" };
		doc.DefaultPageSettings.Landscape = img.Width > img.Height;
		doc.PrintPage += (_, e) =>
		{
			Rectangle area = e.MarginBounds;
			// Print units are hundredths of an inch. Assuming 96 dpi, 960 px becomes 1000 units,
			// which is 10 inches.
			float w = img.Width * 100f / 96f, h = img.Height * 100f / 96f;
			// The scale is capped at 1, so small images print at natural size and are never
			// enlarged.
			float scale = Math.Min(1f, Math.Min(area.Width / w, area.Height / h));
			w *= scale; h *= scale;
			e.Graphics!.InterpolationMode = InterpolationMode.HighQualityBicubic;
			e.Graphics.DrawImage(img, area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
		};
		using var dlg = new PrintDialog { Document = doc, UseEXDialog = true };
		if (dlg.ShowDialog(owner) != DialogResult.OK) return false;
		doc.Print();
		return true;
	}

	/// <summary>Opens Explorer with the given file selected (elsewhere: its folder).</summary>
	public static void RevealInExplorer(string path)
	{
		// "/select," with the quoted path opens the parent folder and highlights the file.
		// Failures are swallowed.
		try
		{
			if (Native.IsWindows) Process.Start("explorer.exe", "/select,\"" + path + "\"");
			else XdgOpen(Path.GetDirectoryName(path)!);
		}
		catch { /* ignore */ }
	}

	/// <summary>Opens the folder in Explorer, creating it if missing.</summary>
	public static void OpenFolder(string folder)
	{
		try
		{
			Directory.CreateDirectory(folder);
			if (Native.IsWindows) Process.Start("explorer.exe", "\"" + folder + "\"");
			else XdgOpen(folder);
		}
		catch { /* ignore */ }
	}

	public static void OpenUrl(string url)
	{
		// UseShellExecute hands the URL to the default handler; .NET 8 defaults it to false.
		// Elsewhere shell execution fails (Mono), so the desktop's opener gets it.
		try
		{
			if (Native.IsWindows) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
			else XdgOpen(url);
		}
		catch { /* ignore */ }
	}

	/// <summary>Opens a file, folder or URL with the desktop's default handler off Windows.</summary>
	private static void XdgOpen(string target) =>
		Process.Start(new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false })?.Dispose();
}
