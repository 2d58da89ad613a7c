namespace Mivatro.Application;

/// <summary>
/// Managed state for the authentication flow.
/// </summary>
public sealed record LoginFlowSnapshot(
    LoginOperationState State = LoginOperationState.Idle,
    AuthenticationProvider? PendingProvider = null,
    LoginFailureCode? Failure = null);
