namespace Mivatro.Application;

/// <summary>
/// Root state used while authenticating a user.
/// </summary>
/// <param name="Generation">Root lifecycle version.</param>
/// <param name="Flow">Read-only authentication flow snapshot.</param>
public sealed record Login(
    long Generation,
    LoginFlowSnapshot Flow
) : AppRootState(Generation, null!);
