using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace LiteShot;

/// <summary>
/// A low-level keyboard hook (WH_KEYBOARD_LL) that swallows the configured hotkeys, or every
/// non-modifier key while an interceptor is set, and raises them on the invoker's thread.
/// Presses made while a Win key is held pass through untouched.
///
/// The hook thread owns the handle and pumps its own messages.
/// </summary>
internal sealed class KeyboardHook : IDisposable
{
    /// <summary>
    /// Volatile because the UI thread sets it while the hook thread reads it.
    /// </summary>
    private static volatile Action<Keys>? interceptor;

    /// <summary>When set, receives every non-modifier key press (except Tab) instead of the hotkeys.</summary>
    public static Action<Keys>? Interceptor
    {
        get => interceptor;
        set => interceptor = value;
    }

    public event Action<Keys>? Pressed;

    private readonly Control invoker;
    private readonly Thread thread;
    private readonly ManualResetEventSlim ready = new();
    private Native.LowLevelKeyboardProc? proc;
    private IntPtr handle;
    private uint threadId;
    /// <summary>
    /// Replaced as a whole array rather than edited in place, so the hook thread always reads a
    /// complete list.
    /// </summary>
    private volatile Keys[] hotkeys = Array.Empty<Keys>();

    /// <summary>
    /// Touched only on the hook thread, so it needs no synchronisation.
    /// </summary>
    private int heldVk = -1; // the shortcut key whose press/repeats we are swallowing

    public KeyboardHook(Control invoker)
    {
        this.invoker = invoker;
        thread = new Thread(Run) { IsBackground = true, Name = "LiteShot keyboard hook" };
        thread.Start();
        // Waits at most 3 seconds for the hook to install; afterwards check IsInstalled rather
        // than assume it succeeded.
        ready.Wait(3000);
    }

    public bool IsInstalled => handle != IntPtr.Zero;

    /// <summary>
    /// Keys.None is dropped so a cleared shortcut slot can never match.
    /// </summary>
    public void SetHotkeys(params Keys[] keys) => hotkeys = keys.Where(k => k != Keys.None).ToArray();

    private void Run()
    {
        // Where user32/kernel32 are missing (Mono on Linux) the calls throw; an exception here
        // would end the process. The hook then stays uninstalled (IsInstalled is false) and the
        // constructor stops waiting at once.
        try
        {
            threadId = Native.GetCurrentThreadId();
            // Windows keeps only a native pointer to the delegate, so the field has to stay alive for
            // as long as the hook is installed.
            proc = Callback; // keep a reference: a collected delegate would crash the hook
            handle = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, proc, Native.GetModuleHandle(null), 0);
            ready.Set();
            // Low-level hook callbacks are delivered through this thread's message loop, so the loop
            // must keep running for the hook to fire. WM_QUIT ends it.
            while (Native.GetMessage(out Native.MSG msg, IntPtr.Zero, 0, 0) > 0)
            {
                Native.TranslateMessage(ref msg);
                Native.DispatchMessage(ref msg);
            }
            if (handle != IntPtr.Zero) Native.UnhookWindowsHookEx(handle);
            handle = IntPtr.Zero;
        }
        catch (Exception) { /* not installed: handle stays zero */ }
        finally
        {
            ready.Set();
        }
    }

    private IntPtr Callback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            var data = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
            int message = wParam.ToInt32();
            int vk = (int)data.vkCode;
            bool down = message == Native.WM_KEYDOWN || message == Native.WM_SYSKEYDOWN;

            // Once the down event is swallowed, its repeats and its key-up are swallowed too, so
            // the foreground window never sees half a keystroke.
            if (vk == heldVk) // autorepeat or release of a swallowed press
            {
                if (!down) heldVk = -1;
                return (IntPtr)1;
            }

            if (down && !IsModifier(vk) && !IsDown(0x5B) && !IsDown(0x5C)) // a new non-modifier press without Win held
            {
                Keys combo = (Keys)vk | CurrentModifiers();
                // Read into a local once, so a concurrent clear cannot null it between the check
                // and the call.
                var intercept = interceptor;
                // Tab is passed through so focus can still move while a shortcut is being
                // recorded.
                if (intercept != null && vk != (int)Keys.Tab)
                {
                    heldVk = vk;
                    // BeginInvoke returns at once; blocking inside a low-level hook would stall
                    // all keyboard input system-wide.
                    invoker.BeginInvoke(new Action(() => intercept(combo)));
                    return (IntPtr)1;
                }
                if (Array.IndexOf(hotkeys, combo) >= 0)
                {
                    heldVk = vk;
                    invoker.BeginInvoke(new Action(() => Pressed?.Invoke(combo)));
                    return (IntPtr)1;
                }
            }
        }
        return Native.CallNextHookEx(handle, nCode, wParam, lParam);
    }

    private static bool IsDown(int vk) => (Native.GetAsyncKeyState(vk) & 0x8000) != 0;

    private static bool IsModifier(int vk) => vk is >= 0x10 and <= 0x12 or 0x5B or 0x5C or >= 0xA0 and <= 0xA5;

    private static Keys CurrentModifiers()
    {
        Keys m = Keys.None;
        if (IsDown(0x11)) m |= Keys.Control;
        if (IsDown(0x10)) m |= Keys.Shift;
        if (IsDown(0x12)) m |= Keys.Alt;
        return m;
    }

    public void Dispose()
    {
        // The hook thread ends by itself on WM_QUIT and unhooks on its own thread. If the thread
        // never started its loop, threadId stays 0 and nothing is posted.
        try
        {
            if (threadId != 0) Native.PostThreadMessage(threadId, Native.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
        }
        catch (Exception) { /* no user32: nothing to end */ }
        thread.Join(1000);
        ready.Dispose();
    }
}
