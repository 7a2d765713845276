namespace SideLink.Core.Models;

/// <summary>
/// Represents an installed application's context within SideLink.
/// </summary>
public record ManagedApp
{
    /// <summary>
    /// Defaults to a fresh 32-character hex GUID with no dashes, so each record gets a distinct key
    /// unless one is supplied.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string BundleIdentifier { get; init; } = string.Empty;
    public string AppName { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string OriginalIpaPath { get; init; }
    public string IconBase64 { get; init; }

    /// <summary>
    /// Captured in UTC when the record is created, not when the install finishes.
    /// </summary>
    public DateTimeOffset InstalledAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastRefreshedAt { get; init; }

    public SigningMethodType SigningMethod { get; init; }
    public DateTimeOffset? ExpirationDate { get; init; }

    public AppLifecycleStatus Status { get; init; }
    public string DeviceUdid { get; init; } = string.Empty;
    public string LastErrorMessage { get; init; }

    /// <summary>
    /// Whether the app can proceed to an automated or manual refresh workflow.
    /// </summary>
    public bool IsEligibleForRefresh =>
        !string.IsNullOrWhiteSpace(OriginalIpaPath) &&
        System.IO.File.Exists(OriginalIpaPath) &&
        (Status == AppLifecycleStatus.Expired || Status == AppLifecycleStatus.ExpiringSoon || Status == AppLifecycleStatus.PendingRefresh);

    /// <summary>
    /// Days remaining until expiration, or 999 if no expiration date is known.
    /// </summary>
    public double DaysUntilExpiration
    {
        get
        {
            // With no known expiry, 999 days sorts the app after any dated one and keeps it out of
            // near-expiry checks.
            if (ExpirationDate == null)
                return 999.0;
            
            var remaining = ExpirationDate.Value - DateTimeOffset.UtcNow;
            // Clamped at zero, so an app that expired three days ago reports 0 rather than -3.
            return Math.Max(0, remaining.TotalDays);
        }
    }
}
