namespace Mivatro.Application;

/// <summary>
/// Abstract base, so every result is one of the derived outcome records.
/// </summary>
public abstract record BeginKeyboardSessionResult;

/// <summary>
/// Carries no data; record equality makes all instances compare equal.
/// </summary>
public sealed record KeyboardSessionInvalidRequest : BeginKeyboardSessionResult;
