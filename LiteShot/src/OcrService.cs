/*
 * Reads the text in a bitmap with the tesseract command-line engine. The bitmap is encoded as PNG
 * at once, on the caller's thread, since callers dispose it after the await; one tesseract process
 * per call then reads it from stdin and writes TSV to stdout, so scans can run side by side. Word
 * rows are grouped into lines by block, paragraph and line number in the order tesseract writes
 * them, which is reading order. A missing engine or language becomes InvalidOperationException.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;

namespace LiteShot;

/// <summary>Text recognition through tesseract (Debian packages tesseract-ocr and tesseract-ocr-eng).</summary>
internal static class OcrService
{
    /// <summary>The recognised lines, words joined by spaces and lines by newlines; "" when there's no text.</summary>
    public static async Task<string> RecognizeAsync(Bitmap image)
    {
        var lines = await RecognizeWordsAsync(image);
        return string.Join("\n", lines.Select(line => string.Join(" ", line.Select(w => w.Text))));
    }

    /// <summary>Each line's words left to right with their bounds in the bitmap's pixels, lines in reading order.</summary>
    public static Task<List<List<OcrWord>>> RecognizeWordsAsync(Bitmap image)
    {
        byte[] png;
        using (var stream = new MemoryStream())
        {
            image.Save(stream, ImageFormat.Png);
            png = stream.ToArray();
        }
        return Task.Run(() => Parse(Run(png)));
    }

    /// <summary>Runs one tesseract over the PNG and returns its TSV.</summary>
    static string Run(byte[] png)
    {
        var start = new ProcessStartInfo("tesseract", "stdin stdout -l eng tsv")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
        };
        // One thread per process: its OpenMP threads only fight each other when scans run at once.
        start.EnvironmentVariables["OMP_THREAD_LIMIT"] = "1";

        Process process;
        try { process = Process.Start(start)!; }
        catch (Win32Exception)
        {
            throw new InvalidOperationException("Text recognition needs tesseract (package tesseract-ocr).");
        }
        using (process)
        {
            // Both streams are drained while the image is written, so neither pipe can fill up.
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            try
            {
                process.StandardInput.BaseStream.Write(png, 0, png.Length);
                process.StandardInput.Close();
            }
            catch (IOException) { /* tesseract gave up before reading it all; its exit code says why */ }
            var text = output.GetAwaiter().GetResult();
            var error = errors.GetAwaiter().GetResult();
            process.WaitForExit();
            if (process.ExitCode == 0) return text;

            if (error.Contains("Failed loading language") || error.Contains("Error opening data file"))
                throw new InvalidOperationException("No OCR language: install tesseract-ocr-eng.");
            var last = error.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);
            throw new Exception(last ?? $"tesseract stopped with exit code {process.ExitCode}.");
        }
    }

    /// <summary>
    /// Keeps the word rows (level 5) whose text isn't blank. Columns: level page_num block_num
    /// par_num line_num word_num left top width height conf text.
    /// </summary>
    static List<List<OcrWord>> Parse(string tsv)
    {
        var lines = new List<List<OcrWord>>();
        string? current = null;
        foreach (var row in tsv.Split('\n'))
        {
            var cells = row.TrimEnd('\r').Split(new[] { '\t' }, 12);
            if (cells.Length < 12 || cells[0] != "5" || string.IsNullOrWhiteSpace(cells[11])) continue;
            // A new block, paragraph or line number starts a new line.
            var line = cells[2] + "/" + cells[3] + "/" + cells[4];
            if (line != current)
            {
                lines.Add([]);
                current = line;
            }
            float Number(int i) => float.Parse(cells[i], CultureInfo.InvariantCulture);
            lines[^1].Add(new OcrWord(cells[11], new RectangleF(Number(6), Number(7), Number(8), Number(9))));
        }
        return lines;
    }
}
