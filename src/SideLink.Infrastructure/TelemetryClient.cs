/*
 * Sends usage events to a web endpoint as JSON without making callers wait. TrackEventAsync builds
 * a payload, posts it on a background task with a five-second timeout, and returns an already
 * completed task, so awaiting it never waits for or observes the HTTP outcome.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SideLink.Core.Interfaces;

namespace SideLink.Infrastructure;

public class TelemetryClient : ITelemetryClient
{
    private readonly HttpClient _httpClient;

    private readonly string _telemetryUrl;

    private readonly ILogger<TelemetryClient> _logger;

    public TelemetryClient(HttpClient httpClient, ILogger<TelemetryClient> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        string webUrl = Environment.GetEnvironmentVariable("SIDELINK_WEB_URL") ?? "https://telemetry-web.example";
        _telemetryUrl = webUrl.TrimEnd('/') + "/api/app/telemetry";
    }

    public Task TrackEventAsync(string action, string status, string? deviceModel = null, string? iosVersion = null, string? errorCode = null, string? errorMessage = null)
    {
        // The task is started and not awaited. Every exception inside it, including cancellation
        // by the timeout, is caught and logged at debug level, so delivery failures never reach
        // the caller.
        Task.Run(async delegate
        {
            try
            {
                // A blank device model or iOS version is replaced with fixed placeholder text
                // before sending.
                var content = new
                {
                    AppVersion = "1.0.0",
                    DeviceModel = string.IsNullOrWhiteSpace(deviceModel) ? "Windows Client Device" : deviceModel,
                    IosVersion = string.IsNullOrWhiteSpace(iosVersion) ? "iOS Device" : iosVersion,
                    EventType = action,
                    Status = status,
                    ErrorCode = errorCode,
                    ErrorMessage = errorMessage
                };
                using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(5.0));
                await _httpClient.PostAsJsonAsync(_telemetryUrl, content, cancellationTokenSource.Token);
                _logger.LogDebug("Telemetry event sent: {Action} - {Status}", action, status);
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Telemetry delivery skipped: {Msg}", ex.Message);
            }
        });
        return Task.CompletedTask;
    }
}
