/*
 * Settles a history command once and passes the outcome to observers. Complete or Abandon fixes
 * the result under a lock, and the first call wins. Observers added before that are held and then
 * called, while any added later are called at once with the stored result. Callbacks run outside
 * the lock.
 */
namespace Mivatro.Application;

public sealed class HistoryDeferredCommand
{
    private readonly object _gate = new();
    private readonly Func<AnalyticsInstant> _now;

    private HistoryCommandCompletion? _completion;
    private Action<HistoryCommandCompletion>? _observers;

    /// <summary>
    /// Without a supplied clock, completions are stamped by the system clock.
    /// </summary>
    public HistoryDeferredCommand(Func<AnalyticsInstant>? now = null) =>
        _now = now ?? AnalyticsClock.System.Now;

    public void Observe(Action<HistoryCommandCompletion> observer)
    {
        HistoryCommandCompletion? completion;

        lock (_gate)
        {
            completion = _completion;

            if (completion is null)
            {
                _observers += observer;
                return;
            }
        }

        Notify(observer, completion);
    }

    public void Complete(HistoryCommandStatus status)
    {
        // A Pending status is not final, so it is ignored and the command stays open.
        if (status is not HistoryCommandStatus.Pending)
            Settle(status);
    }

    public void Abandon() => Settle(status: null);

    private void Settle(HistoryCommandStatus? status)
    {
        Action<HistoryCommandCompletion>? observers;
        HistoryCommandCompletion completion;

        lock (_gate)
        {
            // Calls after the first settlement do nothing, so the outcome and its time never
            // change.
            if (_completion is not null)
                return;

            _completion = completion = new HistoryCommandCompletion(status, _now());
            observers = _observers;
            _observers = null;
        }

        if (observers is not null)
        {
            // Each observer is invoked on its own, and Notify swallows its exceptions, so one that
            // throws does not stop the rest.
            foreach (var observer in observers.GetInvocationList().Cast<Action<HistoryCommandCompletion>>())
                Notify(observer, completion);
        }
    }

    private static void Notify(
        Action<HistoryCommandCompletion> observer,
        HistoryCommandCompletion completion)
    {
        try
        {
            observer(completion);
        }
        catch (Exception)
        {
        }
    }
}
