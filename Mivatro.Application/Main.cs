namespace Mivatro.Application;

/// <summary>
/// Root state while an authenticated user works in the application.
/// </summary>
/// <param name="Generation">Root lifecycle version.</param>
/// <param name="User">Current authenticated user.</param>
/// <param name="Route">Current main workspace route.</param>
public sealed record Main(
    long Generation,
    AuthenticatedUser User,
    AppMainRoute Route
) : AppRootState(Generation, User);
