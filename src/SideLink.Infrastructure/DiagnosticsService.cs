/*
 * Runs six environment checks for connecting to a USB device and turns the results into a redacted
 * text report. RunAllDiagnosticsAsync calls the private checks one after another, awaiting the two
 * network probes, and collects one DiagnosticCheckResult from each. GenerateDiagnosticReportAsync
 * takes that list, adds host details at the top, tags each result PASS, WARN or FAIL, and passes
 * the whole text through SensitiveDataRedactor.Redact. Most checks catch their own exceptions and
 * report them as results, so one failing probe does not stop the run. The only state kept is the
 * backend base URL given at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SideLink.Core.Interfaces;
using SideLink.Core.Models;

namespace SideLink.Infrastructure;

/// <summary>
/// Redacts sensitive data such as tokens and passwords from strings.
/// </summary>
public static class SensitiveDataRedactor
{
    /// <summary>
    /// Matches JWT-shaped text: three dot-separated runs of at least 10 base64url characters, the
    /// first run starting with "ey".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TokenRegex = new(@"(ey[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]{10,})", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Matches a case-insensitive keyword, then ':' or '=', an optional quote, and a value that
    /// ends at a quote, whitespace or comma. Group 1 keeps the keyword so the replacement can put
    /// it back.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PasswordRegex = new(@"(password|pwd|secret|token|authorization)\s*[:=]\s*[""']?([^""'\s,]+)[""']?", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Redacts keys and auth tokens from text.
    /// </summary>
    public static string Redact(string input)
    {
        // Null or empty input is returned unchanged, so callers get back exactly what they passed.
        if (string.IsNullOrEmpty(input)) return input;
        // Tokens are replaced first. For example, "token=eyAAA…" becomes
        // "token=ey***[REDACTED_TOKEN]***", and the next pass turns that into
        // "token=***[REDACTED]***".
        var redacted = TokenRegex.Replace(input, "ey***[REDACTED_TOKEN]***");
        // The separator is normalised to '=' and the quotes are dropped. For example, "Password:
        // 'abc'" becomes "Password=***[REDACTED]***".
        redacted = PasswordRegex.Replace(redacted, m => m.Groups[1].Value + "=***[REDACTED]***");
        return redacted;
    }
}

/// <summary>
/// Implements comprehensive system diagnostics to assist in troubleshooting device connection issues.
/// </summary>
public class DiagnosticsService : IDiagnosticsService
{
    private readonly ILogger<DiagnosticsService> _logger;
    private readonly string _backendBaseUrl;

    /// <summary>
    /// The URL is not checked here. A malformed value shows up later as a failed backend check,
    /// because the Uri is built inside that check's try block.
    /// </summary>
    public DiagnosticsService(string backendBaseUrl, ILogger<DiagnosticsService> logger)
    {
        _backendBaseUrl = backendBaseUrl;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DiagnosticCheckResult>> RunAllDiagnosticsAsync(CancellationToken cancellationToken = default)
    {
        // The order of the adds sets the order of lines in the report.
        var results = new List<DiagnosticCheckResult>();

        // 1. OS Architecture & Version Check
        results.Add(CheckOperatingSystem());

        // 2. Apple Mobile Device Service Check
        results.Add(CheckAppleMobileDeviceService());

        // 3. Usbmuxd connection probe (localhost:27015)
        results.Add(await CheckUsbmuxdPortAsync(cancellationToken));

        // 4. Apple Driver File Check
        results.Add(CheckAppleDrivers());

        // 5. Backend connectivity check
        results.Add(await CheckBackendConnectivityAsync(cancellationToken));

        // 6. Storage Space check
        results.Add(CheckDiskSpace());

        return results;
    }

    /// <inheritdoc />
    public async Task<string> GenerateDiagnosticReportAsync(CancellationToken cancellationToken = default)
    {
        var results = await RunAllDiagnosticsAsync(cancellationToken);
        var sb = new StringBuilder();

        sb.AppendLine("=== SideLink Diagnostic System Report ===");
        sb.AppendLine($"Timestamp (UTC): {DateTimeOffset.UtcNow:O}");
        sb.AppendLine($"Machine Architecture: {RuntimeInformation.OSArchitecture}");
        sb.AppendLine($"OS Description: {RuntimeInformation.OSDescription}");
        sb.AppendLine($"Runtime: .NET {Environment.Version}");
        sb.AppendLine("------------------------------------------");

        foreach (var result in results)
        {
            // A passed result is always PASS, whatever its severity. A failed Warning becomes
            // WARN, and any other failed severity, including the Info from a backend exception,
            // becomes FAIL.
            var statusTag = result.Passed ? "[PASS]" : (result.Severity == DiagnosticSeverity.Warning ? "[WARN]" : "[FAIL]");
            sb.AppendLine($"{statusTag} {result.Category} - {result.Name}: {result.Message}");
            if (!string.IsNullOrWhiteSpace(result.ActionableGuidance))
            {
                sb.AppendLine($"       Guidance: {result.ActionableGuidance}");
            }
        }

        sb.AppendLine("==========================================");
        // Redaction runs over the whole report, so exception messages and other text inside
        // results are scrubbed as well as the header.
        return SensitiveDataRedactor.Redact(sb.ToString());
    }

    /// <summary>
    /// Passes only when the OS is Windows and 64-bit. This checks the bitness of the OS, not of the
    /// process.
    /// </summary>
    private static DiagnosticCheckResult CheckOperatingSystem()
    {
        var isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        var is64Bit = Environment.Is64BitOperatingSystem;

        if (isWindows && is64Bit)
        {
            return new DiagnosticCheckResult
            {
                Name = "Windows Architecture",
                Category = "System",
                Passed = true,
                Severity = DiagnosticSeverity.Success,
                Message = $"{RuntimeInformation.OSDescription} (x64) - Supported."
            };
        }

        return new DiagnosticCheckResult
        {
            Name = "Windows Architecture",
            Category = "System",
            Passed = false,
            Severity = DiagnosticSeverity.Error,
            Message = "SideLink requires 64-bit Windows 10 or Windows 11.",
            ActionableGuidance = "Run SideLink on a 64-bit version of Windows 10/11."
        };
    }

    private static DiagnosticCheckResult CheckAppleMobileDeviceService()
    {
        try
        {
            var serviceName = "Apple Mobile Device Service";
            // Lists every local service and takes the first whose ServiceName contains the text,
            // ignoring case.
            var services = ServiceController.GetServices();
            var match = services.FirstOrDefault(s => s.ServiceName.Contains("Apple Mobile Device", StringComparison.OrdinalIgnoreCase));

            if (match != null)
            {
                // Only Running passes. Stopped, paused or pending states give a Warning with
                // guidance to start the service.
                var isRunning = match.Status == ServiceControllerStatus.Running;
                return new DiagnosticCheckResult
                {
                    Name = serviceName,
                    Category = "Apple Drivers",
                    Passed = isRunning,
                    Severity = isRunning ? DiagnosticSeverity.Success : DiagnosticSeverity.Warning,
                    Message = $"Service is {match.Status}.",
                    ActionableGuidance = isRunning ? null : "Start the 'Apple Mobile Device Service' in Windows Services (services.msc)."
                };
            }
        }
        catch
        {
            // Ignore query failures
        }

        // Reached both when no service matches and when listing the services threw, so both cases
        // report "not detected".
        return new DiagnosticCheckResult
        {
            Name = "Apple Mobile Device Service",
            Category = "Apple Drivers",
            Passed = false,
            Severity = DiagnosticSeverity.Warning,
            Message = "Apple Mobile Device Service was not detected in Windows Services.",
            ActionableGuidance = "Install iTunes (64-bit non-Microsoft Store version) or Apple Mobile Device Support."
        };
    }

    private static async Task<DiagnosticCheckResult> CheckUsbmuxdPortAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var client = new TcpClient();
            // The linked source lets either the caller's token or a 2-second limit abort the
            // connect. Either way the cancellation exception is caught below and reported as a
            // failed Warning rather than thrown.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(2));

            // A completed connect is enough to pass; nothing is sent over the socket.
            await client.ConnectAsync("127.0.0.1", 27015, cts.Token);

            return new DiagnosticCheckResult
            {
                Name = "Usbmuxd Loopback Port (27015)",
                Category = "Communication",
                Passed = true,
                Severity = DiagnosticSeverity.Success,
                Message = "Port 27015 is open and accepting device connections."
            };
        }
        catch (Exception ex)
        {
            return new DiagnosticCheckResult
            {
                Name = "Usbmuxd Loopback Port (27015)",
                Category = "Communication",
                Passed = false,
                Severity = DiagnosticSeverity.Warning,
                Message = $"Cannot connect to usbmux daemon on 127.0.0.1:27015 ({ex.Message}).",
                ActionableGuidance = "Ensure Apple Mobile Device Service is running so SideLink can detect USB connected iPhones."
            };
        }
    }

    private static DiagnosticCheckResult CheckAppleDrivers()
    {
        var programFilesPath = @"C:\Program Files\Common Files\Apple\Mobile Device Support\MobileDevice.dll";
        var programFilesX86Path = @"C:\Program Files (x86)\Common Files\Apple\Mobile Device Support\MobileDevice.dll";

        // Either install location passes. When both files exist, the message names the Program
        // Files path.
        if (File.Exists(programFilesPath) || File.Exists(programFilesX86Path))
        {
            return new DiagnosticCheckResult
            {
                Name = "Apple Mobile Device Support Files",
                Category = "Apple Drivers",
                Passed = true,
                Severity = DiagnosticSeverity.Success,
                Message = $"MobileDevice.dll found at {(File.Exists(programFilesPath) ? programFilesPath : programFilesX86Path)}."
            };
        }

        return new DiagnosticCheckResult
        {
            Name = "Apple Mobile Device Support Files",
            Category = "Apple Drivers",
            Passed = false,
            Severity = DiagnosticSeverity.Warning,
            Message = "Apple Mobile Device Support files were not found in standard directories.",
            ActionableGuidance = "Install iTunes from apple.com/itunes to ensure full USB driver support."
        };
    }

    private async Task<DiagnosticCheckResult> CheckBackendConnectivityAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The 3-second timeout surfaces as an exception, which is reported through the catch
            // branch.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            var uri = new Uri(new Uri(_backendBaseUrl), "/api/health");
            var response = await client.GetAsync(uri, cancellationToken);
            
            // Any HTTP response reaches here, including 4xx and 5xx. A non-success status becomes
            // a Warning with no guidance.
            return new DiagnosticCheckResult
            {
                Name = "Link Unlock Backend Server",
                Category = "Network",
                Passed = response.IsSuccessStatusCode,
                Severity = response.IsSuccessStatusCode ? DiagnosticSeverity.Success : DiagnosticSeverity.Warning,
                Message = $"Backend responded with HTTP {(int)response.StatusCode} {response.ReasonPhrase}."
            };
        }
        catch (Exception ex)
        {
            // Unreachable hosts, timeouts and bad URLs are marked Info, which the report still
            // tags FAIL because Passed is false.
            return new DiagnosticCheckResult
            {
                Name = "Link Unlock Backend Server",
                Category = "Network",
                Passed = false,
                Severity = DiagnosticSeverity.Info,
                Message = $"Backend check: {ex.Message}.",
                ActionableGuidance = "Verify network connection or ensure the verification backend server is running."
            };
        }
    }

    private static DiagnosticCheckResult CheckDiskSpace()
    {
        try
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Measures the drive that holds the local application data folder, falling back to C:\
            // if no root can be found.
            var drive = new DriveInfo(Path.GetPathRoot(localAppData) ?? @"C:\");
            // Integer division rounds down to whole megabytes. For example, 524,288,000 bytes is
            // 500 MB, which is not above 500, so the check warns.
            var availableMb = drive.AvailableFreeSpace / (1024 * 1024);

            var isSufficient = availableMb > 500;

            return new DiagnosticCheckResult
            {
                Name = "Available Disk Space",
                Category = "System",
                Passed = isSufficient,
                Severity = isSufficient ? DiagnosticSeverity.Success : DiagnosticSeverity.Warning,
                Message = $"{availableMb:N0} MB available on drive {drive.Name}."
            };
        }
        catch
        {
            // A failed measurement counts as passed with Info severity, so it shows as PASS rather
            // than as a problem.
            return new DiagnosticCheckResult
            {
                Name = "Available Disk Space",
                Category = "System",
                Passed = true,
                Severity = DiagnosticSeverity.Info,
                Message = "Disk space check skipped."
            };
        }
    }
}
