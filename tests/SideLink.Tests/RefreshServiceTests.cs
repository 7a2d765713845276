using System.IO.Compression;
using Microsoft.Extensions.Logging.Abstractions;
using SideLink.Core.Models;
using SideLink.Infrastructure;
using SideLink.Refresh;
using SideLink.Stubs.Device;

namespace SideLink.Tests;

public class RefreshServiceTests : IDisposable
{
    private static readonly IosDevice Device = new() { DeviceId = "device-1", FriendlyModelName = "iPhone" };
    private static readonly SigningConfiguration Config = new() { Method = SigningMethodType.AppleId, AppleId = "user@example.com" };

    private readonly TempFolder _folder = new();
    private readonly SqliteAppRepository _repository;
    private readonly RefreshService _service;

    public RefreshServiceTests()
    {
        _repository = new SqliteAppRepository(_folder.File("apps.db"), NullLogger<SqliteAppRepository>.Instance);
        _service = new RefreshService(_repository, new StandInSigningService(), new StandInInstallationService(), NullLogger<RefreshService>.Instance);
    }

    public void Dispose() => _folder.Dispose();

    private string Ipa(string name)
    {
        var path = _folder.File(name + ".ipa");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        archive.CreateEntry($"Payload/{name}.app/Info.plist");
        return path;
    }

    private string NotAnIpa(string name)
    {
        var path = _folder.File(name + ".ipa");
        File.WriteAllText(path, "not a zip");
        return path;
    }

    private async Task<ManagedApp> Saved(string name, string? ipaPath, double? daysLeft, AppLifecycleStatus status, string device = "device-1")
    {
        var app = new ManagedApp
        {
            BundleIdentifier = "com.example." + name,
            AppName = name,
            Version = "1.0",
            OriginalIpaPath = ipaPath,
            ExpirationDate = daysLeft is double d ? DateTimeOffset.UtcNow.AddDays(d) : null,
            Status = status,
            DeviceUdid = device
        };
        await _repository.SaveAppAsync(app);
        return app;
    }

    private sealed class RecordingProgress : IProgress<AppOperationProgress>
    {
        public List<AppOperationProgress> Reports { get; } = new();
        public void Report(AppOperationProgress value) => Reports.Add(value);
    }

    [Fact]
    public async Task ExpiryCheckRecomputesAndSavesChangedStatuses()
    {
        var expired = await Saved("expired", null, -0.1, AppLifecycleStatus.Active);
        var soon = await Saved("soon", null, 2.5, AppLifecycleStatus.Active);
        var later = await Saved("later", null, 5, AppLifecycleStatus.Expired);
        var unset = await Saved("unset", null, null, AppLifecycleStatus.PendingRefresh);

        var checkedApps = await _service.CheckAppExpirationsAsync();

        var expected = new Dictionary<string, AppLifecycleStatus>
        {
            [expired.Id] = AppLifecycleStatus.Expired,
            [soon.Id] = AppLifecycleStatus.ExpiringSoon,
            [later.Id] = AppLifecycleStatus.Active,
            [unset.Id] = AppLifecycleStatus.PendingRefresh
        };
        Assert.Equal(expected, checkedApps.ToDictionary(a => a.Id, a => a.Status));
        Assert.Equal(expected, (await _repository.GetAllAppsAsync()).ToDictionary(a => a.Id, a => a.Status));
    }

    [Fact]
    public async Task RefreshReSignsReinstallsAndStoresAFreshExpiry()
    {
        var app = await Saved("game", Ipa("game"), -1, AppLifecycleStatus.Failed) with { LastErrorMessage = "old failure" };
        var progress = new RecordingProgress();

        var refreshed = await _service.RefreshAppAsync(app, Device, Config, progress);

        Assert.Equal(AppLifecycleStatus.Active, refreshed.Status);
        Assert.InRange(refreshed.ExpirationDate!.Value, DateTimeOffset.UtcNow.AddDays(6.99), DateTimeOffset.UtcNow.AddDays(7));
        Assert.NotNull(refreshed.LastRefreshedAt);
        Assert.Null(refreshed.LastErrorMessage);
        Assert.Equal(refreshed, await _repository.GetAppByIdAsync(app.Id));
        var last = progress.Reports.Last();
        Assert.True(last.IsCompleted);
        Assert.Equal(100, last.PercentComplete);
    }

    [Fact]
    public async Task RefreshFailuresMarkTheAppFailedWithTheReasonAndThrow()
    {
        var missing = await Saved("missing", _folder.File("gone.ipa"), -1, AppLifecycleStatus.Expired);
        var progress = new RecordingProgress();
        var notFound = await Assert.ThrowsAsync<FileNotFoundException>(() => _service.RefreshAppAsync(missing, Device, Config, progress));
        Assert.Empty(progress.Reports); // nothing was signed
        var storedMissing = await _repository.GetAppByIdAsync(missing.Id);
        Assert.Equal(AppLifecycleStatus.Failed, storedMissing!.Status);
        Assert.Equal(notFound.Message, storedMissing.LastErrorMessage);

        var refused = await Saved("refused", NotAnIpa("refused"), -1, AppLifecycleStatus.Expired);
        var installError = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.RefreshAppAsync(refused, Device, Config, progress));
        Assert.True(progress.Reports.Last().HasError);
        var storedRefused = await _repository.GetAppByIdAsync(refused.Id);
        Assert.Equal(AppLifecycleStatus.Failed, storedRefused!.Status);
        Assert.Equal(installError.Message, storedRefused.LastErrorMessage);
    }

    [Fact]
    public async Task RefreshAllRefreshesOnlyEligibleAppsOfTheDeviceAndSkipsFailures()
    {
        var expired = await Saved("expired", Ipa("expired"), -1, AppLifecycleStatus.Active);
        var soon = await Saved("soon", Ipa("soon"), 1, AppLifecycleStatus.Active);
        var active = await Saved("active", Ipa("active"), 5, AppLifecycleStatus.Active);
        var otherDevice = await Saved("other", Ipa("other"), -1, AppLifecycleStatus.Expired, device: "device-2");
        var ipaGone = await Saved("gone", _folder.File("gone.ipa"), -1, AppLifecycleStatus.Expired);
        var refused = await Saved("refused", NotAnIpa("refused"), -1, AppLifecycleStatus.Expired);

        var refreshed = await _service.RefreshAllEligibleAppsAsync(Device, Config);

        Assert.Equal(new[] { expired.Id, soon.Id }.Order(), refreshed.Select(a => a.Id).Order());
        Assert.All(refreshed, a => Assert.Equal(AppLifecycleStatus.Active, a.Status));
        Assert.Equal(active, await _repository.GetAppByIdAsync(active.Id));
        Assert.Equal(otherDevice, await _repository.GetAppByIdAsync(otherDevice.Id));
        Assert.Equal(ipaGone, await _repository.GetAppByIdAsync(ipaGone.Id));
        Assert.Equal(AppLifecycleStatus.Failed, (await _repository.GetAppByIdAsync(refused.Id))!.Status);
    }
}
