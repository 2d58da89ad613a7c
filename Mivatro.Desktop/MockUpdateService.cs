/*
 * Holds an update snapshot whose setter raises StateChanged, so assigning Snapshot pushes a state
 * change to listeners. Current and GetAsync both read that same snapshot.
 * PerformPrimaryActionAsync only flags that it was requested and returns NextResult.
 */
using System.Threading.Tasks;
using Mivatro.Application;

namespace Mivatro.Desktop;

internal sealed class MockUpdateService : IUpdateService
{
    /// <summary>
    /// The initial value is assigned to the field directly, so no StateChanged event is raised
    /// during construction.
    /// </summary>
    private UpdateSnapshot _snapshot = new(UpdateAvailability.Ready, "0.2.0", true);

    public event EventHandler? StateChanged;
    internal UpdateOperationResult NextResult { get; set; } = UpdateOperationResult.Success();
    internal UpdateSnapshot Snapshot
    {
        get => _snapshot;
        set
        {
            _snapshot = value;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public UpdateSnapshot Current => Snapshot;
    internal bool PrimaryActionRequested { get; private set; }

    public Task<UpdateSnapshot> GetAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Snapshot);
    }

    public Task<UpdateOperationResult> PerformPrimaryActionAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PrimaryActionRequested = true;
        return Task.FromResult(NextResult);
    }
}
