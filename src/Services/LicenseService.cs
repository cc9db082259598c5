/*
 * Defines the result type describing trial or licensed status, and the JSON shapes read from the
 * license service's activate, deactivate and validate responses, mapped by their lower-case keys.
 */
using System.Text.Json.Serialization;

namespace CustomVKBw.Services;

/// <summary>
/// Summary of the user's current license situation.
/// </summary>
public record LicenseState
{
    public LicenseStateKind Kind { get; init; }

    /// <summary>
    /// Only the ActiveTrial factory sets this; the other states leave it at zero.
    /// </summary>
    public int DaysLeft { get; init; }

    public static LicenseState ActiveTrial(int daysLeft) => new()
    {
        Kind = LicenseStateKind.ActiveTrial,
        DaysLeft = daysLeft
    };

    /// <summary>
    /// Builds a new instance on each access, and record value equality still makes two such results
    /// compare equal.
    /// </summary>
    public static LicenseState TrialExpired => new()
    {
        Kind = LicenseStateKind.TrialExpired
    };

    public static LicenseState FullyLicensed => new()
    {
        Kind = LicenseStateKind.FullyLicensed
    };
}

#region Lemon Squeezy wire shapes

internal sealed class LSActivateResponse
{
    [JsonPropertyName("activated")]
    public bool Activated { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>
    /// Null when the response carries no instance object.
    /// </summary>
    [JsonPropertyName("instance")]
    public LSInstance? Instance { get; set; }
}

internal sealed class LSInstance
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }
}

internal sealed class LSDeactivateResponse
{
    [JsonPropertyName("deactivated")]
    public bool Deactivated { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

internal sealed class LSValidateResponse
{
    [JsonPropertyName("valid")]
    public bool Valid { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

#endregion
