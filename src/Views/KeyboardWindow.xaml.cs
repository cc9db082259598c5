using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using CustomVKBw.ViewModels;

namespace CustomVKBw.Views;

/// <summary>
/// Hosts KeyboardView. The window never takes the focus unless an inline form asks for it, so a
/// click on a symbol leaves the focus in the user's window, where InputInjector types.
/// </summary>
public partial class KeyboardWindow : Window
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    /// <summary>
    /// KeyboardView turns this off in reorder mode, so a press on the canvas drags a symbol and
    /// not the window.
    /// </summary>
    public bool IsMovableByBackground { get; set; } = true;

    public KeyboardWindow()
    {
        InitializeComponent();
        // SourceInitialized is raised when the handle is made, which App forces with EnsureHandle
        // before the first Show.
        SourceInitialized += (_, _) => SetNoActivate(true);
    }

    /// <summary>
    /// KeyboardView wires its handlers and builds its UI when its DataContext becomes the view
    /// model.
    /// </summary>
    public void SetViewModel(KeyboardViewModel vm) => KeyboardHost.DataContext = vm;

    /// <summary>
    /// The inline add and save TextBoxes only receive keys while the window may be activated.
    /// </summary>
    public void SetAllowActivation(bool allow)
    {
        SetNoActivate(!allow);
        if (allow) Activate();
    }

    private void SetNoActivate(bool noActivate)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == nint.Zero) return;
        int style = GetWindowLong(hwnd, GWL_EXSTYLE);
        SetWindowLong(hwnd, GWL_EXSTYLE, noActivate ? style | WS_EX_NOACTIVATE : style & ~WS_EX_NOACTIVATE);
    }

    /// <summary>
    /// Only a press that no element inside handled moves the window; buttons mark theirs handled.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // DragMove throws unless the left button is down.
        if (!e.Handled && IsMovableByBackground && e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
