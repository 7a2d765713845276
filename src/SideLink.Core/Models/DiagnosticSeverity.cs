namespace SideLink.Core.Models;

/// <summary>
/// Severity of a diagnostic check result.
/// </summary>
public enum DiagnosticSeverity
{
    Success,
    Info,
    Warning,
    Error
}
