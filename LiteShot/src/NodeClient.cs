/*
 * Client for a cloud AI service's HTTP API: it starts model runs, polls their status, sends one
 * chat turn, reads the credit balance and downloads results. All calls share one static HttpClient
 * and the Base address. Every JSON response passes through ReadJson, which turns a failing status,
 * an unreadable body or an error field into a SyncNodeException carrying the status code. A run
 * goes through SubmitAsync, then WaitAsync with the returned job id, then DownloadAsync with the
 * URL that WaitAsync returns. Several helpers recurse through nested or stringified JSON, because
 * the service returns answers and files in more than one shape.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace LiteShot;

/// <summary>Raised with the message SyncNode returned, so the UI can show it verbatim.</summary>
internal sealed class SyncNodeException(string message, int status = 0) : Exception(message)
{
    /// <summary>
    /// The HTTP status code, or 0 when the error did not come from a response, such as a missing
    /// job id.
    /// </summary>
    public int Status { get; } = status;
}

/// <summary>
/// Talks to SyncNode's public API.
/// </summary>
internal static class SyncNodeClient
{
    /// <summary>
    /// Read again on every request, so changing it redirects all later calls.
    /// </summary>
    internal static string Base { get; set; } = "https://run.syncnode.ai";

    /// <summary>
    /// One client for the life of the process; its 120-second timeout applies to each request,
    /// downloads included.
    /// </summary>
    static readonly HttpClient Http = CreateClient();

    static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("LiteShot/1.0");
        return client;
    }

    /// <summary>Starts a run and returns its job id.</summary>
    public static async Task<string> SubmitAsync(string apiKey, string model, Dictionary<string, object?> input, CancellationToken ct)
    {
        // The API key travels in the JSON body; the property names are taken from the anonymous
        // type: apiKey, model and input.
        var body = JsonSerializer.Serialize(new { apiKey, model, input });
        using var response = await Http.PostAsync(Base + "/generate",
            new StringContent(body, Encoding.UTF8, "application/json"), ct);
        using var json = await ReadJson(response, ct);
        if (!json.RootElement.TryGetProperty("job_id", out var id))
            throw new SyncNodeException("SyncNode didn't return a job id.");
        // A numeric id comes back as its JSON text, so 42 becomes "42".
        return id.ValueKind == JsonValueKind.String ? id.GetString()! : id.GetRawText();
    }

    /// <summary>Polls until a run finishes, reporting the model's own wording.</summary>
    public static async Task<string> WaitAsync(string apiKey, string jobId, IProgress<string>? progress, TimeSpan timeout, CancellationToken ct)
    {
        // The deadline is checked only after a status reply, so the wait can run past timeout by
        // up to one request and one delay.
        var deadline = DateTime.UtcNow + timeout;
        // The delay starts at 2 s and grows by 0.5 s per poll up to 4 s: 2, 2.5, 3, 3.5, 4, 4 and
        // so on.
        var delay = 2000;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            using var response = await Http.GetAsync(
                $"{Base}/prediction-status?apiKey={Uri.EscapeDataString(apiKey)}&job_id={Uri.EscapeDataString(jobId)}", ct);
            using var json = await ReadJson(response, ct);
            var root = json.RootElement;

            // replicate_status is preferred over status; when both are missing the state is empty,
            // reported as Queued, and polled again.
            var state = (Text(root, "replicate_status") ?? Text(root, "status") ?? "").ToLowerInvariant();
            // An unknown state is shown as the service's own word, in lower case.
            progress?.Report(state switch
            {
                "starting" => "Starting the model…",
                "processing" => "Generating…",
                "" or "in_progress" => "Queued…",
                _ => state,
            });

            if (state is "succeeded" or "completed")
            {
                // A success with no URL-like output is an error, not a reason to poll again.
                if (root.TryGetProperty("output", out var output) && FirstUrl(output) is { } url)
                    return url;
                throw new SyncNodeException("The model finished but returned no file.");
            }
            if (state is "failed" or "canceled" or "cancelled")
                throw new SyncNodeException(ErrorText(root) ?? "The model run failed.");

            // Checked after success and failure, so a run that has finished is never reported as
            // timed out.
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The model is taking too long. Try again in a moment.");

            await Task.Delay(delay, ct);
            delay = Math.Min(4000, delay + 500);
        }
    }

    /// <summary>The raw JSON the last <see cref="ChatAsync"/> call received, for diagnosing the shape.</summary>
    internal static string? LastChatReply { get; private set; }

    /// <summary>One chat turn. OpenAI's vocabulary in and out.</summary>
    public static async Task<string> ChatAsync(string apiKey, string model, IReadOnlyList<object> messages, CancellationToken ct)
    {
        // max_tokens caps the reply at 1500 tokens.
        var body = JsonSerializer.Serialize(new
        {
            apiKey,
            model,
            messages,
            max_tokens = 1500
        });
        using var response = await Http.PostAsync(Base + "/chat-completion",
            new StringContent(body, Encoding.UTF8, "application/json"), ct);
        using var json = await ReadJson(response, ct);
        var root = json.RootElement;
        // Stored before the answer is looked for, so it is available even when ChatAsync throws.
        LastChatReply = root.GetRawText();
        if (AnswerIn(root) is { } answer) return answer;

        // Only an error field inside the nested prediction is raised; its message or output alone
        // does not count as an error.
        if (root.TryGetProperty("prediction", out var unwrapped) && ErrorText(unwrapped, onlyErrorFields: true) is { } error)
            throw new SyncNodeException(error);
        throw new SyncNodeException("The model didn't answer. Try again, or pick another model in Settings › Cloud & AI.");
    }

    /// <summary>
    /// Finds the answer in whatever shape the model returned it.
    /// OpenAI's chat shape comes first; otherwise the envelopes that nest a
    /// prediction are searched. Depth is bounded.
    /// </summary>
    static string? AnswerIn(JsonElement e, int depth = 0)
    {
        // The search stops below three nested levels, and stringified JSON counts as a level.
        if (depth > 3) return null;

        // Some providers hand back their content as a JSON string rather than
        // as a parsed object.
        if (e.ValueKind == JsonValueKind.String && e.GetString() is { } raw && raw.TrimStart().StartsWith('{'))
        {
            // Content that starts with a brace but isn't valid JSON is skipped, and since it is
            // not an object the result is null.
            try { using var inner = JsonDocument.Parse(raw); return AnswerIn(inner.RootElement, depth + 1); }
            catch (JsonException) { }
        }

        if (e.ValueKind != JsonValueKind.Object) return null;

        // OpenAI's shape.
        if (e.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0
            && choices[0].TryGetProperty("message", out var message)
            && message.TryGetProperty("content", out var content))
        {
            var text = content.ValueKind switch
            {
                JsonValueKind.String => content.GetString() ?? "",
                // Multi-part content: only the text parts belong in the answer.
                JsonValueKind.Array => string.Concat(content.EnumerateArray().Select(p => Text(p, "text") ?? "")),
                _ => "",
            };
            if (text.Trim().Length > 0) return text.Trim();
            // Once the choices, message and content properties are present, blank content ends the
            // search and the nested envelopes are not tried.
            return null;
        }

        // SyncNode's own envelope nests the raw prediction one level down.
        foreach (var name in new[] { "prediction", "output", "data", "result" })
            if (e.TryGetProperty(name, out var nested) && AnswerIn(nested, depth + 1) is { } answer)
                return answer;

        // Envelopes are tried in the order prediction, output, data, result, and the first that
        // yields an answer wins.
        return null;
    }

    /// <summary>The account's balance, for the credit panel.</summary>
    public static async Task<decimal?> BalanceAsync(string apiKey, CancellationToken ct = default)
    {
        // The key goes in the query string, escaped.
        using var response = await Http.GetAsync(Base + "/balance?apiKey=" + Uri.EscapeDataString(apiKey), ct);
        using var json = await ReadJson(response, ct);
        if (!json.RootElement.TryGetProperty("balance", out var value)) return null;
        // A number is read directly; a string is parsed with any number style in the invariant
        // culture, so "12.50" reads as 12.50 whatever the system locale; a string that doesn't
        // parse gives null.
        return value.ValueKind == JsonValueKind.Number
            ? value.GetDecimal()
            : decimal.TryParse(value.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>
    /// Fetches the result and hands back its bytes in memory. A data URL's
    /// payload is decoded in place.
    /// </summary>
    public static async Task<byte[]> DownloadAsync(string url, CancellationToken ct)
    {
        if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            // Everything after the first comma is decoded as base64; the media type before it is
            // ignored.
            var base64 = url[(url.IndexOf(',') + 1)..];
            return Convert.FromBase64String(base64);
        }
        // Goes through the shared client, so its 120-second timeout applies to the download.
        return await Http.GetByteArrayAsync(url, ct);
    }

    private static async Task<JsonDocument> ReadJson(HttpResponseMessage response, CancellationToken ct)
    {
        // Read as text first, so a body that isn't JSON can still be shown in the error.
        var text = await response.Content.ReadAsStringAsync(ct);
        JsonDocument? parsed = null;
        try { parsed = JsonDocument.Parse(text); } catch (JsonException) { }

        // /chat-completion's wrapper reports a failed prediction — "No billing
        // account found", a missing service token — over a 200, and the answer
        // would otherwise be missing without a word.
        var error = parsed is null ? null : ErrorText(parsed.RootElement, onlyErrorFields: true);
        if (response.IsSuccessStatusCode && parsed is not null && error is null)
            return parsed;
        // Disposed on every failure path; on success the caller owns the document and disposes it
        // with using.
        parsed?.Dispose();

        if (error is null)
        {
            // A short body is shown as it is; anything else by its status.
            error = text.Length is > 0 and < 300 ? text : $"SyncNode answered HTTP {(int)response.StatusCode}.";
        }
        throw new SyncNodeException(error, (int)response.StatusCode);
    }

    /// <summary>
    /// Null unless e is an object with a string property of that name.
    /// </summary>
    static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    // SyncNode ships two error vocabularies: an "error" field (a string or an
    // object with a message) and a top-level message.
    static string? ErrorText(JsonElement root, bool onlyErrorFields = false)
    {
        if (root.ValueKind != JsonValueKind.Object) return null;
        if (root.TryGetProperty("error", out var error))
        {
            // A blank error string is passed over so the other fields can be tried; an error
            // object yields its message, or its raw JSON when it has none.
            if (error.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(error.GetString()))
                return error.GetString();
            if (error.ValueKind == JsonValueKind.Object)
                return Text(error, "message") ?? error.GetRawText();
        }
        // Stops here for the callers that treat only the error field as failure.
        if (onlyErrorFields) return null;
        // Falls back in order to message, then detail, then output.
        return Text(root, "message") ?? Text(root, "detail") ?? Text(root, "output");
    }

    /// <summary>
    /// Where a prediction's result is: a URL string, an array, or an object
    /// holding one, possibly a level deeper.
    /// </summary>
    static string? FirstUrl(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.String:
                var s = e.GetString() ?? "";
                // Only strings beginning with http or data: count as results, compared without
                // regard to case.
                if (s.StartsWith("http", StringComparison.OrdinalIgnoreCase) || s.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                    return s;
                // An output can come back marshalled one level too high: a
                // prediction is an array of URLs (wan-2.7-t2v), and a
                // FileOutput arrives as its JSON serialisation rather than as
                // the bytes (wan-2.7-i2v).
                if (s.StartsWith('[') || s.StartsWith('{'))
                    try { using var inner = JsonDocument.Parse(s); return FirstUrl(inner.RootElement); }
                    catch (JsonException) { }
                // A stringified array or object is parsed and searched; invalid JSON and any other
                // string give null.
                return null;
            case JsonValueKind.Array:
                // Depth-first: the first URL found in array order wins.
                foreach (var item in e.EnumerateArray())
                    if (FirstUrl(item) is { } found) return found;
                return null;
            case JsonValueKind.Object:
                // Names are tried in this order, so url wins over video, image, output and uri in
                // the same object.
                foreach (var name in new[] { "url", "video", "image", "output", "uri" })
                    if (e.TryGetProperty(name, out var nested) && FirstUrl(nested) is { } found)
                        return found;
                return null;
            default:
                return null;
        }
    }
}
