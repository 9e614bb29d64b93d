/*
 * Stand-in for fortefile.com, the temporary file host Uploader.cs sends screenshots to.
 * POST /api/upload takes multipart/form-data (parts file, expires = 1h|12h|24h, encrypted = 1|0;
 * parameters quoted or not, as Mono writes them unquoted) and answers 201 with id, url, delete_token
 * and expires. DELETE /api/files/{id} with X-Delete-Token removes a file (204; 403 for a wrong
 * token, 404 for an unknown one). GET /{id} serves a plain upload as image/png, and an encrypted one
 * as a small page that fetches /{id}/raw and decrypts it in the browser with WebCrypto AES-GCM under
 * the key in the link's #fragment (base64url; the IV is the blob's first 12 bytes). Files vanish at
 * expiry, on access and by a sweep each minute. Blobs live in memory, or in --data <dir>.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LiteShot.Stubs;

internal sealed class FortefileStub : StandIn
{
    const long MaxFile = 32L * 1024 * 1024;

    static readonly Dictionary<string, TimeSpan> Lifetimes = new()
    {
        ["1h"] = TimeSpan.FromHours(1),
        ["12h"] = TimeSpan.FromHours(12),
        ["24h"] = TimeSpan.FromHours(24),
    };

    /// <summary>One upload; Blob is null when the bytes are kept in the data folder.</summary>
    sealed class Entry
    {
        public string Id { get; set; } = "";
        public string DeleteToken { get; set; } = "";
        public bool Encrypted { get; set; }
        public DateTime Expires { get; set; }
        [System.Text.Json.Serialization.JsonIgnore]
        public byte[]? Blob { get; set; }
    }

    readonly string? dataDir;
    readonly Dictionary<string, Entry> entries = new();
    readonly object gate = new();
    readonly Timer sweep;

    FortefileStub(int port, string? dataDir) : base(port)
    {
        this.dataDir = dataDir;
        if (dataDir is not null)
        {
            // Uploads kept from an earlier run: each is <id>.json beside its <id>.bin.
            Directory.CreateDirectory(dataDir);
            foreach (var meta in Directory.GetFiles(dataDir, "*.json"))
                try
                {
                    if (JsonSerializer.Deserialize<Entry>(File.ReadAllText(meta)) is { Id.Length: > 0 } e)
                        entries[e.Id] = e;
                }
                catch (Exception ex) when (ex is IOException or JsonException) { }
        }
        sweep = new Timer(_ => Sweep(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    /// <summary>Starts on 127.0.0.1:port (0 = a free port), keeping blobs in dataDir when given.</summary>
    public static FortefileStub Start(int port, string? dataDir = null)
    {
        var stub = new FortefileStub(port, dataDir);
        stub.Sweep();
        stub.Listen();
        return stub;
    }

    protected override void Stopped() => sweep.Dispose();

    protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = request.Url!.AbsolutePath;
        var parts = path.Trim('/').Split('/');
        if (request.HttpMethod == "POST" && path == "/api/upload")
            Upload(request, response);
        else if (request.HttpMethod == "DELETE" && parts is ["api", "files", var id])
            Delete(id, request.Headers["X-Delete-Token"], response);
        else if (request.HttpMethod == "GET" && parts is [var shown])
            Show(shown, raw: false, response);
        else if (request.HttpMethod == "GET" && parts is [var fetched, "raw"])
            Show(fetched, raw: true, response);
        else
            Json(response, 404, new { error = "Not found" });
    }

    void Upload(HttpListenerRequest request, HttpListenerResponse response)
    {
        if (request.ContentLength64 > MaxFile + 64 * 1024)
        {
            Json(response, 413, new { error = "The file is over 32 MB" });
            return;
        }
        var boundary = Parameter(request.ContentType ?? "", "boundary");
        if (boundary is null || !(request.ContentType ?? "").StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
        {
            Json(response, 400, new { error = "Send the file as multipart/form-data" });
            return;
        }
        var form = Multipart(ReadBody(request), boundary);
        var expires = form.TryGetValue("expires", out var e) ? Encoding.UTF8.GetString(e).Trim() : "";
        if (!Lifetimes.TryGetValue(expires, out var lifetime))
        {
            Json(response, 400, new { error = "expires must be 1h, 12h or 24h" });
            return;
        }
        if (!form.TryGetValue("file", out var file) || file.Length == 0)
        {
            Json(response, 400, new { error = "No file" });
            return;
        }
        if (file.Length > MaxFile)
        {
            Json(response, 413, new { error = "The file is over 32 MB" });
            return;
        }

        var entry = new Entry
        {
            DeleteToken = RandomHex(16),
            Encrypted = form.TryGetValue("encrypted", out var flag) && Encoding.UTF8.GetString(flag).Trim() == "1",
            Expires = DateTime.UtcNow.Add(lifetime),
            Blob = file,
        };
        lock (gate)
        {
            do entry.Id = RandomId(8); while (entries.ContainsKey(entry.Id));
            entries[entry.Id] = entry;
        }
        if (dataDir is not null)
        {
            File.WriteAllBytes(Path.Combine(dataDir, entry.Id + ".bin"), file);
            File.WriteAllText(Path.Combine(dataDir, entry.Id + ".json"), JsonSerializer.Serialize(entry));
            entry.Blob = null;
        }
        Json(response, 201, new
        {
            id = entry.Id,
            url = $"{BaseUrl}/{entry.Id}",
            delete_token = entry.DeleteToken,
            expires = entry.Expires.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
        });
    }

    void Delete(string id, string? token, HttpListenerResponse response)
    {
        var entry = Find(id);
        if (entry is null)
            Json(response, 404, new { error = "No such file" });
        else if (token != entry.DeleteToken)
            Json(response, 403, new { error = "Wrong delete token" });
        else
        {
            Remove(entry);
            Empty(response, 204);
        }
    }

    void Show(string id, bool raw, HttpListenerResponse response)
    {
        var entry = Find(id);
        var blob = entry is null ? null : entry.Blob ?? Read(entry);
        if (entry is null || blob is null)
            Bytes(response, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("This file doesn't exist or has expired."));
        else if (raw)
            Bytes(response, 200, "application/octet-stream", blob);
        else if (!entry.Encrypted)
            Bytes(response, 200, "image/png", blob);
        else
            Bytes(response, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Viewer.Replace("{raw}", "/" + entry.Id + "/raw")));
    }

    byte[]? Read(Entry entry)
    {
        try { return File.ReadAllBytes(Path.Combine(dataDir!, entry.Id + ".bin")); }
        catch (IOException) { return null; }
    }

    /// <summary>The live entry, or null when there is none or it has expired (which removes it).</summary>
    Entry? Find(string id)
    {
        Entry? entry;
        lock (gate) entries.TryGetValue(id, out entry);
        if (entry is null || entry.Expires > DateTime.UtcNow) return entry;
        Remove(entry);
        return null;
    }

    void Remove(Entry entry)
    {
        lock (gate) entries.Remove(entry.Id);
        if (dataDir is null) return;
        foreach (var extension in new[] { ".bin", ".json" })
            try { File.Delete(Path.Combine(dataDir, entry.Id + extension)); } catch (IOException) { }
    }

    void Sweep()
    {
        List<Entry> expired;
        lock (gate) expired = entries.Values.Where(e => e.Expires <= DateTime.UtcNow).ToList();
        foreach (var entry in expired) Remove(entry);
    }

    // -- multipart/form-data -------------------------------------------------------------------

    /// <summary>name=value or name="value" in a header such as Content-Type or Content-Disposition.</summary>
    static string? Parameter(string header, string name)
    {
        foreach (Match m in Regex.Matches(header, @";\s*([\w-]+)\s*=\s*(""((?:[^""\\]|\\.)*)""|[^;]*)"))
            if (string.Equals(m.Groups[1].Value, name, StringComparison.OrdinalIgnoreCase))
                return m.Groups[3].Success ? Regex.Replace(m.Groups[3].Value, @"\\(.)", "$1") : m.Groups[2].Value.Trim();
        return null;
    }

    /// <summary>Each part's content by its name.</summary>
    static Dictionary<string, byte[]> Multipart(byte[] body, string boundary)
    {
        var form = new Dictionary<string, byte[]>();
        var delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
        // The first delimiter may open the body without the line break before it.
        var first = Encoding.ASCII.GetBytes("--" + boundary);
        var pos = IndexOf(body, first, 0);
        if (pos < 0) return form;
        pos += first.Length;
        while (pos + 2 <= body.Length && !(body[pos] == '-' && body[pos + 1] == '-'))
        {
            pos = IndexOf(body, "\r\n"u8.ToArray(), pos) + 2;
            var next = IndexOf(body, delimiter, pos);
            if (pos < 2 || next < 0) break;
            var split = IndexOf(body, "\r\n\r\n"u8.ToArray(), pos);
            if (split >= 0 && split < next)
            {
                var headers = Encoding.UTF8.GetString(body, pos, split - pos).Split(["\r\n"], StringSplitOptions.None);
                var disposition = headers.FirstOrDefault(h => h.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase));
                if (disposition is not null && Parameter(disposition, "name") is { } name)
                {
                    var content = new byte[next - split - 4];
                    Buffer.BlockCopy(body, split + 4, content, 0, content.Length);
                    form[name] = content;
                }
            }
            pos = next + delimiter.Length;
        }
        return form;
    }

    static int IndexOf(byte[] haystack, byte[] needle, int start)
    {
        for (var i = Math.Max(0, start); i <= haystack.Length - needle.Length; i++)
        {
            var j = 0;
            while (j < needle.Length && haystack[i + j] == needle[j]) j++;
            if (j == needle.Length) return i;
        }
        return -1;
    }

    /// <summary>The page an encrypted link opens; the key never leaves the browser.</summary>
    const string Viewer = """
        <!doctype html>
        <html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width">
        <title>Screenshot</title>
        <style>body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;background:#1e1e1e;color:#ddd;font:15px system-ui,sans-serif}img{max-width:100%;max-height:100vh}</style>
        </head><body><p id="note">Decrypting…</p><img id="shot" alt="" hidden>
        <script>
        (async () => {
          const note = document.getElementById('note');
          try {
            const k = location.hash.slice(1).replace(/-/g, '+').replace(/_/g, '/');
            if (!k) { note.textContent = 'This link has no key, so the screenshot can\'t be shown.'; return; }
            const raw = Uint8Array.from(atob(k + '='.repeat((4 - k.length % 4) % 4)), c => c.charCodeAt(0));
            const key = await crypto.subtle.importKey('raw', raw, 'AES-GCM', false, ['decrypt']);
            const response = await fetch('{raw}');
            if (!response.ok) { note.textContent = 'This screenshot doesn\'t exist or has expired.'; return; }
            const blob = new Uint8Array(await response.arrayBuffer());
            const png = await crypto.subtle.decrypt({ name: 'AES-GCM', iv: blob.slice(0, 12) }, key, blob.slice(12));
            const shot = document.getElementById('shot');
            shot.src = URL.createObjectURL(new Blob([png], { type: 'image/png' }));
            shot.hidden = false;
            note.remove();
          } catch (e) {
            note.textContent = 'The key in this link doesn\'t open the screenshot.';
          }
        })();
        </script></body></html>
        """;
}
