/*
 * Describes a keyboard shortcut as a key code plus a bit set of modifier flags, and turns it into
 * display text. DisplayString lists the set modifiers in the fixed order Ctrl, Alt, Shift, Win and
 * then adds the key name from KeyCodeToString. So DefaultToggle (0x4B with Alt and Shift) shows as
 * Alt+Shift+K. Clone copies both numbers into a new instance.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace CustomVKBw.Models;

public class HotkeyConfig
{
    /// <summary>
    /// Single-bit flags that are combined with bitwise OR into Modifiers; DisplayString tests Ctrl,
    /// Alt, Shift and Win with a bitwise AND.
    /// </summary>
    public const int MOD_ALT = 0x0001;
    public const int MOD_CTRL = 0x0002;
    public const int MOD_SHIFT = 0x0004;
    public const int MOD_WIN = 0x0008;
    public const int MOD_NOREPEAT = 0x4000;

    public int KeyCode { get; set; }
    public int Modifiers { get; set; }

    /// <summary>
    /// Both fields must be zero to count as empty. A modifier with key code 0 is not empty and
    /// displays as, for example, Alt+Key00.
    /// </summary>
    public bool IsEmpty => KeyCode == 0 && Modifiers == 0;

    public static HotkeyConfig DefaultToggle => new() { KeyCode = 0x4B, Modifiers = MOD_ALT | MOD_SHIFT };
    public static HotkeyConfig DefaultSwitch1 => new() { KeyCode = 0x31, Modifiers = MOD_ALT | MOD_SHIFT };
    public static HotkeyConfig DefaultSwitch2 => new() { KeyCode = 0x32, Modifiers = MOD_ALT | MOD_SHIFT };
    public static HotkeyConfig DefaultSwitch3 => new() { KeyCode = 0x33, Modifiers = MOD_ALT | MOD_SHIFT };
    public static readonly HotkeyConfig Empty = new() { KeyCode = 0, Modifiers = 0 };

    public string DisplayString
    {
        get
        {
            if (IsEmpty)
                return "—";
            var parts = new System.Collections.Generic.List<string>();
            if ((Modifiers & MOD_CTRL) != 0) parts.Add("Ctrl");
            if ((Modifiers & MOD_ALT) != 0) parts.Add("Alt");
            if ((Modifiers & MOD_SHIFT) != 0) parts.Add("Shift");
            if ((Modifiers & MOD_WIN) != 0) parts.Add("Win");
            var key = KeyCodeToString(KeyCode);
            parts.Add(key);
            return string.Join("+", parts);
        }
    }

    /// <summary>
    /// Digits 0x30–0x39 and letters 0x41–0x5A print as the character with that code. Function keys
    /// count up from 0x70, so 0x70 gives F1 and 0x87 gives F24. Any code without a case falls back
    /// to Key plus two hex digits, so 0xFF gives KeyFF.
    /// </summary>
    public static string KeyCodeToString(int vk) => vk switch
    {
        >= 0x30 and <= 0x39 => ((char)vk).ToString(),
        >= 0x41 and <= 0x5A => ((char)vk).ToString(),
        0x20 => "Space",
        0x09 => "Tab",
        0x0D => "Enter",
        0x1B => "Esc",
        0x08 => "Backspace",
        0x2E => "Delete",
        0x25 => "←",
        0x26 => "↑",
        0x27 => "→",
        0x28 => "↓",
        0x21 => "PgUp",
        0x22 => "PgDn",
        0x24 => "Home",
        0x23 => "End",
        0x2D => "Insert",
        0x60 => "Num0",
        0x61 => "Num1",
        0x62 => "Num2",
        0x63 => "Num3",
        0x64 => "Num4",
        0x65 => "Num5",
        0x66 => "Num6",
        0x67 => "Num7",
        0x68 => "Num8",
        0x69 => "Num9",
        0x6A => "Num*",
        0x6B => "Num+",
        0x6D => "Num-",
        0x6E => "Num.",
        0x6F => "Num/",
        >= 0x70 and <= 0x87 => $"F{vk - 0x6F}",
        0xBA => ";",
        0xBB => "=",
        0xBC => ",",
        0xBD => "-",
        0xBE => ".",
        0xBF => "/",
        0xC0 => "`",
        0xDB => "[",
        0xDC => "\\",
        0xDD => "]",
        0xDE => "'",
        _ => $"Key{vk:X2}"
    };

    public HotkeyConfig Clone() => new() { KeyCode = KeyCode, Modifiers = Modifiers };
}
