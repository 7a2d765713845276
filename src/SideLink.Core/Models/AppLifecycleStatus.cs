namespace SideLink.Core.Models;

/// <summary>
/// Lifecycle state of a managed app's signing certificate. Stored as its integer value, so the
/// order of the members must not change.
/// </summary>
public enum AppLifecycleStatus
{
    Active,
    ExpiringSoon,
    Expired,
    PendingRefresh,
    Failed
}
