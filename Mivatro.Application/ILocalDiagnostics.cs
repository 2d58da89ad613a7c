/*
 * Records one local diagnostic event value, synchronously and with no result.
 */
namespace Mivatro.Application;

public interface ILocalDiagnostics
{
    void Record(LocalDiagnosticEvent value);
}
