/*
 * Runs the app as a single instance that lives in the tray and shows or hides an on-screen
 * keyboard window through one shared view model. A second launch signals the running instance
 * through a named event and exits at once. The first instance waits on that event on a background
 * task and marshals each signal to the dispatcher. Startup builds the services into the view model
 * and then subscribes to its property changes, so each visibility flip shows or hides the window
 * and rebuilds the tray menu. The keyboard window is created early so its handle can register
 * global hotkeys.
 */
using CustomVKBw.Services;
using CustomVKBw.ViewModels;
using CustomVKBw.Views;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace CustomVKBw
{
    public partial class App : Application
    {
        /// <summary>
        /// Kept in a static field so the named mutex stays owned, and the single-instance check
        /// holds, for as long as the process runs.
        /// </summary>
        private static Mutex? _singleInstanceMutex;
        private static EventWaitHandle? _showKeyboardEvent;
        private WinForms.NotifyIcon? _trayIcon;
        private KeyboardViewModel? _vm;
        private KeyboardWindow? _keyboardWindow;
        private SettingsWindow? _settingsWindow;
        private AboutWindow? _aboutWindow;

        protected override void OnStartup(StartupEventArgs e)
        {
            // 保证单例运行 (App Mutex)
            _singleInstanceMutex = new Mutex(true, "EasyGlifi_SingleInstance_Mutex", out bool createdNew);
            // createdNew is false when another process already owns the mutex name, so this
            // process only wakes that one and quits.
            if (!createdNew)
            {
                try
                {
                    // OpenExisting throws if the first instance has taken the mutex but not yet
                    // created the event; the catch swallows that, and this launch still shuts down
                    // without showing anything.
                    using var eventHandle = EventWaitHandle.OpenExisting("EasyGlifi_ShowKeyboard_Event");
                    eventHandle.Set();
                }
                catch {}
                Shutdown();
                return;
            }

            // AutoReset means each Set releases exactly one WaitOne, and the event resets itself,
            // so one later launch gives one wake-up.
            _showKeyboardEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "EasyGlifi_ShowKeyboard_Event");
            Task.Run(() => {
                try
                {
                    // The loop blocks a thread-pool thread for the life of the process; a signal
                    // that arrives before the view model exists is dropped.
                    while (_showKeyboardEvent.WaitOne())
                    {
                        // Invoke is needed because setting IsKeyboardVisible raises
                        // PropertyChanged, and that handler touches WPF windows and the tray menu.
                        Dispatcher.Invoke(() => {
                            if (_vm != null) _vm.IsKeyboardVisible = true;
                        });
                    }
                }
                catch {}
            });

            base.OnStartup(e);

            // 首次更新 v1.2+ 布局与配置路径
            AppStorage.MigrateLegacyData();
            StartupManager.RefreshPathIfEnabled();

            // 初始化服务
            var loc = new LocalizationManager();
            var palette = new PaletteManager();
            var hotkey = new HotkeySettings();
            var license = new LicenseManager();
            license.CheckLicenseOnLaunch();
            var updateManager = new UpdateManager();

            // The one view model shared by the keyboard, settings and about windows and by the
            // tray menu.
            _vm = new KeyboardViewModel(palette, loc, hotkey, license, updateManager);

            // 启动后台静默更新检查
            if (updateManager.ShouldCheckInBackground())
            {
                // Fire-and-forget: the discard drops the task, and BackgroundUpdateCheck catches
                // its own exceptions.
                _ = BackgroundUpdateCheck(updateManager);
            }

            // Visibility is driven only through this property, so the tray menu, the hotkeys and
            // the second-instance signal all go through ShowKeyboard or HideKeyboard here.
            _vm.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == "IsKeyboardVisible")
                {
                    Dispatcher.Invoke(() => 
                    {
                        if (_vm.IsKeyboardVisible) ShowKeyboard();
                        else HideKeyboard();
                        UpdateTrayMenu();
                    });
                }
            };

            // Rebuilds the menu when the language changes so its labels are re-read in the new
            // language.
            _vm.Localization.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == "CurrentLanguage")
                {
                    Dispatcher.Invoke(UpdateTrayMenu);
                }
            };

            SetupTray();

            // 启动时预热一次 Window（创建句柄并注册全局热键）
            EnsureKeyboardWindowAndHotkeys();
            
            // 开机自启动（带参数）唤醒时要求后台静默
            if (!System.Linq.Enumerable.Any(e.Args, a => string.Equals(a, "--autostart", StringComparison.OrdinalIgnoreCase)))
            {
                // Runs for a launch without --autostart (compared case-insensitively). An
                // autostart launch skips it and keeps only the tray icon and hotkeys active.
                _vm.ToggleKeyboard();
            }
        }

        private void SetupTray()
        {
            _trayIcon = new WinForms.NotifyIcon
            {
                Icon = LoadAppIcon(),
                Visible = true,
                Text = "EasyGlifi"
            };

            _trayIcon.DoubleClick += (_, _) => Dispatcher.Invoke(() => 
                _vm?.ToggleKeyboard());

            UpdateTrayMenu();
        }

        /// <summary>
        /// Rebuilds the whole menu rather than editing items, because the first label depends on
        /// visibility and every label depends on the current language.
        /// </summary>
        private void UpdateTrayMenu()
        {
            if (_vm == null) return;

            var contextMenu = new WinForms.ContextMenuStrip();
            
            var toggleText = _vm.IsKeyboardVisible ? 
                             _vm.Localization.String("hide_keyboard") : 
                             _vm.Localization.String("show_keyboard");

            contextMenu.Items.Add(toggleText, null, (_, _) => Dispatcher.Invoke(() => _vm?.ToggleKeyboard()));
            contextMenu.Items.Add(new WinForms.ToolStripSeparator());
            contextMenu.Items.Add(_vm.Localization.String("settings"), null, (_, _) => Dispatcher.Invoke(ShowSettings));
            contextMenu.Items.Add(_vm.Localization.String("about_app"), null, (_, _) => Dispatcher.Invoke(ShowAbout));
            contextMenu.Items.Add(new WinForms.ToolStripSeparator());
            contextMenu.Items.Add(_vm.Localization.String("quit"), null, (_, _) => Dispatcher.Invoke(QuitApp));
            
            // The replaced menu is disposed once the click that may have led here is done with it.
            var oldMenu = _trayIcon!.ContextMenuStrip;
            _trayIcon.ContextMenuStrip = contextMenu;
            if (oldMenu != null) Dispatcher.BeginInvoke(new Action(oldMenu.Dispose));
        }

        /// <summary>
        /// Idempotent. EnsureHandle creates the window's HWND without showing it, which the hotkey
        /// manager needs before it can register hotkeys.
        /// </summary>
        private void EnsureKeyboardWindowAndHotkeys()
        {
            if (_keyboardWindow != null) return;

            _keyboardWindow = new KeyboardWindow();
            _keyboardWindow.SetViewModel(_vm!);
            // Clearing the field lets the next ShowKeyboard build a new window and register the
            // hotkeys again on its new handle.
            _keyboardWindow.Closed += (_, _) => 
            {
                _keyboardWindow = null;
                if (_vm != null)
                    _vm.IsKeyboardVisible = false;
            };
            
            // 必须在源 Window Show 后，或者强行通过 WindowInteropHelper 才能拿到 HWND 句柄
            // 这点非常关键：注册全局热键
            var handle = new WindowInteropHelper(_keyboardWindow).EnsureHandle();
            // With a zero handle the hotkeys are left unregistered and the window is still kept.
            if (handle != IntPtr.Zero)
            {
                _vm!.HotkeyManager.Initialize(handle);
                _vm.HotkeyManager.RegisterHotkeys(_vm.HotkeySettings);
            }
        }

        private void ShowKeyboard()
        {
            EnsureKeyboardWindowAndHotkeys();
            _keyboardWindow!.Show();
        }

        private void HideKeyboard()
        {
            _keyboardWindow?.Hide();
        }

        /// <summary>
        /// Only one settings window at a time: a second request brings the open one to the front,
        /// and Closed clears the field so the next request creates a new window.
        /// </summary>
        private void ShowSettings()
        {
            if (_settingsWindow != null)
            {
                _settingsWindow.Activate();
                return;
            }

            _settingsWindow = new SettingsWindow();
            _settingsWindow.SetViewModel(_vm!);
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.Show();
        }

        private void ShowAbout()
        {
            if (_aboutWindow != null)
            {
                _aboutWindow.Activate();
                return;
            }

            _aboutWindow = new AboutWindow();
            _aboutWindow.SetViewModel(_vm!);
            _aboutWindow.Closed += (_, _) => _aboutWindow = null;
            _aboutWindow.Show();
        }

        private void QuitApp()
        {
            // Hotkeys are released and settings saved before the windows close and the application
            // shuts down.
            _vm?.HotkeyManager.Dispose();
            _vm?.SaveSettings();
            _trayIcon?.Dispose();
            _keyboardWindow?.Close();
            _settingsWindow?.Close();
            _aboutWindow?.Close();
            Shutdown();
        }

        /// <summary>
        /// RecordCheckTime runs only when CheckForUpdateAsync completes; any exception skips it and
        /// goes to the silent catch.
        /// </summary>
        private async Task BackgroundUpdateCheck(UpdateManager updateManager)
        {
            try
            {
                var update = await updateManager.CheckForUpdateAsync();
                updateManager.RecordCheckTime();
                if (update != null)
                {
                    Dispatcher.Invoke(() =>
                    {
                        // The localized prompt is a format string whose first placeholder receives
                        // the update's version; answering Yes opens its download.
                        var msg = string.Format(_vm!.Localization.String("update_available_prompt"),
                                                update.Version);
                        if (MessageBox.Show(msg, "EasyGlifi",
                                            MessageBoxButton.YesNo, MessageBoxImage.Information)
                            == MessageBoxResult.Yes)
                        {
                            updateManager.OpenDownloadUrl(update);
                        }
                    });
                }
            }
            catch
            {
                // 网络不可用或其它失败静默忽略，不打扰用户
            }
        }

        /// <summary>
        /// Falls back to the stock application icon when the embedded icon resource is not found.
        /// </summary>
        private static Drawing.Icon LoadAppIcon()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream("CustomVKBw.Resources.app.ico");
            if (stream == null) return Drawing.SystemIcons.Application;
            return new Drawing.Icon(stream);
        }

        /// <summary>
        /// Disposes the tray icon on exit, including exits that do not go through QuitApp, so the
        /// notification-area icon is removed.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            _trayIcon?.Dispose();
            base.OnExit(e);
        }
    }
}
