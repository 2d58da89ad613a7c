/*
 * Supplies a shared do-nothing diagnostics sink that discards every event.
 */
namespace Mivatro.Application;

public sealed class NullLocalDiagnostics : ILocalDiagnostics
{
    public static NullLocalDiagnostics Instance { get; } = new();

    public void Record(LocalDiagnosticEvent value)
    {
    }
}
