/*
 * Update state is exposed as a Current snapshot with a plain StateChanged event, plus an
 * asynchronous read and a primary action that returns an operation result.
 */
namespace Mivatro.Application;

public interface IUpdateService
{
    event EventHandler? StateChanged;

    UpdateSnapshot Current
    {
        get;
    }

    Task<UpdateSnapshot> GetAsync(CancellationToken cancellationToken);

    Task<UpdateOperationResult> PerformPrimaryActionAsync(CancellationToken cancellationToken);
}
