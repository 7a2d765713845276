using SideLink.Core.Models;

namespace SideLink.Core.Interfaces;

/// <summary>
/// Checks managed apps for certificate expiry and refreshes them by re-signing and reinstalling.
/// </summary>
public interface IRefreshService
{
    /// <summary>
    /// Recomputes each app's status from its expiration date (Expired, ExpiringSoon within 3 days,
    /// or Active), saves the apps whose status changed and returns all apps.
    /// </summary>
    Task<IReadOnlyList<ManagedApp>> CheckAppExpirationsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Re-signs the app's original IPA, reinstalls it on the device and stores a fresh 7-day
    /// expiration. On failure the app is marked Failed with the reason and the error is rethrown.
    /// </summary>
    Task<ManagedApp> RefreshAppAsync(
        ManagedApp app,
        IosDevice device,
        SigningConfiguration config,
        IProgress<AppOperationProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Refreshes every eligible app of the given device, skipping those that fail, and returns the
    /// refreshed apps.
    /// </summary>
    Task<IReadOnlyList<ManagedApp>> RefreshAllEligibleAppsAsync(
        IosDevice device,
        SigningConfiguration config,
        IProgress<AppOperationProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
