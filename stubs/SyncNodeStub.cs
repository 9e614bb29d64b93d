/*
 * Stand-in for SyncNode (run.syncnode.ai), the hosted AI service NodeClient.cs talks to: /generate,
 * /prediction-status, /chat-completion, /balance, and /files/<name> for the results. The paid tier
 * stays in force: every non-empty API key is an account with balance 0 unless the accounts file
 * ({"<key>":{"balance":12.5}}, read again on every request) says otherwise, so by default paid calls
 * answer 402 "Insufficient balance"; an empty key gets 401. Charges (edit 0.05, video 0.30 per 5 s,
 * chat 0.01) are kept in memory. Results are made from the input: an edit returns the picture with
 * its colours inverted, a video a short MJPEG AVI zooming into it, a chat answer is built from the
 * question, the screenshot's size and the turn number.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace LiteShot.Stubs;

internal sealed class SyncNodeStub : StandIn
{
    const decimal EditPrice = 0.05m, VideoPricePer5s = 0.30m, ChatPrice = 0.01m;

    static readonly string[] VideoModels = ["bytedance/seedance-1-lite", "kwaivgi/kling-v2.1", "wan-video/wan-2.2-i2v-fast"];

    sealed class Job(string key, byte[] result, string extension, string type)
    {
        public string Key { get; } = key;
        public byte[] Result { get; } = result;
        public string Extension { get; } = extension;
        public string Type { get; } = type;
        public int Polls { get; set; }
    }

    readonly string? accountsPath;
    readonly Dictionary<string, decimal> charged = new();
    readonly Dictionary<string, Job> jobs = new();
    readonly object gate = new();

    SyncNodeStub(int port, string? accountsPath) : base(port) => this.accountsPath = accountsPath;

    /// <summary>Starts on 127.0.0.1:port (0 = a free port); the accounts file falls back to SYNCNODE_ACCOUNTS.</summary>
    public static SyncNodeStub Start(int port, string? accountsPath)
    {
        var stub = new SyncNodeStub(port, accountsPath ?? Environment.GetEnvironmentVariable("SYNCNODE_ACCOUNTS"));
        stub.Listen();
        return stub;
    }

    protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = request.Url!.AbsolutePath;
        switch (request.HttpMethod, path)
        {
            case ("POST", "/generate"): Generate(ReadJsonBody(request), response); break;
            case ("GET", "/prediction-status"): Status(request, response); break;
            case ("POST", "/chat-completion"): Chat(ReadJsonBody(request), response); break;
            case ("GET", "/balance"): Balance(request, response); break;
            case ("GET", _) when path.StartsWith("/files/", StringComparison.Ordinal): ServeFile(path.Substring(7), response); break;
            default: Json(response, 404, new { error = "Not found" }); break;
        }
    }

    static JsonElement ReadJsonBody(HttpListenerRequest request)
    {
        try
        {
            using var doc = JsonDocument.Parse(ReadBody(request));
            return doc.RootElement.Clone();
        }
        catch (JsonException) { return default; }
    }

    static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // -- Accounts ------------------------------------------------------------------------------

    /// <summary>The file's balance for the key (0 when the file or the key is missing) less what was charged here.</summary>
    decimal Remaining(string key)
    {
        decimal balance = 0;
        try
        {
            if (accountsPath is not null && System.IO.File.Exists(accountsPath))
            {
                using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(accountsPath));
                if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(key, out var account)
                    && account.ValueKind == JsonValueKind.Object && account.TryGetProperty("balance", out var b)
                    && b.ValueKind == JsonValueKind.Number)
                    balance = b.GetDecimal();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException) { }
        lock (gate) return balance - (charged.TryGetValue(key, out var spent) ? spent : 0);
    }

    /// <summary>Charges the price, or answers 402 and returns false when the balance doesn't cover it.</summary>
    bool Charge(string key, decimal price, HttpListenerResponse response)
    {
        lock (gate)
        {
            if (Remaining(key) < price)
            {
                Json(response, 402, new { error = "Insufficient balance" });
                return false;
            }
            charged[key] = (charged.TryGetValue(key, out var spent) ? spent : 0) + price;
            return true;
        }
    }

    /// <summary>An empty or missing key gets 401 and null.</summary>
    static string? KeyOf(string? key, HttpListenerResponse response)
    {
        if (!string.IsNullOrWhiteSpace(key)) return key;
        Json(response, 401, new { error = "Invalid API key" });
        return null;
    }

    // -- Runs ----------------------------------------------------------------------------------

    void Generate(JsonElement body, HttpListenerResponse response)
    {
        if (KeyOf(Str(body, "apiKey"), response) is not { } key) return;
        var model = Str(body, "model");
        if (model is null || !model.Contains("/"))
        {
            Json(response, 400, new { error = $"{model} is not a valid model ID" });
            return;
        }
        var input = body.TryGetProperty("input", out var i) ? i : default;
        byte[]? picture = null;
        try { picture = FirstImage(input) is { } uri ? Convert.FromBase64String(uri.Substring(uri.IndexOf(',') + 1)) : null; }
        catch (FormatException) { }
        if (picture is null)
        {
            Json(response, 400, new { error = "The input has no image (a data:image/ URI)." });
            return;
        }

        var video = VideoModels.Contains(model);
        var seconds = input.ValueKind == JsonValueKind.Object && input.TryGetProperty("duration", out var d)
            && d.ValueKind == JsonValueKind.Number && d.GetInt32() >= 10 ? 10 : 5;
        var price = video ? VideoPricePer5s * (seconds / 5) : EditPrice;
        if (!Charge(key, price, response)) return;
        Job job;
        try
        {
            job = video
                ? new Job(key, Video(picture, seconds), ".avi", "video/x-msvideo")
                : new Job(key, Inverted(picture), ".png", "image/png");
        }
        catch (ArgumentException)
        {
            lock (gate) charged[key] -= price;
            Json(response, 400, new { error = "The input image couldn't be read." });
            return;
        }

        var id = RandomHex(8);
        lock (gate) jobs[id] = job;
        Json(response, 200, new { job_id = id });
    }

    /// <summary>The first data:image/ string in the input, depth-first through objects and arrays.</summary>
    static string? FirstImage(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.String:
                var s = e.GetString()!;
                return s.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) ? s : null;
            case JsonValueKind.Array:
                foreach (var item in e.EnumerateArray())
                    if (FirstImage(item) is { } found) return found;
                return null;
            case JsonValueKind.Object:
                foreach (var property in e.EnumerateObject())
                    if (FirstImage(property.Value) is { } found) return found;
                return null;
            default:
                return null;
        }
    }

    void Status(HttpListenerRequest request, HttpListenerResponse response)
    {
        if (KeyOf(request.QueryString["apiKey"], response) is not { } key) return;
        Job? job;
        lock (gate)
        {
            if (!jobs.TryGetValue(request.QueryString["job_id"] ?? "", out job) || job.Key != key) job = null;
            else job.Polls++;
        }
        if (job is null)
        {
            Json(response, 404, new { error = "Job not found" });
            return;
        }
        // The first poll finds the run busy, every later one finished.
        if (job.Polls == 1)
            Json(response, 200, new { status = "processing", replicate_status = "processing" });
        else
            Json(response, 200, new
            {
                status = "succeeded",
                replicate_status = "succeeded",
                output = $"{BaseUrl}/files/{request.QueryString["job_id"]}{job.Extension}",
            });
    }

    void ServeFile(string name, HttpListenerResponse response)
    {
        Job? job;
        lock (gate) jobs.TryGetValue(Path.GetFileNameWithoutExtension(name), out job);
        if (job is null || Path.GetExtension(name) != job.Extension)
            Json(response, 404, new { error = "File not found" });
        else
            Bytes(response, 200, job.Type, job.Result);
    }

    /// <summary>The picture with its colours inverted, as a PNG of its size.</summary>
    static byte[] Inverted(byte[] picture)
    {
        using var stream = new MemoryStream(picture);
        using var source = new Bitmap(stream);
        using var bitmap = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bitmap))
            g.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel);
        var area = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var data = bitmap.LockBits(area, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        var pixels = new byte[data.Stride * data.Height];
        Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
        for (var p = 0; p < pixels.Length; p += 4)
        {
            pixels[p] = (byte)(255 - pixels[p]);
            pixels[p + 1] = (byte)(255 - pixels[p + 1]);
            pixels[p + 2] = (byte)(255 - pixels[p + 2]);
        }
        Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
        bitmap.UnlockBits(data);
        using var png = new MemoryStream();
        bitmap.Save(png, ImageFormat.Png);
        return png.ToArray();
    }

    /// <summary>
    /// A slow push-in on the picture: 4 frames a second for the run's seconds, each a JPEG of the
    /// picture cropped a little tighter (longer side at most 480), in an MJPEG AVI.
    /// </summary>
    static byte[] Video(byte[] picture, int seconds)
    {
        const int fps = 4;
        var count = fps * seconds;
        using var stream = new MemoryStream(picture);
        using var source = new Bitmap(stream);
        var scale = Math.Min(1f, 480f / Math.Max(source.Width, source.Height));
        int width = Math.Max(16, (int)(source.Width * scale)) & ~1, height = Math.Max(16, (int)(source.Height * scale)) & ~1;
        var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var quality = new EncoderParameters(1);
        quality.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);
        var frames = new List<byte[]>();
        using var frame = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        for (var i = 0; i < count; i++)
        {
            // Up to a 20 % zoom by the last frame, about the picture's centre.
            var zoom = 1 + 0.2f * i / Math.Max(1, count - 1);
            var crop = new RectangleF(source.Width * (1 - 1 / zoom) / 2, source.Height * (1 - 1 / zoom) / 2, source.Width / zoom, source.Height / zoom);
            using (var g = Graphics.FromImage(frame))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                g.DrawImage(source, new RectangleF(0, 0, width, height), crop, GraphicsUnit.Pixel);
            }
            using var encoded = new MemoryStream();
            frame.Save(encoded, jpeg, quality);
            frames.Add(encoded.ToArray());
        }
        return Avi(frames, width, height, fps);
    }

    /// <summary>A RIFF AVI with one MJPG video stream and an idx1 index.</summary>
    static byte[] Avi(List<byte[]> frames, int width, int height, int fps)
    {
        var largest = frames.Max(f => f.Length);
        using var avi = new MemoryStream();
        var w = new BinaryWriter(avi, Encoding.ASCII);
        void Tag(string fourcc) => w.Write(Encoding.ASCII.GetBytes(fourcc));
        // Opens a chunk with a size to patch; Close writes it in once the content is known.
        long Open(string fourcc) { Tag(fourcc); w.Write(0); return avi.Position; }
        void Close(long start)
        {
            var end = avi.Position;
            avi.Position = start - 4;
            w.Write((int)(end - start));
            avi.Position = end;
        }

        var riff = Open("RIFF");
        Tag("AVI ");
        var hdrl = Open("LIST");
        Tag("hdrl");
        var avih = Open("avih");
        w.Write(1_000_000 / fps); w.Write(largest * fps); w.Write(0); w.Write(0x10); // AVIF_HASINDEX
        w.Write(frames.Count); w.Write(0); w.Write(1); w.Write(largest);
        w.Write(width); w.Write(height); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
        Close(avih);
        var strl = Open("LIST");
        Tag("strl");
        var strh = Open("strh");
        Tag("vids"); Tag("MJPG"); w.Write(0); w.Write((short)0); w.Write((short)0); w.Write(0);
        w.Write(1); w.Write(fps); w.Write(0); w.Write(frames.Count); w.Write(largest); w.Write(-1); w.Write(0);
        w.Write((short)0); w.Write((short)0); w.Write((short)width); w.Write((short)height);
        Close(strh);
        var strf = Open("strf");
        w.Write(40); w.Write(width); w.Write(height); w.Write((short)1); w.Write((short)24); Tag("MJPG");
        w.Write(width * height * 3); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
        Close(strf);
        Close(strl);
        Close(hdrl);

        var movi = Open("LIST");
        var moviTag = avi.Position;
        Tag("movi");
        var index = new List<(int Offset, int Size)>();
        foreach (var f in frames)
        {
            index.Add(((int)(avi.Position - moviTag), f.Length));
            var chunk = Open("00dc");
            w.Write(f);
            Close(chunk);
            if (f.Length % 2 == 1) w.Write((byte)0);
        }
        Close(movi);
        var idx1 = Open("idx1");
        foreach (var (offset, size) in index)
        {
            Tag("00dc"); w.Write(0x10); w.Write(offset); w.Write(size); // AVIIF_KEYFRAME
        }
        Close(idx1);
        Close(riff);
        w.Flush();
        return avi.ToArray();
    }

    // -- Chat and balance ----------------------------------------------------------------------

    void Chat(JsonElement body, HttpListenerResponse response)
    {
        if (KeyOf(Str(body, "apiKey"), response) is not { } key) return;
        var model = Str(body, "model") ?? "";
        if (!model.Contains("/"))
        {
            Json(response, 400, new { error = new { message = $"{model} is not a valid model ID" } });
            return;
        }
        var questions = new List<string>();
        Size? size = null;
        if (body.TryGetProperty("messages", out var messages) && messages.ValueKind == JsonValueKind.Array)
            foreach (var message in messages.EnumerateArray())
            {
                if (Str(message, "role") != "user" || !message.TryGetProperty("content", out var content)) continue;
                if (content.ValueKind == JsonValueKind.String) { questions.Add(content.GetString()!); continue; }
                if (content.ValueKind != JsonValueKind.Array) continue;
                questions.Add(string.Concat(content.EnumerateArray().Select(p => Str(p, "text") ?? "")));
                size ??= content.EnumerateArray()
                    .Select(p => p.ValueKind == JsonValueKind.Object && p.TryGetProperty("image_url", out var u) ? Str(u, "url") : null)
                    .Where(u => u is not null && u.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                    .Select(u => SizeOf(u!)).FirstOrDefault(s => s is not null);
            }
        if (questions.Count == 0)
        {
            Json(response, 400, new { error = "No question in the messages." });
            return;
        }
        if (!Charge(key, ChatPrice, response)) return;

        var answer = new StringBuilder();
        answer.Append($"You asked: \"{questions[questions.Count - 1].Trim()}\"\n\n**What I can see**\n");
        answer.Append(size is { } s ? $"- The screenshot is {s.Width} × {s.Height} pixels.\n" : "- There is no screenshot in this conversation.\n");
        answer.Append($"- This is question {questions.Count} of this conversation");
        answer.Append(questions.Count > 1 ? $"; the one before was \"{questions[questions.Count - 2].Trim()}\".\n" : ".\n");
        answer.Append($"\nAnswered by the SyncNode stand-in as `{model}`.");
        Json(response, 200, new { choices = new[] { new { message = new { role = "assistant", content = answer.ToString() } } } });
    }

    static Size? SizeOf(string dataUri)
    {
        try
        {
            using var stream = new MemoryStream(Convert.FromBase64String(dataUri.Substring(dataUri.IndexOf(',') + 1)));
            using var image = Image.FromStream(stream);
            return image.Size;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException) { return null; }
    }

    void Balance(HttpListenerRequest request, HttpListenerResponse response)
    {
        if (KeyOf(request.QueryString["apiKey"], response) is not { } key) return;
        Json(response, 200, new { balance = Remaining(key) });
    }
}
