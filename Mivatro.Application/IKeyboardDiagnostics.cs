/*
 * Diagnostics sink with information and warning levels, each taking a message and params
 * arguments.
 */
namespace Mivatro.Application;

public interface IKeyboardDiagnostics
{
    void Information(
        string message,
        params object[] args);

    void Warning(
        string message,
        params object[] args);
}
