namespace LiteShot;

/// <summary>
/// Requests to the running instance, through the named events TrayApp listens on. The
/// constructor creates or opens the event (OpenExisting would throw until the running instance has
/// created it). Windows keeps an event only while a handle is open, so a signal sent before the
/// running instance has created its own is lost. Errors are swallowed: the caller exits at once.
/// </summary>
internal static class Ipc
{
    const string CaptureRequest = "Local\\LiteShot.CaptureRequest.6A1F";
    const string ExitRequest = "Local\\LiteShot.ExitRequest.6A1F";

    /// <summary>Asks the running instance to take a screenshot.</summary>
    public static void RequestCapture() => Signal(CaptureRequest);

    /// <summary>Asks the running instance to quit.</summary>
    public static void RequestExit() => Signal(ExitRequest);

    static void Signal(string name)
    {
        try
        {
            using var e = new EventWaitHandle(false, EventResetMode.AutoReset, name);
            e.Set();
        }
        catch { /* ignore */ }
    }
}
