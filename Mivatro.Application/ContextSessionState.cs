namespace Mivatro.Application;

/// <summary>Lifecycle of a context session.</summary>
public enum ContextSessionState
{
    CollectingC1,
    CollectingC2,
    Settled,
    Frozen,
    Suppressed,
    Released
}
