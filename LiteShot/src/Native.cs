/*
 * Declares the Win32, DWM and GDI entry points that LiteShot calls, grouped by use: a low-level
 * keyboard hook with its own message loop, window chrome and cue banners, cursor and icon drawing,
 * private fonts, window enumeration, monitor DPI, and synthetic mouse-wheel input. Two helpers
 * wrap calls themselves. They return at once off Windows and ignore a missing library or entry
 * point, so a Mono run simply goes without the effect.
 */
using System.Runtime.InteropServices;

namespace LiteShot;

/// <summary>
/// The Win32 declarations LiteShot calls. Callers guard them with <see cref="IsWindows"/> or a
/// catch: elsewhere (Mono on Linux) the libraries or their entry points are missing.
/// </summary>
internal static class Native
{
    /// <summary>True on Windows, where the declarations below can be called.</summary>
    public static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    // -------------------------------------------------------------- keyboard hook

    public delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Hook id for SetWindowsHookEx; a low-level hook is called on the thread that installed it, so
    /// that thread has to run a GetMessage loop.
    /// </summary>
    public const int WH_KEYBOARD_LL = 13;
    public const int WM_KEYDOWN = 0x100;
    public const int WM_SYSKEYDOWN = 0x104;
    /// <summary>
    /// Posting this to the hook thread with PostThreadMessage makes GetMessage return 0, which ends
    /// that loop.
    /// </summary>
    public const uint WM_QUIT = 0x12;

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int x, y;
    }

    /// <summary>
    /// Field order and IntPtr widths follow the native MSG, so the layout holds on both 32- and
    /// 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam, lParam;
        public uint time;
        public POINT pt;
    }

    /// <summary>
    /// What a low-level keyboard hook's lParam points at; it is read with Marshal.PtrToStructure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode, scanCode, flags, time;
        public IntPtr dwExtraInfo;
    }

    /// <summary>
    /// PostThreadMessage needs this native thread id; a managed thread id is a different number.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();

    /// <summary>
    /// Passing null gives the running executable's module, which serves as hMod for a low-level
    /// hook.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr GetModuleHandle(string? lpModuleName);

    /// <summary>
    /// The delegate passed here must stay referenced for as long as the hook is installed, since
    /// native code holds only a pointer the garbage collector can't see.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    /// <summary>
    /// Returns 0 on WM_QUIT and -1 on error, so a loop should continue only while the result is
    /// above 0.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    public static extern bool TranslateMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    public static extern IntPtr DispatchMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    public static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// The high bit, which makes the short negative, means the key is down at the time of the call.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    public static extern bool PostThreadMessage(uint idThread, uint Msg, IntPtr wParam, IntPtr lParam);

    // -------------------------------------------------------------- window chrome and cue banners

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

    /// <summary>
    /// Overloads that differ only in the out type: extended frame bounds fill a RECT, cloaking
    /// fills an int, and cbAttribute must match that size.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out RECT pvAttribute, int cbAttribute);

    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);

    /// <summary>
    /// The visible frame, without the invisible resize borders that GetWindowRect includes.
    /// </summary>
    public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    /// <summary>
    /// Nonzero for a window that DWM hides even though IsWindowVisible reports it as visible.
    /// </summary>
    public const int DWMWA_CLOAKED = 14;

    /// <summary>
    /// Dark or light title bar and borders, the corner preference (2 = round, Windows 11) and, for
    /// top-level windows, the Mica backdrop. Each attribute the running Windows doesn't know fails
    /// on its own and is ignored.
    /// </summary>
    public static void ApplyWindowChrome(IntPtr hwnd, bool dark, int cornerPreference = 2, bool backdrop = false)
    {
        if (!IsWindows) return;
        // Failing HRESULTs are returned and ignored, so an attribute this Windows lacks doesn't
        // stop the ones after it.
        try
        {
            // USE_IMMERSIVE_DARK_MODE was 19 before build 18985 and 20 since.
            int on = dark ? 1 : 0;
            DwmSetWindowAttribute(hwnd, Environment.OSVersion.Version.Build >= 18985 ? 20 : 19, ref on, sizeof(int));
            int corner = cornerPreference;
            DwmSetWindowAttribute(hwnd, 33, ref corner, sizeof(int));        // WINDOW_CORNER_PREFERENCE
            // AiResultForm and AskAiForm pass true, while AiProgressForm keeps the default false
            // and gets only the dark mode and round corners.
            if (backdrop)
            {
                int mica = 2;
                DwmSetWindowAttribute(hwnd, 38, ref mica, sizeof(int));      // SYSTEMBACKDROP_TYPE
            }
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    /// <summary>
    /// CharSet.Unicode marshals lParam as a UTF-16 string pointer, which is what EM_SETCUEBANNER
    /// reads.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, string lParam);

    const int EM_SETCUEBANNER = 0x1501;

    /// <summary>
    /// The grey hint an empty text box shows. Sent when the box's handle exists and again each
    /// time it is created, so a box not yet shown gets it too; the handle is never forced.
    /// </summary>
    public static void SetCueBanner(TextBox box, string text)
    {
        if (!IsWindows) return;
        void Send()
        {
            // A wParam of 1 keeps the hint visible while the box has focus, as long as it is
            // empty.
            try { SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, text); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
        box.HandleCreated += (_, _) => Send();
        if (box.IsHandleCreated) Send();
    }

    // -------------------------------------------------------------- icons and cursors

    [StructLayout(LayoutKind.Sequential)]
    public struct ICONINFO
    {
        /// <summary>
        /// A bool field marshals as the 4-byte Win32 BOOL, which keeps the native layout.
        /// </summary>
        public bool fIcon;
        public int xHotspot, yHotspot;
        /// <summary>
        /// GetIconInfo creates both bitmaps, and the caller must free each one with DeleteObject.
        /// </summary>
        public IntPtr hbmMask, hbmColor;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CURSORINFO
    {
        /// <summary>
        /// cbSize must be set to Marshal.SizeOf&lt;CURSORINFO&gt;() before GetCursorInfo, or the
        /// call fails.
        /// </summary>
        public int cbSize, flags;
        public IntPtr hCursor;
        public POINT ptScreenPos;
    }

    public const int CURSOR_SHOWING = 1;
    public const int DI_NORMAL = 3;

    [DllImport("user32.dll")]
    public static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO piconinfo);

    [DllImport("user32.dll")]
    public static extern IntPtr CreateIconIndirect(ref ICONINFO piconinfo);

    [DllImport("user32.dll")]
    public static extern bool DestroyIcon(IntPtr hIcon);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(IntPtr hObject);

    [DllImport("user32.dll")]
    public static extern bool GetCursorInfo(ref CURSORINFO pci);

    [DllImport("user32.dll")]
    public static extern bool DrawIconEx(IntPtr hdc, int xLeft, int yTop, IntPtr hIcon, int cxWidth, int cyWidth,
                                         int istepIfAniCur, IntPtr hbrFlickerFreeDraw, int diFlags);

    // -------------------------------------------------------------- fonts

    public const uint FR_PRIVATE = 0x10;

    /// <summary>
    /// Fonts added this way are private to the process and are released when it exits; pcFonts
    /// reports how many were installed.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, out uint pcFonts);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    public static extern int AddFontResourceEx(string lpszFilename, uint fl, IntPtr pdv);

    // -------------------------------------------------------------- windows

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        /// <summary>
        /// Right and bottom are exclusive: a window from 100 to 300 is 200 pixels wide.
        /// </summary>
        public int left, top, right, bottom;
    }

    /// <summary>
    /// Returning false stops the enumeration, and the delegate must stay alive until EnumWindows
    /// returns.
    /// </summary>
    public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    public const int GWL_EXSTYLE = -20;
    /// <summary>
    /// Windows with this extended style stay out of the taskbar and Alt+Tab.
    /// </summary>
    public const int WS_EX_TOOLWINDOW = 0x80;

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    // -------------------------------------------------------------- monitors and DPI

    public const uint MONITOR_DEFAULTTONEAREST = 2;
    /// <summary>
    /// Effective DPI includes the user's scaling, where 96 is 100%; at 150% the call reports 144.
    /// </summary>
    public const int MDT_EFFECTIVE_DPI = 0;

    [DllImport("user32.dll")]
    public static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);

    [DllImport("shcore.dll")]
    public static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    public static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    [DllImport("user32.dll")]
    public static extern bool SetProcessDPIAware();

    // -------------------------------------------------------------- input and system settings

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        /// <summary>
        /// For a wheel event dx and dy are ignored and mouseData carries the delta, 120 per notch,
        /// positive away from the user.
        /// </summary>
        public int dx, dy;
        public int mouseData;
        public uint dwFlags, time;
        public IntPtr dwExtraInfo;
    }

    /// <summary>
    /// MOUSEINPUT is the largest member of the native union, so this struct has its size and
    /// Marshal.SizeOf&lt;INPUT&gt;() is the cbSize SendInput expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        /// <summary>
        /// On 64-bit the IntPtr in MOUSEINPUT aligns mi to 8, which gives the padding after type
        /// that the native union has.
        /// </summary>
        public uint type;
        public MOUSEINPUT mi;
    }

    public const uint INPUT_MOUSE = 0;
    public const uint MOUSEEVENTF_WHEEL = 0x0800;

    /// <summary>
    /// Returns the number of events inserted, and 0 when input was blocked.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    public const uint SPI_GETCLIENTAREAANIMATION = 0x1042;

    /// <summary>
    /// For SPI_GETCLIENTAREAANIMATION pvParam receives a BOOL, where 0 means the user has turned
    /// animations off.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, out int pvParam, uint fWinIni);
}
