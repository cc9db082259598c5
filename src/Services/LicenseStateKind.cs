/*
 * Enumerates three license states, numbered 0 to 2 in declaration order.
 */
namespace CustomVKBw.Services;

public enum LicenseStateKind
{
    ActiveTrial,
    TrialExpired,
    FullyLicensed,
}
