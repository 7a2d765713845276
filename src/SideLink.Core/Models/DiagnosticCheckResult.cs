namespace SideLink.Core.Models;

/// <summary>
/// Represents a diagnosis or test result within the settings/diagnostics page.
/// </summary>
public record DiagnosticCheckResult
{
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Results with no category set fall under "General".
    /// </summary>
    public string Category { get; init; } = "General";
    /// <summary>
    /// Passed and Severity are set independently; nothing here ties one to the other.
    /// </summary>
    public bool Passed { get; init; }
    public string Message { get; init; } = string.Empty;
    public string ActionableGuidance { get; init; }
    public DiagnosticSeverity Severity { get; init; }
}
