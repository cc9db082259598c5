using System.Globalization;
using System.Runtime.CompilerServices;
using CustomVKBw.Services;
using CustomVKBw.ViewModels;
using Xunit;

// Every test shares the one data folder that AppStorage fixes on first use.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomVKBw.Tests;

/// <summary>
/// Points the user's application-data folder at a fresh temporary folder before AppStorage is
/// first touched, so no test reads or writes the real user's data. Each test starts empty.
/// </summary>
public abstract class TestData
{
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        var root = Path.Combine(Path.GetTempPath(), "CustomVKBw.Tests." + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // On Linux, where the tests run, ApplicationData is read from XDG_CONFIG_HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        // Factory presets and the "auto" language follow the UI culture; tests that need another
        // one set it themselves.
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("en-US");
    }

    protected static readonly string AppDataRoot = Path.GetDirectoryName(AppStorage.DataDir)!;

    protected TestData()
    {
        foreach (var dir in Directory.GetDirectories(AppDataRoot))
            Directory.Delete(dir, recursive: true);
    }

    /// <summary>
    /// The services and view model as App.OnStartup creates them.
    /// </summary>
    protected static KeyboardViewModel StartApp()
    {
        AppStorage.MigrateLegacyData();
        var loc = new LocalizationManager();
        var palette = new PaletteManager();
        var hotkey = new HotkeySettings();
        var license = new LicenseManager();
        license.CheckLicenseOnLaunch();
        return new KeyboardViewModel(palette, loc, hotkey, license, new UpdateManager());
    }
}
