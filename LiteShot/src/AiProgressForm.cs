/*
 * The small card shown while an AI edit or video runs: what is being made, with which model, and
 * the latest status line from the service. Cancel, or closing the card any other way, cancels the
 * run through the token source TrayApp handed in. TrayApp closes the card when the run ends and
 * disposes the token source after that, so the card touches it only while it is closing.
 */
namespace LiteShot;

/// <summary>Progress for one AI run, with a way to stop it.</summary>
internal sealed class AiProgressForm : Form
{
    readonly CancellationTokenSource cts;
    readonly Label status;

    public AiProgressForm(string title, string modelLabel, CancellationTokenSource cts)
    {
        this.cts = cts;
        var theme = new SettingsTheme();

        Text = "LiteShot — " + title;
        Icon = TrayApp.AppIcon;
        Font = new Font("Segoe UI", 10);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);
        BackColor = theme.Window;
        ForeColor = theme.Text;

        var cancel = new Button { Text = "Cancel", AutoSize = true, Margin = new Padding(0, 12, 0, 0), Anchor = AnchorStyles.Right };
        cancel.Click += (_, _) => Close();
        CancelButton = cancel;

        status = new Label { Text = "Starting…", AutoSize = true, UseMnemonic = false, ForeColor = theme.SubText, Margin = new Padding(0, 8, 0, 0) };
        var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
        layout.Controls.Add(new Label { Text = title, AutoSize = true, UseMnemonic = false, Font = new Font(Font.FontFamily, 13, FontStyle.Bold) });
        layout.Controls.Add(new Label { Text = "with " + modelLabel, AutoSize = true, UseMnemonic = false, ForeColor = theme.SubText });
        layout.Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Width = 320, Height = 6, Margin = new Padding(0, 12, 0, 0) });
        layout.Controls.Add(status);
        layout.Controls.Add(cancel);
        Controls.Add(layout);
    }

    /// <summary>The service's latest word on the run, such as "Queued…" or "Generating…".</summary>
    public void SetStatus(string text) => status.Text = text;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Native.ApplyWindowChrome(Handle, new SettingsTheme().Dark);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Closing stops the run; once it has finished, the cancel changes nothing.
        cts.Cancel();
        base.OnFormClosed(e);
    }
}
