using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using LiteShot.Overlay;

namespace LiteShot;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Flags may stand anywhere and in any case; the first other argument names a one-shot
        // capture.
        bool exit = false, startup = false, updated = false;
        int waitFor = 0;
        string? mode = null;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "--exit": exit = true; break;
                case "--startup": startup = true; break;
                case "--updated": updated = true; break;
                case "--wait": if (i + 1 < args.Length) int.TryParse(args[++i], out waitFor); break;
                default: mode ??= args[i]; break;
            }
        }

        // After an update the old process may still hold the mutex; waiting here keeps the new
        // one from taking it for a second launch.
        if (waitFor != 0)
        {
            try
            {
                using var old = Process.GetProcessById(waitFor);
                // Polled: under Mono WaitForExit returns at once for a process that isn't our child.
                for (int waited = 0; !old.HasExited && waited < 10000; waited += 100) Thread.Sleep(100);
            }
            catch (ArgumentException) { /* already gone */ }
        }

        if (exit)
        {
            Ipc.RequestExit();
            return;
        }

        // Mutex name is shared by every instance; owner is false when another process already
        // holds it.
        using var mutex = new Mutex(true, "LiteShot.SingleInstance", out bool owner);
        if (!owner)
        {
            // Уже запущен — просим его сделать снимок и немедленно выходим,
            // чтобы второй процесс не успевал отпустить слушателя глобальной клавиши.
            // A launch at sign-in or after an update only needs the running instance, not a capture.
            if (!startup && !updated) Ipc.RequestCapture();
            return;
        }

        // async void failures reach ThreadException; they are logged and the app keeps running.
        Application.ThreadException += (_, e) => Log(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Log(ex);
        };
        ApplicationConfiguration.Initialize();

        // A mode names a one-shot capture; the process exits without staying in the tray.
        if (mode != null)
        {
            // Командный режим (хоткей из AutoHotkey/Raycast): сделать один снимок и выйти.
            TrayApp.RunOnce(mode);
            return;
        }

        using var app = new TrayApp(startup, updated);
        // Runs with no main form; the message loop lives until the tray app ends it.
        Application.Run(app);
    }

    public static string? Version =>
        typeof(Program).Assembly.GetName().Version?.ToString(3);

    /// <summary>
    /// Appends the time and the exception to LiteShot.log in the local application data folder.
    /// Never throws.
    /// </summary>
    internal static void Log(Exception ex)
    {
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiteShot");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "LiteShot.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {ex}{Environment.NewLine}");
        }
        catch { /* ignore */ }
    }
}
