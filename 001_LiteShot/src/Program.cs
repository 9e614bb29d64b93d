using System.Threading;
using System.Windows.Forms;
using LiteShot.Overlay;

namespace LiteShot;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Mutex name is shared by every instance; owner is false when another process already
        // holds it.
        using var mutex = new Mutex(true, "LiteShot.SingleInstance", out bool owner);
        if (!owner)
        {
            // Уже запущен — просим его сделать снимок и немедленно выходим,
            // чтобы второй процесс не успевал отпустить слушателя глобальной клавиши.
            Ipc.RequestCapture();
            return;
        }

        // The first argument names a one-shot capture; the process exits without staying in the
        // tray.
        if (args.Length > 0)
        {
            // Командный режим (хоткей из AutoHotkey/Raycast): сделать один снимок и выйти.
            TrayApp.RunOnce(args[0]);
            return;
        }

        ApplicationConfiguration.Initialize();
        using var app = new TrayApp();
        // Runs with no main form; the message loop lives until the tray app ends it.
        Application.Run();
    }

    public static string? Version =>
        typeof(Program).Assembly.GetName().Version?.ToString(3);
}
