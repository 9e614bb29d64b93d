/*
 * Holds one conversation about a screenshot as an ordered list of messages that begins with a
 * fixed system instruction. AskAsync appends the user's question, attaching the screenshot's JPEG
 * data URI only to the first question. It sends the whole transcript through Wire to the chat
 * endpoint and appends the reply, and a failure removes the question again. Rewind cuts the
 * transcript back to a chosen question so it can be asked anew, and Plain reshapes a Markdown
 * reply into plain text for display.
 */
namespace LiteShot;

internal sealed record ChatModel(string Id, string Label, string Note);

/// <summary>Chat about the screenshot over SyncNode. The image is sent once, with
/// the first question; the reply comes back in one piece.</summary>
internal sealed class AskAi
{
    public const string DefaultModel = "anthropic/claude-sonnet-5.5";

    /// <summary>
    /// A null, empty or whitespace setting falls back to DefaultModel; otherwise the trimmed id is
    /// used even when it is not in Models.
    /// </summary>
    public static string ModelId => AppSettings.Current.AiChatModel is { } m && m.Trim().Length > 0 ? m.Trim() : DefaultModel;

    /// <summary>
    /// An id that is not in Models is shown as the id itself.
    /// </summary>
    public static string LabelFor(string id) => Models.FirstOrDefault(m => m.Id == id)?.Label ?? id;

    public static readonly ChatModel[] Models =
    [
        new("anthropic/claude-sonnet-5.5", "Claude Sonnet 5.5", "Anthropic · sharp and careful, the default"),
        new("anthropic/claude-haiku-5.5", "Claude Haiku 5.5", "Anthropic · fast and inexpensive"),
        new("anthropic/claude-fable-5.2", "Claude Fable 5.2", "Anthropic · the most capable, costs more"),
        new("openai/gpt-6.1-terra", "GPT-6.1 Terra", "OpenAI"),
        new("google/gemini-4-hydrogen", "Gemini 4 Hydrogen", "Google"),
        new("x-ai/grok-4.7", "Grok 4.7", "xAI"),
    ];

    private const string SystemPrompt = "You are the assistant inside LiteShot, a screenshot app. "
        + "The user took a screenshot and is asking about it. Answer from what the screenshot shows; "
        + "say so when something can't be seen or read. Be clear and concise. "
        + "Write plain text with short paragraphs or simple '-' lists; don't use tables or headings.";

    public static readonly string[] Suggestions =
    [
        "What's in this screenshot?", "Summarize the text", "Explain this error and how to fix it",
        "Translate it to English", "Write a reply to this", "What should I do next?",
    ];

    private readonly string imageUri;

    /// <summary>role + content as JSON, with the image on the first user turn.</summary>
    private sealed record Turn(string Role, string Text);
    private sealed record UserWithImage(string Text, string ImageUri);

    /// <summary>
    /// The screenshot is encoded once here, capped at 1600 pixels, so later questions reuse the
    /// same URI without touching the bitmap.
    /// </summary>
    public AskAi(Bitmap screenshot) => imageUri = AiService.ToDataUri(screenshot, 1600);

    /// <summary>
    /// Counts questions of both kinds but not the system message or replies, so valid Rewind
    /// arguments run from 0 to Turns - 1.
    /// </summary>
    public int Turns => messages.Count(m => m is Turn { Role: "user" } or UserWithImage);

    public async Task<string> AskAsync(string question, string apiKey, string model, CancellationToken ct)
    {
        // A count of 1 means only the system message is present, so the first question carries the
        // image, and so does the first question after Rewind(0).
        object user = messages.Count == 1 ? new UserWithImage(question, imageUri) : new Turn("user", question);
        messages.Add(user);
        try
        {
            // Each call converts the whole transcript through Wire, system message included, and
            // sends it.
            var reply = await SyncNodeClient.ChatAsync(apiKey, model, messages.Select(Wire).ToList(), ct);
            messages.Add(new Turn("assistant", reply));
            return reply;
        }
        catch
        {
            messages.Remove(user); // a failed request leaves the transcript as it was
            throw;
        }
    }

    /// <summary>Drop the given user turn and everything after it, for editing it and asking again.</summary>
    public void Rewind(int turn)
    {
        int seen = 0;
        // The loop starts at 1 to skip the system message, and turn is a zero-based index among
        // user questions. Example: for [system, question, reply, question, reply], turn 1 stops at
        // index 3 and leaves three messages. A turn past the last question changes nothing.
        for (var i = 1; i < messages.Count; i++)
        {
            if (messages[i] is not (Turn { Role: "user" } or UserWithImage)) continue;
            if (seen++ != turn) continue;
            messages.RemoveRange(i, messages.Count - i);
            return;
        }
    }

    /// <summary>
    /// A Turn becomes role and text content, and the image question becomes a content array of a
    /// text part and an image_url part. The system message is already an anonymous role/content
    /// object, so it passes through unchanged.
    /// </summary>
    private static object Wire(object message) => message switch
    {
        Turn t => new { role = t.Role, content = t.Text },
        UserWithImage u => new
        {
            role = "user",
            content = new object[] { new { type = "text", text = u.Text }, new { type = "image_url", image_url = new { url = u.ImageUri } } },
        },
        _ => message,
    };

    /// <summary>The model writes Markdown, and the window is plain text: strip the markers that
    /// would otherwise show up as literal characters, keep lists and quotes readable.</summary>
    public static string Plain(string markdown)
    {
        var lines = markdown.Replace("\r\n", "\n").Split('\n')
            .Select(line =>
            {
                var text = line.TrimEnd();
                // Leading whitespace is measured before trimming and put back, capped at six
                // spaces.
                var indent = text.Length - text.TrimStart().Length;
                text = text.TrimStart();
                // Example: "## Steps" becomes "Steps", and "  - open it" becomes "  • open it".
                if (text.StartsWith('#')) text = text.TrimStart('#').TrimStart();
                if (text.StartsWith("- ") || text.StartsWith("* ") || text.StartsWith("+ ")) text = "• " + text[2..];
                if (text.StartsWith("```")) return null; // fence lines carry nothing worth keeping
                // Bold, underscore-bold and inline-code markers are removed anywhere in the line,
                // while single * or _ emphasis is left as it is.
                text = text.Replace("**", "").Replace("__", "").Replace("`", "");
                return new string(' ', Math.Min(indent, 6)) + text;
            })
            .Where(l => l is not null);
        // Trim drops blank lines left at the start or end, such as those next to a removed fence.
        return string.Join("\n", lines!).Trim();
    }

    /// <summary>
    /// This field is declared last but is still initialized before the constructor body runs. The
    /// system message must stay at index 0, since AskAsync and Rewind both treat that index as the
    /// system message.
    /// </summary>
    private readonly List<object> messages = [new { role = "system", content = SystemPrompt }];
}
