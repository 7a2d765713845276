using Microsoft.Extensions.Logging.Abstractions;
using SideLink.Core.Models;
using SideLink.Infrastructure;

namespace SideLink.Tests;

public class DiagnosticsServiceTests
{
    private const string BackendCheck = "Link Unlock Backend Server";

    [Fact]
    public async Task RunsSixChecksInOrderAndPassesAReachableBackend()
    {
        using var backend = new LoopbackBackend();
        var service = new DiagnosticsService(backend.BaseUrl, NullLogger<DiagnosticsService>.Instance);

        var results = await service.RunAllDiagnosticsAsync();

        Assert.Equal(new[]
        {
            "Windows Architecture", "Apple Mobile Device Service", "Usbmuxd Loopback Port (27015)",
            "Apple Mobile Device Support Files", BackendCheck, "Available Disk Space"
        }, results.Select(r => r.Name));
        var backendResult = results[4];
        Assert.True(backendResult.Passed);
        Assert.Equal(DiagnosticSeverity.Success, backendResult.Severity);
        Assert.Contains(("GET", "/api/health", ""), backend.Requests);
    }

    [Fact]
    public async Task UnreachableBackendIsAnInfoFailureShownWithGuidanceInTheReport()
    {
        var service = new DiagnosticsService($"http://127.0.0.1:{LoopbackBackend.FreePort()}/", NullLogger<DiagnosticsService>.Instance);

        var backendResult = (await service.RunAllDiagnosticsAsync()).Single(r => r.Name == BackendCheck);
        Assert.False(backendResult.Passed);
        Assert.Equal(DiagnosticSeverity.Info, backendResult.Severity);

        var lines = (await service.GenerateDiagnosticReportAsync()).Split(Environment.NewLine);
        Assert.Equal(6, lines.Count(l => l.StartsWith("[PASS]") || l.StartsWith("[WARN]") || l.StartsWith("[FAIL]")));
        var backendLine = Array.FindIndex(lines, l => l.StartsWith($"[FAIL] Network - {BackendCheck}: "));
        Assert.Equal($"       Guidance: {backendResult.ActionableGuidance}", lines[backendLine + 1]);
    }
}
