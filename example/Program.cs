// Joins the library's parts as a front end does: refreshes an expired app on the stand-in device,
// stores an Apple ID password, prints the diagnostics report and sends a telemetry event.
// Usage: SIDELINK_WEB_URL=http://127.0.0.1:5080 dotnet run --project example -- <data folder> <app.ipa>
using Microsoft.Extensions.Logging;
using SideLink.Core.Models;
using SideLink.Infrastructure;
using SideLink.Refresh;
using SideLink.Stubs.Device;

var backendUrl = Environment.GetEnvironmentVariable("SIDELINK_WEB_URL");
if (args.Length != 2 || string.IsNullOrWhiteSpace(backendUrl))
{
    Console.Error.WriteLine("Usage: SIDELINK_WEB_URL=<backend url> SideLink.Example <data folder> <app.ipa>");
    return 1;
}

var dataFolder = args[0];
var ipaPath = Path.GetFullPath(args[1]);
using var loggerFactory = LoggerFactory.Create(builder => builder.AddSimpleConsole(options => options.SingleLine = true));
using var httpClient = new HttpClient();

var repository = new SqliteAppRepository(Path.Combine(dataFolder, "sidelink.db"), loggerFactory.CreateLogger<SqliteAppRepository>());
var credentialStore = new DpapiCredentialStore(Path.Combine(dataFolder, "credentials"), loggerFactory.CreateLogger<DpapiCredentialStore>());
var refreshService = new RefreshService(repository, new StandInSigningService(), new StandInInstallationService(), loggerFactory.CreateLogger<RefreshService>());
var diagnosticsService = new DiagnosticsService(backendUrl, loggerFactory.CreateLogger<DiagnosticsService>());
var telemetryClient = new TelemetryClient(httpClient, loggerFactory.CreateLogger<TelemetryClient>());

var device = new IosDevice { DeviceId = "stand-in-device", FriendlyModelName = "Stand-in iPhone" };
var config = new SigningConfiguration { Method = SigningMethodType.AppleId, AppleId = "user@example.com" };

// The app's certificate has run out, so the refresh below picks it up.
var appName = Path.GetFileNameWithoutExtension(ipaPath);
var app = await repository.GetAppByBundleIdAsync("com.example." + appName, device.DeviceId)
    ?? new ManagedApp { BundleIdentifier = "com.example." + appName, AppName = appName, Version = "1.0", DeviceUdid = device.DeviceId };
await repository.SaveAppAsync(app with { OriginalIpaPath = ipaPath, ExpirationDate = DateTimeOffset.UtcNow.AddDays(-1), Status = AppLifecycleStatus.Expired });

var refreshed = await refreshService.RefreshAllEligibleAppsAsync(device, config, new ConsoleProgress());
foreach (var refreshedApp in refreshed)
{
    Console.WriteLine($"Refreshed {refreshedApp.AppName}: {refreshedApp.Status}, expires {refreshedApp.ExpirationDate:u}");
}

await credentialStore.SaveApplePasswordAsync(config.AppleId, "sample-password");
var readBack = await credentialStore.GetApplePasswordAsync(config.AppleId) == "sample-password";
Console.WriteLine($"Password for {config.AppleId} reads back: {readBack}");

Console.WriteLine(await diagnosticsService.GenerateDiagnosticReportAsync());

await telemetryClient.TrackEventAsync("refresh", refreshed.Count > 0 ? "success" : "nothing refreshed", device.FriendlyModelName);
// The telemetry send runs in the background; give it time to reach the backend before exiting.
await Task.Delay(TimeSpan.FromSeconds(2));
return 0;

/// <summary>
/// Prints each progress step as it is reported, in order.
/// </summary>
internal sealed class ConsoleProgress : IProgress<AppOperationProgress>
{
    public void Report(AppOperationProgress value) =>
        Console.WriteLine($"[{value.PercentComplete,3}%] {value.CurrentStep}");
}
