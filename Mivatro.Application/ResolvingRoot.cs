namespace Mivatro.Application;

/// <summary>
/// Represents the temporary state while the application 
/// is checking for an existing user session.
/// </summary>
/// <param name="Generation">Root lifecycle version.</param>
/// <param name="User">Currently authenticated user, if known.</param>
public sealed record ResolvingRoot(
    long Generation,
    AuthenticatedUser? User = null
) : AppRootState(Generation, User);
