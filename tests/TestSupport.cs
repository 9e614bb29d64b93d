using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using LiteShot.Overlay;

namespace LiteShot.Tests;

/// <summary>
/// Helpers the window tests share: a single-threaded apartment, pumping until async work lands,
/// a gradient picture, reaching the overlay's private members by name, and putting the settings
/// and their file back.
/// </summary>
static class TestSupport
{
    internal const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>Forms and the clipboard want a single-threaded apartment.</summary>
    internal static void Sta(Action body)
    {
        Exception? error = null;
        var thread = new Thread(() => { try { body(); } catch (Exception e) { error = e; } });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>Keeps posted continuations for Pump to run on the test's thread: Mono's WinForms
    /// context sends them to whichever thread first made it, which may be gone.</summary>
    internal sealed class PumpContext : SynchronizationContext
    {
        internal readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object?)> Queue = new();
        public override void Post(SendOrPostCallback d, object? state) => Queue.Enqueue((d, state));
    }

    /// <summary>Runs posted work and window messages until done, for at most the given seconds.</summary>
    internal static bool Pump(Func<bool> done, int seconds = 10)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!done() && DateTime.Now < until)
        {
            if (SynchronizationContext.Current is PumpContext context)
                while (context.Queue.TryDequeue(out var work)) work.Item1(work.Item2);
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return done();
    }

    /// <summary>The gradient's pixel at (x, y): red is x, green is y.</summary>
    internal static int Source(int x, int y) => Color.FromArgb(x & 255, y & 255, 128).ToArgb();

    internal static Bitmap Gradient(int w, int h)
    {
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        var px = new int[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) px[y * w + x] = Source(x, y);
        for (int y = 0; y < h; y++) Marshal.Copy(px, y * w, data.Scan0 + y * data.Stride, w);
        bmp.UnlockBits(data);
        return bmp;
    }

    internal static Bitmap Solid(int w, int h, Color c)
    {
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.Clear(c);
        return bmp;
    }

    /// <summary>How many pixels of the area differ between the two pictures.</summary>
    internal static int Changed(Bitmap a, Bitmap b, Rectangle area)
    {
        int n = 0;
        for (int y = area.Top; y < area.Bottom; y++)
            for (int x = area.Left; x < area.Right; x++)
                if (a.GetPixel(x, y).ToArgb() != b.GetPixel(x, y).ToArgb()) n++;
        return n;
    }

    internal static object? Call(object? o, string name, params object?[] args)
    {
        var m = typeof(CaptureOverlay).GetMethod(name, Any) ?? throw new MissingMethodException(name);
        try { return m.Invoke(o, args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException!).Throw(); throw; }
    }

    internal static T Field<T>(object o, string name) => (T)typeof(CaptureOverlay).GetField(name, Any)!.GetValue(o)!;
    internal static T Prop<T>(object o, string name) => (T)typeof(CaptureOverlay).GetProperty(name, Any)!.GetValue(o)!;

    internal static void Mouse(CaptureOverlay o, string handler, int x, int y, MouseButtons button = MouseButtons.Left) =>
        Call(o, handler, new MouseEventArgs(button, 1, x, y, 0));

    /// <summary>A key as the window receives it.</summary>
    internal static bool Press(CaptureOverlay o, Keys k)
    {
        var args = new object?[] { Message.Create(IntPtr.Zero, 0x100, IntPtr.Zero, IntPtr.Zero), k };
        return (bool)Call(o, "ProcessCmdKey", args)!;
    }

    /// <summary>Sets every property of AppSettings.Current back to the values serialized earlier.</summary>
    internal static void RestoreSettings(string memory)
    {
        var saved = JsonSerializer.Deserialize<AppSettings>(memory)!;
        foreach (var p in typeof(AppSettings).GetProperties().Where(p => p.GetSetMethod() is { IsStatic: false }))
            p.SetValue(AppSettings.Current, p.GetValue(saved));
    }

    /// <summary>Keeps settings.json as it was and writes it back (or deletes it) on Dispose.</summary>
    internal sealed class SettingsFileBackup : IDisposable
    {
        readonly string file = Path.Combine(AppSettings.Directory, "settings.json");
        readonly byte[]? bytes;

        public SettingsFileBackup() => bytes = File.Exists(file) ? File.ReadAllBytes(file) : null;

        public void Dispose()
        {
            if (bytes != null) File.WriteAllBytes(file, bytes);
            else if (File.Exists(file)) File.Delete(file);
        }
    }
}
