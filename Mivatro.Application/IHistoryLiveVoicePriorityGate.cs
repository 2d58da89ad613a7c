/*
 * Entering live voice returns an IDisposable handle, and disposing that handle ends the entered
 * scope.
 */
namespace Mivatro.Application;

public interface IHistoryLiveVoicePriorityGate
{
    IDisposable EnterLiveVoice();
}
