using Microsoft.Extensions.Logging.Abstractions;
using SideLink.Core.Models;
using SideLink.Infrastructure;

namespace SideLink.Tests;

public class AppRepositoryTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly SqliteAppRepository _repository;

    public AppRepositoryTests()
    {
        _repository = new SqliteAppRepository(_folder.File("db/apps.db"), NullLogger<SqliteAppRepository>.Instance);
    }

    public void Dispose() => _folder.Dispose();

    private static ManagedApp App(string bundleId, DateTimeOffset installedAt) => new()
    {
        BundleIdentifier = bundleId,
        AppName = bundleId,
        Version = "1.0",
        InstalledAt = installedAt,
        DeviceUdid = "device-1",
        ExpirationDate = installedAt.AddDays(7),
        SigningMethod = SigningMethodType.P12Certificate,
        Status = AppLifecycleStatus.Active
    };

    [Fact]
    public async Task SavedAppsAreListedNewestFirstAndFoundByIdAndBundle()
    {
        var older = App("com.example.old", DateTimeOffset.UtcNow.AddDays(-2));
        var newer = App("com.example.new", DateTimeOffset.UtcNow.AddDays(-1)) with { OriginalIpaPath = "/apps/new.ipa" };
        await _repository.SaveAppAsync(older);
        await _repository.SaveAppAsync(newer);

        var all = await _repository.GetAllAppsAsync();
        Assert.Equal(new[] { newer.Id, older.Id }, all.Select(a => a.Id));
        Assert.Equal(newer, await _repository.GetAppByIdAsync(newer.Id));
        Assert.Equal(older, await _repository.GetAppByBundleIdAsync("com.example.old", "device-1"));
        Assert.Null(await _repository.GetAppByBundleIdAsync("com.example.old", "device-2"));

        // Resaving keeps the first install time but takes the other fields.
        await _repository.SaveAppAsync(older with { InstalledAt = DateTimeOffset.UtcNow, Version = "2.0" });
        var resaved = await _repository.GetAppByIdAsync(older.Id);
        Assert.Equal(older.InstalledAt, resaved!.InstalledAt);
        Assert.Equal("2.0", resaved.Version);
        Assert.Equal(2, (await _repository.GetAllAppsAsync()).Count);
    }

    [Fact]
    public async Task StatusUpdatesSetAndClearTheErrorAndDeleteRemovesOneApp()
    {
        var first = App("com.example.first", DateTimeOffset.UtcNow);
        var second = App("com.example.second", DateTimeOffset.UtcNow);
        await _repository.SaveAppAsync(first);
        await _repository.SaveAppAsync(second);

        await _repository.UpdateStatusAsync(first.Id, AppLifecycleStatus.Failed, "install refused");
        var failed = await _repository.GetAppByIdAsync(first.Id);
        Assert.Equal(AppLifecycleStatus.Failed, failed!.Status);
        Assert.Equal("install refused", failed.LastErrorMessage);

        await _repository.UpdateStatusAsync(first.Id, AppLifecycleStatus.PendingRefresh);
        var pending = await _repository.GetAppByIdAsync(first.Id);
        Assert.Equal(AppLifecycleStatus.PendingRefresh, pending!.Status);
        Assert.Null(pending.LastErrorMessage);

        await _repository.DeleteAppAsync(first.Id);
        Assert.Null(await _repository.GetAppByIdAsync(first.Id));
        Assert.Equal(second.Id, Assert.Single(await _repository.GetAllAppsAsync()).Id);
    }
}
