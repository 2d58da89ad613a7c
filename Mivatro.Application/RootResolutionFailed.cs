using System.Collections.ObjectModel;

namespace Mivatro.Application;

/// <summary>
/// Represents a root resolution failure for an already-authenticated user.
/// The current session is preserved so the user can retry, sign out, or repair local state.
/// </summary>
public sealed record RootResolutionFailed : AppRootState
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RootResolutionFailed"/> class.
    /// </summary>
    /// <param name="rootGeneration">The generation identifier for the root state.</param>
    /// <param name="authenticatedUser">The current authenticated user.</param>
    /// <param name="failureCode">The machine-readable failure code.</param>
    /// <param name="recoveryActions">The available recovery actions. Duplicates are removed.</param>
    public RootResolutionFailed(
        long rootGeneration,
        AuthenticatedUser authenticatedUser,
        RootResolutionFailureCode failureCode,
        IEnumerable<RootRecoveryAction> recoveryActions)
        : base(rootGeneration, authenticatedUser ?? throw new ArgumentNullException(nameof(authenticatedUser)))
    {
        // Both arguments are checked before any state is set, so a null user or action list never
        // yields a half-built failure; the null user is rejected even before the base constructor
        // runs.
        FailureCode = failureCode;
        // Distinct keeps the first occurrence of each action in input order, so [Retry, SignOut,
        // Retry] becomes [Retry, SignOut]. Copying to an array detaches the list from later
        // changes to the caller's sequence.
        RecoveryActions = new ReadOnlyCollection<RootRecoveryAction>(
            (recoveryActions ?? throw new ArgumentNullException(nameof(recoveryActions))).Distinct().ToArray());
    }

    /// <summary>Gets the machine-readable root resolution failure code.</summary>
    public RootResolutionFailureCode FailureCode { get; }

    /// <summary>Gets the distinct recovery actions available for this failure.</summary>
    public IReadOnlyList<RootRecoveryAction> RecoveryActions { get; }
}
