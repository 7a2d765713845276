namespace SideLink.Core.Models;

/// <summary>
/// Represents a connected iOS device that apps are signed for and installed on.
/// </summary>
public record IosDevice
{
    /// <summary>
    /// The device UDID, matched against ManagedApp.DeviceUdid.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;
    public string FriendlyModelName { get; init; } = string.Empty;
}
