using System.Runtime.CompilerServices;

namespace LiteShot;

/// <summary>
/// A control's DPI. Control.DeviceDpi is missing from Mono's WinForms, where naming it makes the
/// calling method fail to compile at run time; it is read in a method of its own, so only that
/// method fails. Mono's WinForms works at 96.
/// </summary>
internal static class Dpi
{
    public static int Of(Control c)
    {
        try { return DeviceDpi(c); }
        catch (MissingMethodException) { return 96; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static int DeviceDpi(Control c) => c.DeviceDpi;
}
