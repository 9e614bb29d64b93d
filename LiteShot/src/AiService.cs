/*
 * Sends a screenshot to a hosted AI service and gets back either an edited image or a short video,
 * which is saved beside the screenshots. EditAsync and VideoAsync both pick a model with ModelFor
 * and build the request input with BuildInput, which shrinks the image to a JPEG data URI through
 * ToDataUri. They then call RunAsync, which submits the job and waits for a result URL, and
 * download that URL. The key, model choice, prompt history and save folder all live in the shared
 * AppSettings.Current, with the key encrypted per Windows user, and Friendly turns failures into
 * messages for the user.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text;

namespace LiteShot;

/// <summary>Image editing and image-to-video on SyncNode, with one stored API key.</summary>
internal static class AiService
{
    public const string DefaultVideoPrompt = "Bring this image to life with subtle, natural motion and a slow camera push-in";

    /// <summary>
    /// BuildInput copies each entry's extra dictionary into the request after the prompt and image,
    /// so an extra key with one of those names replaces it.
    /// </summary>
    public static readonly AiModel[] EditModels =
    [
        new("kontext-pro", "FLUX Kontext Pro", "black-forest-labs/flux-kontext-pro", "input_image", false, false,
            new Dictionary<string, object?> { ["aspect_ratio"] = "match_input_image", ["output_format"] = "png", ["safety_tolerance"] = 2 }),
        new("nano-banana", "Nano Banana", "google/nano-banana", "image_input", true, false, // lists image_input as an array
            new Dictionary<string, object?> { ["output_format"] = "png" }),
    ];

    /// <summary>
    /// VideoAsync adds a 5 or 10 second duration input only for models marked as supporting
    /// duration, and an entry with null extras sends just the prompt and image.
    /// </summary>
    public static readonly AiModel[] VideoModels =
    [
        new("seedance-lite", "Seedance 1 Lite", "bytedance/seedance-1-lite", "image", false, true,
            new Dictionary<string, object?> { ["resolution"] = "720p" }),
        new("kling-2.1", "Kling 2.1", "kwaivgi/kling-v2.1", "start_image", false, true,
            new Dictionary<string, object?> { ["mode"] = "standard" }),
        new("wan-2.2", "Wan 2.2 Fast", "wan-video/wan-2.2-i2v-fast", "image", false, false, null),
    ];

    /// <summary>
    /// The same fixed entropy goes to both Protect and Unprotect, so changing it leaves every
    /// stored key undecryptable and makes ApiKey return null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LiteShot.SyncNode");

    private static AppSettings Settings => AppSettings.Current;

    public static string? ApiKey
    {
        get
        {
            var stored = Settings.SyncNodeKey;
            if (string.IsNullOrEmpty(stored)) return null;
            // The stored value is Base64 of DPAPI output in CurrentUser scope, so only the same
            // Windows user can decrypt it. Bad Base64, a key saved by another user or any other
            // failure gives null instead of an exception, and HasKey is then false.
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser)); }
            catch { return null; }
        }
        // Null or whitespace input clears the stored key; otherwise the trimmed key is encrypted
        // into the settings object, and this setter does not call Save.
        set => Settings.SyncNodeKey = string.IsNullOrWhiteSpace(value) ? null : Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(value.Trim()), Entropy, DataProtectionScope.CurrentUser));
    }

    public static bool HasKey => !string.IsNullOrWhiteSpace(ApiKey);

    // Never echo the full key back into a window — show just the tail.
    public static string KeyHint => ApiKey is { Length: >= 4 } key ? key[^4..] : "";

    /// <summary>The chosen model, or the custom one for slugs the current picker doesn't list.</summary>
    public static AiModel ModelFor(AiKind kind)
    {
        // A "custom" choice counts only when its slug is non-blank after trimming. The slug then
        // serves as both label and model id, with no array image, no duration and no extras. Any
        // other stored key is looked up in the list, and an unknown or stale key falls back to the
        // first model.
        if (kind == AiKind.Edit)
            return Settings.AiEditModel == "custom" && Settings.AiEditCustomModel.Trim().Length > 0
                ? new AiModel("custom", Settings.AiEditCustomModel.Trim(), Settings.AiEditCustomModel.Trim(),
                    Field(Settings.AiEditCustomField, "input_image"), false, false, null)
                : EditModels.FirstOrDefault(m => m.Key == Settings.AiEditModel) ?? EditModels[0];

        // Video follows the same rule, except that the custom image field defaults to "image"
        // instead of "input_image".
        return Settings.AiVideoModel == "custom" && Settings.AiVideoCustomModel.Trim().Length > 0
            ? new AiModel("custom", Settings.AiVideoCustomModel.Trim(), Settings.AiVideoCustomModel.Trim(),
                Field(Settings.AiVideoCustomField, "image"), false, false, null)
            : VideoModels.FirstOrDefault(m => m.Key == Settings.AiVideoModel) ?? VideoModels[0];
    }

    /// <summary>
    /// Example: "  start_image " becomes "start_image", and an empty or whitespace value gives the
    /// fallback.
    /// </summary>
    private static string Field(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>Recents first: the prompts someone has already typed here, then these defaults.</summary>
    public static IEnumerable<string> Suggestions(AiKind kind)
    {
        var remembered = kind == AiKind.Edit ? Settings.AiEditPrompts : Settings.AiVideoPrompts;
        var defaults = kind == AiKind.Edit ? EditSuggestions : VideoSuggestions;
        // At most the two newest remembered prompts come before the defaults. Distinct keeps the
        // first match without regard to case, so a remembered "make it dark mode" appears at the
        // front and hides the default "Make it dark mode".
        return remembered.Take(2).Concat(defaults).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    public static readonly string[] EditSuggestions =
    [
        "Remove the background", "Blur faces and names", "Turn it into a hand-drawn sketch",
        "Make it dark mode", "Upscale and sharpen", "Translate the text to Spanish",
    ];

    public static readonly string[] VideoSuggestions =
    [
        "Slow cinematic zoom in", "Gentle parallax pan", "Bring it to life with subtle motion",
        "Animate the cursor clicking",
    ];

    /// <summary>
    /// Moves the prompt to the front of the history, dropping any earlier copy regardless of case,
    /// keeps at most eight entries and saves settings at once. Example: if there are nine entries
    /// after the insert, RemoveRange(8, 1) drops the oldest.
    /// </summary>
    public static void RememberPrompt(AiKind kind, string prompt)
    {
        var history = kind == AiKind.Edit ? Settings.AiEditPrompts : Settings.AiVideoPrompts;
        history.RemoveAll(p => string.Equals(p, prompt, StringComparison.OrdinalIgnoreCase));
        history.Insert(0, prompt);
        if (history.Count > 8) history.RemoveRange(8, history.Count - 8);
        Settings.Save();
    }

    public static async Task<Bitmap> EditAsync(Bitmap image, string prompt, IProgress<string>? progress, CancellationToken ct)
    {
        var model = ModelFor(AiKind.Edit);
        // The image is capped at 1600 pixels on its longer side, and the job gets five minutes.
        var input = BuildInput(model, image, prompt, maxSide: 1600);
        var url = await RunAsync(model, input, progress, TimeSpan.FromMinutes(5), ct);

        progress?.Report("Downloading the result…");
        using var stream = new MemoryStream(await SyncNodeClient.DownloadAsync(url, ct));
        using var raw = new Bitmap(stream);
        // The download is redrawn into a new 32-bit ARGB bitmap at 96 DPI because a GDI+ Bitmap
        // built from a stream needs that stream kept open. The copy stays valid after the stream
        // and raw bitmap are disposed. Because the source rectangle is given in pixels, its pixel
        // size matches the download whatever DPI the file declares.
        var result = new Bitmap(raw.Width, raw.Height, PixelFormat.Format32bppArgb);
        result.SetResolution(96f, 96f);
        using (var g = Graphics.FromImage(result))
            g.DrawImage(raw, new Rectangle(0, 0, raw.Width, raw.Height), 0, 0, raw.Width, raw.Height, GraphicsUnit.Pixel);
        return result;
    }

    public static async Task<string> VideoAsync(Bitmap image, string prompt, IProgress<string>? progress, CancellationToken ct)
    {
        var model = ModelFor(AiKind.Video);
        // Video input is capped at 1280 pixels, and the job below gets fifteen minutes.
        var input = BuildInput(model, image, prompt, maxSide: 1280);
        // The duration becomes 10 when the setting is 10 or more and 5 otherwise, so a setting of
        // 7 sends 5.
        if (model.SupportsDuration) input["duration"] = Settings.AiVideoDuration >= 10 ? 10 : 5;

        var url = await RunAsync(model, input, progress, TimeSpan.FromMinutes(15), ct);

        progress?.Report("Downloading the video…");
        var bytes = await SyncNodeClient.DownloadAsync(url, ct);

        // The saved image's name pattern with the video's extension — same folder, same collision rule.
        var extension = Path.GetExtension(new Uri(url, UriKind.Absolute).AbsolutePath);
        // The extension taken from the URL path, dot included, is kept only at 2 to 5 characters,
        // so ".mp4" or ".webm" pass while a missing or odd one becomes ".mp4".
        if (extension is not { Length: >= 2 and <= 5 }) extension = ".mp4";
        Directory.CreateDirectory(Settings.SaveFolder);
        // Replace is case-sensitive, so a pattern without the exact word "Screenshot" yields the
        // same base name the screenshots use.
        var name = ImageOutput.BuildFileName(Settings.FileNamePattern.Replace("Screenshot", "Video"), DateTime.Now);
        var destination = Path.Combine(Settings.SaveFolder, name + extension);
        // Example: if "name.mp4" exists, this tries "name (2).mp4", then "name (3).mp4", and so on
        // until a name is free.
        for (var i = 2; File.Exists(destination); i++) destination = Path.Combine(Settings.SaveFolder, $"{name} ({i}){extension}");
        await File.WriteAllBytesAsync(destination, bytes, ct);
        return destination;
    }

    /// <summary>The whole call, whatever model is picked.</summary>
    private static async Task<string> RunAsync(AiModel model, Dictionary<string, object?> input, IProgress<string>? progress, TimeSpan timeout, CancellationToken ct)
    {
        // A missing key fails before any network call, with status 0. Friendly maps none of its
        // words, so the user sees this text as it is.
        var key = ApiKey ?? throw new SyncNodeException("Add your SyncNode API key in Settings › Cloud & AI.", 0);
        progress?.Report("Sending to " + model.Label + "…");
        // SubmitAsync returns a task id. WaitAsync then waits on that id within the given timeout
        // and token and returns the result URL that both callers download.
        var taskId = await SyncNodeClient.SubmitAsync(key, model.Id, input, ct);
        return await SyncNodeClient.WaitAsync(key, taskId, progress, timeout, ct);
    }

    private static Dictionary<string, object?> BuildInput(AiModel model, Bitmap image, string prompt, int maxSide)
    {
        var uri = ToDataUri(image, maxSide);
        // The model supplies the image field's name and shape, for example input_image as a single
        // string or image_input as a one-element array.
        var input = new Dictionary<string, object?> { ["prompt"] = prompt, [model.ImageField] = model.ImageAsArray ? (object)new[] { uri } : uri };
        if (model.Extras is not null)
            foreach (var (key, value) in model.Extras) input[key] = value;
        return input;
    }

    internal static string ToDataUri(Bitmap image, int maxSide)
    {
        // This only downscales, because the scale is capped at 1. Example: 3200x1800 with maxSide
        // 1600 gives 0.5 and 1600x900, while 800x600 stays 800x600. Each side is floored at 16, so
        // 3200x20 becomes 1600x16 instead of 1600x10.
        var scale = Math.Min(1f, maxSide / (float)Math.Max(image.Width, image.Height));
        var width = Math.Max(16, (int)(image.Width * scale));
        var height = Math.Max(16, (int)(image.Height * scale));
        using var scaled = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(scaled))
        {
            g.Clear(Color.White); // flatten alpha so translucent edges don't go black
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(image, new Rectangle(0, 0, width, height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel);
        }
        // First throws if no JPEG encoder is installed, and the encoded image is sent at quality
        // 92.
        var encoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var encoderParams = new EncoderParameters(1);
        encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 92L);
        using var stream = new MemoryStream();
        scaled.Save(stream, encoder, encoderParams);
        return "data:image/jpeg;base64," + Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>
    /// The checks run in order and the first match wins: an empty balance (status 402 or its
    /// message), a provider credential complaint, an unknown or image-blind model, a rejected key
    /// (401), an unreachable network, and otherwise the raw message. Example: a 401 whose text
    /// names a provider and "key" gets the provider-credential message, not the rejected-key one.
    /// </summary>
    public static string Friendly(Exception ex)
    {
        var message = ex.Message;
        if (ex is SyncNodeException { Status: 402 } || message.Contains("Insufficient balance", StringComparison.OrdinalIgnoreCase))
            return "Your SyncNode balance is empty. Top up at syncnode.ai/billing.";
        // Only name a provider when the message actually names one.
        if (message.Contains("replicate", StringComparison.OrdinalIgnoreCase) && message.Contains("key", StringComparison.OrdinalIgnoreCase))
            return "Add your Replicate token under Connected Provider Credentials at syncnode.ai/api_keys.";
        if (message.Contains("openrouter", StringComparison.OrdinalIgnoreCase) && message.Contains("key", StringComparison.OrdinalIgnoreCase))
            return "Add your OpenRouter key under Connected Provider Credentials at syncnode.ai/api_keys.";
        if (message.Contains("not a valid model", StringComparison.OrdinalIgnoreCase) || message.Contains("No endpoints found", StringComparison.OrdinalIgnoreCase))
            return "OpenRouter doesn't know that model, or it can't read images. Pick another in Settings › Cloud & AI.";
        if (ex is SyncNodeException { Status: 401 } || message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase) || message.Contains("Invalid API key", StringComparison.OrdinalIgnoreCase))
            return "SyncNode didn't accept the API key. Check it in Settings › Cloud & AI.";
        // Only an exception that is itself an HttpRequestException counts here; one wrapped inside
        // another exception falls through to its raw message.
        if (ex is HttpRequestException)
            return "Couldn't reach SyncNode. Check your internet connection.";
        return message;
    }
}

/// <summary>
/// One model entry: the settings key, the label shown, the SyncNode model id, the image input's
/// name and shape, whether it takes a duration, and the extra inputs BuildInput copies in.
/// </summary>
internal sealed record AiModel(string Key, string Label, string Id, string ImageField, bool ImageAsArray, bool SupportsDuration, Dictionary<string, object?>? Extras);
