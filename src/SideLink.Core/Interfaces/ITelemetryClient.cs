namespace SideLink.Core.Interfaces;

/// <summary>
/// Sends usage events to the web backend.
/// </summary>
public interface ITelemetryClient
{
    /// <summary>
    /// Sends an event in the background; the returned task completes at once.
    /// </summary>
    Task TrackEventAsync(string action, string status, string? deviceModel = null, string? iosVersion = null, string? errorCode = null, string? errorMessage = null);
}
