using SideLink.Core.Models;

namespace SideLink.Core.Interfaces;

/// <summary>
/// Runs system checks for troubleshooting device connection issues.
/// </summary>
public interface IDiagnosticsService
{
    /// <summary>
    /// Runs every check and returns the results in a fixed order.
    /// </summary>
    Task<IReadOnlyList<DiagnosticCheckResult>> RunAllDiagnosticsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs every check and returns a text report with sensitive data redacted.
    /// </summary>
    Task<string> GenerateDiagnosticReportAsync(CancellationToken cancellationToken = default);
}
