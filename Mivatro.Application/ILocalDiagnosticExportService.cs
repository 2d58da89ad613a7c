/*
 * Exports local diagnostics for a window id, and opens a directory synchronously with a boolean
 * result.
 */
namespace Mivatro.Application;

public interface ILocalDiagnosticExportService
{
    Task<LocalDiagnosticExportResult> ExportAsync(string windowId, CancellationToken cancellationToken);

    bool OpenDirectory();
}
