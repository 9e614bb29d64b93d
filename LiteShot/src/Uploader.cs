/*
 * Uploads a screenshot to fortefile.com (or the server the settings name) and deletes it again.
 * UploadAsync sends one multipart POST with the file, its lifetime and whether it is encrypted, and
 * reads back the id, link, delete token and expiry. An encrypted upload is sealed here first with
 * AES-256-GCM under a fresh key that travels only in the link's #fragment, so the server never sees
 * it. DeleteAsync removes a file early with the token the upload returned. Failures become
 * exceptions whose messages end in a period, as the tray adds a sentence after them.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace LiteShot;

/// <summary>Temporary links on fortefile.com, encrypted on this PC unless they're for a search.</summary>
internal static class Uploader
{
    /// <summary>The lifetimes the server keeps a file for, in the order the Settings control lists them.</summary>
    public static readonly (string Key, string Text, TimeSpan Span)[] Lifetimes =
    [
        ("1h", "1 hour", TimeSpan.FromHours(1)),
        ("12h", "12 hours", TimeSpan.FromHours(12)),
        ("24h", "24 hours", TimeSpan.FromHours(24)),
    ];

    /// <summary>
    /// Example: " 12H " gives "12h". Anything that isn't one of the keys, including an old "1d" or
    /// nothing at all, gives "24h".
    /// </summary>
    public static string Normalize(string? stored)
    {
        var key = (stored ?? "").Trim().ToLowerInvariant().Replace(" ", "");
        return Lifetimes.Any(l => l.Key == key) ? key : "24h";
    }

    /// <summary>"1 hour", "12 hours" or "24 hours", for "deletes in …" and "deletes itself after …".</summary>
    public static string Describe(string lifetime) => Lifetimes.First(l => l.Key == Normalize(lifetime)).Text;

    /// <summary>One client for the life of the process, with a 120-second timeout per request.</summary>
    static readonly HttpClient Http = CreateClient();

    static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("LiteShot/1.0");
        return client;
    }

    /// <summary>The FortefileServer setting when it isn't blank, without a trailing slash; else fortefile.com.</summary>
    static string Server => AppSettings.Current.FortefileServer is { } s && !string.IsNullOrWhiteSpace(s)
        ? s.Trim().TrimEnd('/') : "https://fortefile.com";

    public static async Task<UploadResult> UploadAsync(byte[] png, string lifetime, bool encrypt, CancellationToken ct = default)
    {
        byte[]? key = null;
        var body = png;
        if (encrypt)
        {
            // A fresh key and IV for every upload; the blob is IV, then ciphertext with its 16-byte
            // tag, which is what the viewer page splits again.
            var random = new SecureRandom();
            key = new byte[32];
            var iv = new byte[12];
            random.NextBytes(key);
            random.NextBytes(iv);
            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(true, new AeadParameters(new KeyParameter(key), 128, iv));
            body = new byte[iv.Length + gcm.GetOutputSize(png.Length)];
            iv.CopyTo(body, 0);
            var written = gcm.ProcessBytes(png, 0, png.Length, body, iv.Length);
            gcm.DoFinal(body, iv.Length + written);
        }

        using var file = new ByteArrayContent(body);
        file.Headers.ContentType = new MediaTypeHeaderValue(encrypt ? "application/octet-stream" : "image/png");
        using var form = new MultipartFormDataContent
        {
            { file, "file", "screenshot.png" },
            { new StringContent(Normalize(lifetime)), "expires" },
            { new StringContent(encrypt ? "1" : "0"), "encrypted" },
        };

        using var response = await Send(() => Http.PostAsync(Server + "/api/upload", form, ct), ct);
        if (!response.IsSuccessStatusCode) throw await Failure(response);

        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = json.RootElement;
        var url = root.GetProperty("url").GetString()!;
        // The key goes in the fragment, base64url without padding, which browsers never send.
        if (key is not null)
            url += "#" + Convert.ToBase64String(key).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Local time, because UploadRecord.Expired compares with DateTime.Now.
        return new UploadResult(url, root.GetProperty("id").GetString()!, root.GetProperty("delete_token").GetString()!,
            root.GetProperty("expires").GetDateTimeOffset().LocalDateTime);
    }

    /// <summary>Removes an upload before it expires. One the server no longer has counts as deleted.</summary>
    public static async Task DeleteAsync(UploadRecord record, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, Server + "/api/files/" + Uri.EscapeDataString(record.Id ?? ""));
        request.Headers.Add("X-Delete-Token", record.DeleteToken);
        using var response = await Send(() => Http.SendAsync(request, ct), ct);
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
            throw await Failure(response);
    }

    /// <summary>A request that never got an answer, timeouts included, reads as the server being unreachable.</summary>
    static async Task<HttpResponseMessage> Send(Func<Task<HttpResponseMessage>> send, CancellationToken ct)
    {
        try { return await send(); }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            throw new Exception("Couldn't reach fortefile.com.", ex);
        }
    }

    /// <summary>The server's own error text when it sent one, else a line naming the status.</summary>
    static async Task<Exception> Failure(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.RequestEntityTooLarge)
            return new Exception("The screenshot is too big to upload.");
        string? error = null;
        try
        {
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (json.RootElement.ValueKind == JsonValueKind.Object && json.RootElement.TryGetProperty("error", out var e)
                && e.ValueKind == JsonValueKind.String)
                error = e.GetString();
        }
        catch (JsonException) { }
        if (string.IsNullOrWhiteSpace(error))
            return new Exception($"fortefile.com answered HTTP {(int)response.StatusCode}.");
        return new Exception(error!.EndsWith(".") ? error : error + ".");
    }
}
