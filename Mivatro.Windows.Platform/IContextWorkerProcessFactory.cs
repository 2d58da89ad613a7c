/*
 * Creates a worker process bound to a numeric generation value.
 */
namespace Mivatro.Windows.Platform;

internal interface IContextWorkerProcessFactory
{
    IContextWorkerProcess Create(long generation);
}
