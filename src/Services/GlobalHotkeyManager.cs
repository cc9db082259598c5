/*
 * Registers up to four system-wide hotkeys against one window handle and turns their WM_HOTKEY
 * messages into string identifiers. Initialize must run first to attach a message hook to the
 * window. RegisterHotkeys then registers each non-empty combination under a fixed numeric id and
 * records which ids succeeded. The hook looks up incoming ids in that record and raises
 * OnHotkeyActivated, and UnregisterAll and Dispose release only the recorded ids.
 */
using CustomVKBw.Models;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace CustomVKBw.Services;

public class GlobalHotkeyManager : IDisposable
{
    public const int WM_HOTKEY = 0x0312;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    private nint _hwnd = nint.Zero;
    private HwndSource? _source;
    private bool _registered;
    /// <summary>
    /// Holds only ids whose RegisterHotKey call succeeded, so a combination already taken elsewhere
    /// is never reported or unregistered.
    /// </summary>
    private readonly Dictionary<int, string> _idToIdentifier = new();

    /// <summary>
    /// Fired once per matched hotkey press, carrying a stable identifier
    /// (<c>K</c>, <c>1</c>, <c>2</c>, <c>3</c>).
    /// </summary>
    public event Action<string>? OnHotkeyActivated;

    public void Initialize(nint hwnd)
    {
        // Same handle with a hook already attached: existing registrations stay as they are.
        if (_hwnd == hwnd && _source != null) return;

        if (_source != null)
        {
            // Runs before _hwnd changes, because UnregisterHotKey must name the window the ids
            // were registered to.
            UnregisterAll();
            _source.RemoveHook(WndProc);
        }

        _hwnd = hwnd;
        _source = HwndSource.FromHwnd(hwnd);
        // If no HwndSource exists for the handle, no hook is attached and no hotkey is ever
        // reported.
        _source?.AddHook(WndProc);
    }

    public void RegisterHotkeys(HotkeySettings settings)
    {
        UnregisterAll();

        // Windows echoes the numeric ids 1–4 back in wParam, and subscribers receive the string
        // identifiers.
        var map = new (string identifier, HotkeyConfig config, int id)[]
        {
            ("K", settings.ToggleKeyboard, 1),
            ("1", settings.SwitchPalette1, 2),
            ("2", settings.SwitchPalette2, 3),
            ("3", settings.SwitchPalette3, 4)
        };

        foreach (var (identifier, conf, id) in map)
        {
            if (conf.IsEmpty) continue;
            // MOD_NOREPEAT (0x4000) — ignore auto-repeat key-down events. Without
            // this, holding the toggle hotkey spams the dispatcher.
            uint mods = (uint)(conf.Modifiers | HotkeyConfig.MOD_NOREPEAT);
            if (RegisterHotKey(_hwnd, id, mods, (uint)conf.KeyCode))
            {
                _idToIdentifier[id] = identifier;
            }
        }

        _registered = true;
    }

    public void Reregister(HotkeySettings settings)
    {
        UnregisterAll();
        RegisterHotkeys(settings);
    }

    private void UnregisterAll()
    {
        if (!_registered) return;
        foreach (var id in _idToIdentifier.Keys)
        {
            UnregisterHotKey(_hwnd, id);
        }
        _idToIdentifier.Clear();
        _registered = false;
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY)
        {
            int id = wParam.ToInt32();
            if (_idToIdentifier.TryGetValue(id, out var identifier))
            {
                OnHotkeyActivated?.Invoke(identifier);
                // For unknown ids, handled stays false and the message is left to other hooks.
                handled = true;
            }
        }
        return nint.Zero;
    }

    public void Dispose()
    {
        UnregisterAll();
        _source?.RemoveHook(WndProc);
    }
}
