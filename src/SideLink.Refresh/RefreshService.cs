/*
 * Keeps the stored expiry status of sideloaded apps current and refreshes apps by re-signing their
 * original IPA and installing it again on a device. CheckAppExpirationsAsync reclassifies every
 * stored app from its expiration date and saves only the ones whose status changed.
 * RefreshAppAsync signs, installs and then saves the app with a new seven-day expiration, marking
 * it Failed in the repository on any error before rethrowing. RefreshAllEligibleAppsAsync first
 * runs the expiration check so statuses are current, then refreshes the matching apps for one
 * device one at a time.
 */
using Microsoft.Extensions.Logging;
using SideLink.Core.Interfaces;
using SideLink.Core.Models;

namespace SideLink.Refresh;

/// <summary>
/// High-level service handling background app lifecycle checking and automated 7-day refreshes.
/// </summary>
public class RefreshService : IRefreshService
{
    private readonly IAppRepository _appRepository;
    private readonly ISigningService _signingService;
    private readonly IInstallationService _installationService;
    private readonly ILogger<RefreshService> _logger;

    public RefreshService(
        IAppRepository appRepository,
        ISigningService signingService,
        IInstallationService installationService,
        ILogger<RefreshService> logger)
    {
        _appRepository = appRepository;
        _signingService = signingService;
        _installationService = installationService;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ManagedApp>> CheckAppExpirationsAsync(CancellationToken cancellationToken = default)
    {
        // The cancellation token is not consulted here. Apps without an expiration date are passed
        // through unchanged, so the result holds every app the repository returned.
        var allApps = await _appRepository.GetAllAppsAsync();
        var updatedList = new List<ManagedApp>();
        var now = DateTimeOffset.UtcNow;

        foreach (var app in allApps)
        {
            if (app.ExpirationDate.HasValue)
            {
                var timeRemaining = app.ExpirationDate.Value - now;
                AppLifecycleStatus newStatus;

                // For example, 2.5 days left gives ExpiringSoon, exactly 3 days also gives
                // ExpiringSoon, and 3.1 days gives Active. Zero or negative time gives Expired.
                if (timeRemaining.TotalSeconds <= 0)
                {
                    newStatus = AppLifecycleStatus.Expired;
                }
                else if (timeRemaining.TotalDays <= 3)
                {
                    newStatus = AppLifecycleStatus.ExpiringSoon;
                }
                else
                {
                    newStatus = AppLifecycleStatus.Active;
                }

                // The app is written back only when its status actually changes, so repeated
                // checks cause no redundant saves. The result list holds the updated copy, made
                // with a record `with` expression.
                if (newStatus != app.Status)
                {
                    var updatedApp = app with { Status = newStatus };
                    await _appRepository.SaveAppAsync(updatedApp);
                    updatedList.Add(updatedApp);
                    continue;
                }
            }
            updatedList.Add(app);
        }

        return updatedList;
    }

    /// <inheritdoc />
    public async Task<ManagedApp> RefreshAppAsync(
        ManagedApp app,
        IosDevice device,
        SigningConfiguration config,
        IProgress<AppOperationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // This check runs before any signing is attempted. Failing it records Failed with the
        // message and throws outside the try block below, so that failure is not logged or
        // reported twice.
        if (string.IsNullOrWhiteSpace(app.OriginalIpaPath) || !File.Exists(app.OriginalIpaPath))
        {
            var errorMsg = $"Original IPA file '{app.OriginalIpaPath}' is not accessible on disk. An IPA file is required to re-sign and refresh.";
            _logger.LogWarning("{Error}", errorMsg);
            await _appRepository.UpdateStatusAsync(app.Id, AppLifecycleStatus.Failed, errorMsg);
            throw new FileNotFoundException(errorMsg);
        }

        _logger.LogInformation("Refreshing application {AppName} ({BundleId}) for device {UDID}", 
            app.AppName, app.BundleIdentifier, device.DeviceId);

        ReportProgress(progress, $"Re-signing {app.AppName}...", 20);

        try
        {
            // 1. Re-sign
            var signingConfig = config with { CustomBundleId = app.BundleIdentifier };
            // The bundle identifier is forced to the stored one so the re-signed build replaces
            // the installed app rather than installing beside it.
            var signedIpaPath = await _signingService.SignIpaAsync(app.OriginalIpaPath, signingConfig, device, progress, cancellationToken);

            // 2. Re-install (overwrites previous version and resets 7-day certificate/lifetime)
            ReportProgress(progress, $"Re-installing {app.AppName} to {device.FriendlyModelName}...", 60);
            
            var success = await _installationService.InstallIpaAsync(signedIpaPath, device, progress, cancellationToken);
            // A false result becomes an exception so that the catch block below records the Failed
            // status and reports the error.
            if (!success)
            {
                throw new InvalidOperationException($"Re-installation of {app.AppName} failed.");
            }

            // 3. Update DB with fresh 7-day expiration
            var newExpiration = DateTimeOffset.UtcNow.AddDays(7);
            // The expiration is seven days from the moment signing and installing finish.
            // LastRefreshedAt reads the clock separately, so it can differ from the expiration
            // base by a tiny amount.
            var updatedApp = app with
            {
                LastRefreshedAt = DateTimeOffset.UtcNow,
                ExpirationDate = newExpiration,
                Status = AppLifecycleStatus.Active,
                LastErrorMessage = null
            };

            await _appRepository.SaveAppAsync(updatedApp);

            ReportProgress(progress, $"{app.AppName} refreshed successfully!", 100, isCompleted: true);
            
            _logger.LogInformation("Successfully refreshed {AppName}. Next expiration: {Exp:g}", app.AppName, newExpiration);
            return updatedApp;
        }
        catch (Exception ex)
        {
            // Every failure, including cancellation, stores Failed with the exception message and
            // sends a 0% error progress report, then rethrows the original exception.
            _logger.LogError(ex, "Failed to refresh application {AppName}", app.AppName);
            await _appRepository.UpdateStatusAsync(app.Id, AppLifecycleStatus.Failed, ex.Message);
            ReportProgress(progress, $"Failed to refresh: {ex.Message}", 0, hasError: true, errorMessage: ex.Message);
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ManagedApp>> RefreshAllEligibleAppsAsync(
        IosDevice device,
        SigningConfiguration config,
        IProgress<AppOperationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Running the expiration check first ensures eligibility is judged on freshly computed
        // statuses. The filter then keeps only apps recorded for this device's identifier.
        var allApps = await CheckAppExpirationsAsync(cancellationToken);
        var eligible = allApps
            .Where(a => a.IsEligibleForRefresh && a.DeviceUdid == device.DeviceId)
            .ToList();

        _logger.LogInformation("Found {Count} eligible apps to refresh for device {UDID}", eligible.Count, device.DeviceId);

        var refreshedApps = new List<ManagedApp>();
        for (int i = 0; i < eligible.Count; i++)
        {
            // Cancellation is checked between apps, so an app that is already refreshing runs
            // until RefreshAppAsync itself observes the token.
            cancellationToken.ThrowIfCancellationRequested();
            var app = eligible[i];
            
            // A failed app is logged and skipped so the rest still refresh. Only an
            // OperationCanceledException raised while this token is cancelled escapes and ends the
            // loop.
            try
            {
                var refreshed = await RefreshAppAsync(app, device, config, progress, cancellationToken);
                refreshedApps.Add(refreshed);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning("Skipping app {App} due to refresh failure: {Msg}", app.AppName, ex.Message);
            }
        }

        // Holds only the apps that refreshed successfully. Skipped apps are left with their Failed
        // status in the repository.
        return refreshedApps;
    }

    /// <summary>
    /// Does nothing when no progress sink is given, and every report carries the same title.
    /// </summary>
    private static void ReportProgress(IProgress<AppOperationProgress>? progress, string step, int percent, bool isCompleted = false, bool hasError = false, string? errorMessage = null)
    {
        progress?.Report(new AppOperationProgress
        {
            Title = "Refreshing Application",
            CurrentStep = step,
            PercentComplete = percent,
            IsCompleted = isCompleted,
            HasError = hasError,
            ErrorMessage = errorMessage
        });
    }
}
