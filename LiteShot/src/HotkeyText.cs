namespace LiteShot;

/// <summary>
/// How a shortcut reads in the menus, balloons and settings: "Ctrl + Shift + PrtScn". Settings
/// splits the text on " + " into keycaps.
/// </summary>
internal static class HotkeyText
{
    public static string Format(Keys keys)
    {
        var parts = new List<string>();
        if (keys.HasFlag(Keys.Control)) parts.Add("Ctrl");
        if (keys.HasFlag(Keys.Shift)) parts.Add("Shift");
        if (keys.HasFlag(Keys.Alt)) parts.Add("Alt");
        Keys key = keys & Keys.KeyCode;
        if (key != Keys.None) parts.Add(KeyName(key));
        return parts.Count == 0 ? "None" : string.Join(" + ", parts);
    }

    /// <summary>
    /// Named case by case: Keys has aliases (PrintScreen/Snapshot, Next/PageDown, Prior/PageUp,
    /// Return/Enter, Capital/CapsLock) and ToString may give either name.
    /// </summary>
    static string KeyName(Keys key) => key switch
    {
        Keys.PrintScreen => "PrtScn",
        Keys.Return => "Enter",
        Keys.Escape => "Esc",
        Keys.Back => "Backspace",
        Keys.Delete => "Del",
        Keys.PageUp => "PgUp",
        Keys.Next => "PgDn",
        Keys.Capital => "CapsLock",
        Keys.Left => "←",
        Keys.Up => "↑",
        Keys.Right => "→",
        Keys.Down => "↓",
        Keys.Space => "Space",
        Keys.OemMinus => "-",
        Keys.Oemplus => "=",
        Keys.OemOpenBrackets => "[",
        Keys.OemCloseBrackets => "]",
        Keys.OemSemicolon => ";",
        Keys.OemQuotes => "'",
        Keys.Oemcomma => ",",
        Keys.OemPeriod => ".",
        Keys.OemQuestion => "/",
        Keys.OemPipe or Keys.OemBackslash => "\\",
        Keys.Oemtilde => "`",
        >= Keys.D0 and <= Keys.D9 => ((char)('0' + (key - Keys.D0))).ToString(),
        >= Keys.NumPad0 and <= Keys.NumPad9 => "Num " + (key - Keys.NumPad0),
        >= Keys.F1 and <= Keys.F24 => "F" + (key - Keys.F1 + 1),
        _ => key.ToString(),
    };
}
