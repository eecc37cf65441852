/*
 * Carries license data. LicenseStatus is an init-only snapshot of whether the program may run,
 * full or trial mode, expiry, dates, days left and a message. TrialState is a mutable record of a
 * hardware id, first and last run times in UTC, and an integrity string.
 */
namespace Cyrera.Mep.Models;

public sealed class LicenseStatus
{
    public bool CanRun { get; init; }
    public bool IsFull { get; init; }
    public bool IsTrial { get; init; }
    public bool IsExpired { get; init; }
    public string HardwareId { get; init; } = "";
    public string ProductId { get; init; } = "";
    public string LicenseType { get; init; } = "";
    public string Client { get; init; } = "";
    public DateTime? StartDate { get; init; }
    public DateTime? ExpireDate { get; init; }
    public int TrialDaysLeft { get; init; }
    public string Message { get; init; } = "";
}

public sealed class TrialState
{
    public string HardwareId { get; set; } = "";
    public DateTime FirstRunUtc { get; set; }
    public DateTime LastRunUtc { get; set; }
    public string Integrity { get; set; } = "";
}
