/*
 * Runs LicenseManager.CheckLicenseOnLaunch against values the test writes into
 * SecureStorageHelper. It covers the trial start and day count, a clock set back, and the offline
 * limit for a stored key, plus the input checks of Activate and Deactivate. Times are Unix seconds
 * written in invariant culture, so parsing does not depend on the machine's culture.
 */
using System.Globalization;
using CustomVKBw.Services;
using Xunit;

namespace CustomVKBw.Tests;

/// <summary>
/// Job 9: the 7-day trial, the clock-rollback check and the offline limit of an activated key, set
/// up only through the values a test stores itself. No test reaches the licence server.
/// </summary>
public class LicenseTests : TestData
{
    /// <summary>
    /// One day in seconds, 86400.
    /// </summary>
    private const long Day = 24 * 3600;

    private static void Store(string key, long unixSeconds)
        => SecureStorageHelper.Save(key, unixSeconds.ToString(CultureInfo.InvariantCulture));

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Each call builds a new LicenseManager, so only stored values carry over between launches.
    /// </summary>
    private static LicenseState Launch()
    {
        var license = new LicenseManager();
        license.CheckLicenseOnLaunch();
        return license.State;
    }

    [Fact]
    public void FirstLaunchStartsASevenDayTrial()
    {
        Assert.Null(SecureStorageHelper.Read("trialStartDate"));

        Assert.Equal(LicenseState.ActiveTrial(7), Launch());

        var start = long.Parse(SecureStorageHelper.Read("trialStartDate")!, CultureInfo.InvariantCulture);
        Assert.InRange(Now - start, 0, 60);
        // A later launch counts from the stored start instead of starting again.
        Assert.Equal(LicenseState.ActiveTrial(7), Launch());
    }

    [Fact]
    public void TrialDaysCountFromTheStoredStart()
    {
        // At 1.5 days after the start, 6 days are expected to remain; at exactly 7 days the trial
        // has expired.
        Store("trialStartDate", Now - 3 * Day / 2);
        Assert.Equal(LicenseState.ActiveTrial(6), Launch());

        Store("trialStartDate", Now - 7 * Day);
        Assert.Equal(LicenseStateKind.TrialExpired, Launch().Kind);
    }

    [Fact]
    public void ClockSetBackExpiresEvenAStoredKey()
    {
        SecureStorageHelper.Save("licenseKey", "KEY-SET-BY-TEST");
        Store("licenseLastValidation", Now);
        // A last check one day in the future makes the clock look set back, and that outweighs a
        // key validated just now.
        Store("lastCheckDate", Now + Day);

        Assert.Equal(LicenseStateKind.TrialExpired, Launch().Kind);
    }

    [Fact]
    public void StoredKeyHoldsFor45DaysOffline()
    {
        SecureStorageHelper.Save("licenseKey", "KEY-SET-BY-TEST");
        Store("licenseLastValidation", Now - Day);
        Assert.Equal(LicenseStateKind.FullyLicensed, Launch().Kind);

        // 46 days since the last validation is past the 45-day offline limit.
        Store("licenseLastValidation", Now - 46 * Day);
        Assert.Equal(LicenseStateKind.TrialExpired, Launch().Kind);
    }

    [Fact]
    public async Task ActivateAndDeactivateNeedAKey()
    {
        var license = new LicenseManager();

        // Empty and whitespace-only keys are both refused with lic_err_empty, and Deactivate with
        // no stored key reports lic_err_no_local.
        Assert.Equal((false, "lic_err_empty"), await license.Activate(""));
        Assert.Equal((false, "lic_err_empty"), await license.Activate("   "));
        Assert.Equal((false, "lic_err_no_local"), await license.Deactivate());
    }
}
