/*
 * The chat window about one screenshot. The screenshot is encoded once into the AskAi
 * conversation and the bitmap disposed at once; each question then goes out with the whole
 * transcript, and the reply is shown as plain text. Before the first question a row of suggested
 * questions is offered. Edit last question rewinds the conversation to that question and puts it
 * back in the box to ask anew. Failures are shown in the app's friendly wording, and closing the
 * window cancels a question still on its way.
 */
namespace LiteShot;

/// <summary>Ask AI about a screenshot, one question after another.</summary>
internal sealed class AskAiForm : Form
{
    readonly AskAi chat;
    readonly CancellationTokenSource cts = new();
    /// <summary>The questions asked so far with their plain-text answers, one per AskAi turn.</summary>
    readonly List<(string Question, string Answer)> turns = [];
    readonly TextBox transcript, input;
    readonly Button ask, edit;
    readonly FlowLayoutPanel suggestions;
    readonly Label status;
    readonly LinkLabel details;
    bool busy;

    public AskAiForm(Bitmap image, string? question)
    {
        // The conversation keeps its own JPEG of the screenshot, so the bitmap isn't needed after this.
        using (image) chat = new AskAi(image);
        var theme = new SettingsTheme();

        Text = "LiteShot — Ask AI";
        Icon = TrayApp.AppIcon;
        Font = new Font("Segoe UI", 10);
        KeyPreview = true;
        BackColor = theme.Window;
        ForeColor = theme.Text;
        Size = new Size(560, 640);
        MinimumSize = new Size(400, 360);
        StartPosition = FormStartPosition.CenterScreen;

        var header = new Label
        {
            Text = "Ask about your screenshot · " + AskAi.LabelFor(AskAi.ModelId),
            Dock = DockStyle.Top,
            Height = 32,
            UseMnemonic = false,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 8, 0),
            ForeColor = theme.SubText,
        };
        transcript = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            BackColor = theme.Card,
            ForeColor = theme.Text,
            BorderStyle = BorderStyle.None,
        };

        suggestions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(6, 4, 6, 0) };
        foreach (var suggestion in AskAi.Suggestions)
        {
            var button = new Button { Text = suggestion, AutoSize = true, UseMnemonic = false };
            button.Click += (_, _) => Ask(suggestion);
            suggestions.Controls.Add(button);
        }

        status = new Label { AutoSize = true, UseMnemonic = false, ForeColor = theme.SubText, Margin = new Padding(0, 4, 8, 0) };
        details = new LinkLabel { Text = "Copy details", AutoSize = true, Visible = false, Margin = new Padding(0, 4, 0, 0) };
        // The raw reply the model sent when it didn't answer, for telling what shape it came in.
        details.LinkClicked += (_, _) =>
        {
            try { Clipboard.SetText(SyncNodeClient.LastChatReply ?? ""); } catch { /* clipboard busy */ }
        };
        var statusRow = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(6, 0, 6, 0) };
        statusRow.Controls.AddRange([status, details]);

        input = new TextBox { Dock = DockStyle.Fill, BackColor = theme.Field, ForeColor = theme.Text };
        ask = new Button { Text = "Ask", AutoSize = true };
        ask.Click += (_, _) => Ask(input.Text);
        edit = new Button { Text = "Edit last question", AutoSize = true, Visible = false };
        edit.Click += (_, _) => EditLast();
        AcceptButton = ask;
        var inputRow = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 3, Padding = new Padding(6) };
        inputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        inputRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        inputRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        inputRow.Controls.AddRange([input, ask, edit]);

        // Docked last-added first: the bottom rows and the header take their edges, the transcript the rest.
        Controls.Add(transcript);
        Controls.Add(header);
        Controls.Add(suggestions);
        Controls.Add(statusRow);
        Controls.Add(inputRow);

        Shown += (_, _) =>
        {
            input.Focus();
            if (question != null) Ask(question);
        };
    }

    async void Ask(string question)
    {
        question = question.Trim();
        if (question.Length == 0 || busy) return;
        busy = true;
        status.Text = "Asking " + AskAi.LabelFor(AskAi.ModelId) + "…";
        details.Visible = false;
        input.Clear();
        ShowTranscript(pending: question);

        string reply;
        try
        {
            reply = await chat.AskAsync(question, AiService.ApiKey!, AskAi.ModelId, cts.Token);
        }
        catch (Exception ex)
        {
            // Closed while asking: nothing is left to show it in.
            if (IsDisposed) return;
            busy = false;
            // The question is handed back to be asked again; AskAi has already dropped it.
            input.Text = question;
            status.Text = AiService.Friendly(ex);
            // Status 0 from a chat is a reply that came but held no answer, which LastChatReply keeps.
            details.Visible = ex is SyncNodeException { Status: 0 } && SyncNodeClient.LastChatReply != null;
            ShowTranscript(pending: null);
            return;
        }
        if (IsDisposed) return;
        busy = false;
        turns.Add((question, AskAi.Plain(reply)));
        status.Text = "";
        ShowTranscript(pending: null);
    }

    /// <summary>Takes the last question back out of the conversation and into the box.</summary>
    void EditLast()
    {
        if (busy || turns.Count == 0) return;
        chat.Rewind(chat.Turns - 1);
        input.Text = turns[^1].Question;
        turns.RemoveAt(turns.Count - 1);
        ShowTranscript(pending: null);
        input.Focus();
    }

    /// <summary>Rewrites the transcript, with a question still waiting for its answer at the end.</summary>
    void ShowTranscript(string? pending)
    {
        var text = string.Join("\n\n", turns.Select(t => "You: " + t.Question + "\n\n" + t.Answer));
        if (pending != null) text += (text.Length > 0 ? "\n\n" : "") + "You: " + pending + "\n\n…";
        transcript.Text = text.Replace("\n", Environment.NewLine);
        transcript.SelectionStart = transcript.TextLength;
        transcript.ScrollToCaret();

        suggestions.Visible = turns.Count == 0 && pending == null;
        edit.Visible = turns.Count > 0 && !busy;
        ask.Enabled = input.Enabled = !busy;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Native.ApplyWindowChrome(Handle, new SettingsTheme().Dark, 2, true);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // A question still on its way is dropped.
        cts.Cancel();
        base.OnFormClosed(e);
    }
}
