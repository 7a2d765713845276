namespace SideLink.Core.Models;

/// <summary>
/// Represents real-time progress reporting state for app installation/refreshing operations.
/// </summary>
public record AppOperationProgress
{
    /// <summary>
    /// Each progress record gets its own ID by default, so copies made with "with" keep the same
    /// operation ID.
    /// </summary>
    public string OperationId { get; init; } = Guid.NewGuid().ToString("N");
    public string Title { get; init; } = string.Empty;
    public string CurrentStep { get; init; } = string.Empty;
    /// <summary>
    /// Nothing here clamps the value to 0–100; producers must keep it in range.
    /// </summary>
    public int PercentComplete { get; init; } // 0 to 100
    public bool IsIndeterminate { get; init; } = false;
    public bool IsCompleted { get; init; } = false;
    public bool HasError { get; init; } = false;
    public string ErrorMessage { get; init; }
}
