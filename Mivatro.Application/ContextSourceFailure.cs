namespace Mivatro.Application;

/// <summary>Why a context slot holds no value.</summary>
public enum ContextSourceFailure
{
    NotAttempted,
    NoFocus,
    Self,
    Unavailable,
    Unsupported,
    ReadFailed,
    TimedOut,
    BudgetExhausted,
    Inconsistent
}
