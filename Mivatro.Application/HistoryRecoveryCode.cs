/*
 * A single code, InterruptedBeforeTerminal, which is also the default 0.
 */
namespace Mivatro.Application;

public enum HistoryRecoveryCode
{
    InterruptedBeforeTerminal
}
