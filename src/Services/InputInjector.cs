/*
 * Types text into whichever window has keyboard focus by synthesizing Unicode key events through
 * SendInput, one key-down/key-up pair per UTF-16 code unit.
 */
using System.Runtime.InteropServices;

namespace CustomVKBw.Services;

public static class InputInjector
{
    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_UNICODE = 0x0004;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    private struct INPUT
    {
        public uint type;
        public INPUTUNION u;
    }

    /// <summary>
    /// The union overlays mouse and keyboard data so INPUT has the size Windows expects, which is
    /// the size passed as cbSize.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct INPUTUNION
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    private struct MOUSEINPUT
    {
        public int dx; public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>
    /// An empty string sends nothing; a character outside the Basic Multilingual Plane goes out as
    /// two separate pairs, one per surrogate.
    /// </summary>
    public static void InsertText(string text)
    {
        // Sends each char as a KEYEVENTF_UNICODE down/up pair via SendInput.
        foreach (var c in text)
        {
            INPUT[] inputs = new INPUT[2];
            int size = Marshal.SizeOf(typeof(INPUT));

            inputs[0].type = INPUT_KEYBOARD;
            // With KEYEVENTF_UNICODE the virtual-key code is zero and the character travels in
            // wScan.
            inputs[0].u.ki.wVk = 0;
            inputs[0].u.ki.wScan = c;
            inputs[0].u.ki.dwFlags = KEYEVENTF_UNICODE;

            inputs[1].type = INPUT_KEYBOARD;
            inputs[1].u.ki.wVk = 0;
            inputs[1].u.ki.wScan = c;
            inputs[1].u.ki.dwFlags = KEYEVENTF_UNICODE | KEYEVENTF_KEYUP;

            SendInput(2, inputs, size);
        }
    }
}
