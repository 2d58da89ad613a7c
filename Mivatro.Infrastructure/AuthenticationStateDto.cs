/*
 * Converts authentication state to and from a serializable record. When restoring, it validates
 * every field, so malformed persisted state raises InvalidDataException instead of producing a
 * model. FromModel copies collections into arrays, and ToModel checks the logout queue, account
 * restriction, pending refresh, lineage and revocation hashes in that order. ToModel then merges
 * the single candidate hash field into the candidate array. Token hashes must be 64-character
 * lowercase hex, the form IsValidJournal computes with SHA-256.
 */
namespace Mivatro.Infrastructure;

using System.Security.Cryptography;
using System.Text;
using Mivatro.Application;

internal sealed record AuthenticationStateDto(AuthenticationSessionDto? Session, PendingAuthenticationRefresh? PendingRefresh,
	PendingAuthenticationLogout[] PendingLogouts, string? AccountRestriction, bool RefreshIdempotencyUnconfirmed,
	AuthenticationRefreshLineageLink[]? RefreshLineage = null, bool RefreshRevocationBlocked = false,
	string? RefreshRevocationBlockedTokenHash = null, string? RefreshRevocationCandidateTokenHash = null,
	string[]? RefreshRevocationCandidateTokenHashes = null)
{
	public static AuthenticationStateDto FromModel(AuthenticationState state)
	{
		var session = state.Session is null
			? null
			: AuthenticationSessionDto.FromModel(state.Session);
		var pending = state.PendingRefresh;
		var logouts = state.LogoutQueue.ToArray();
		var restriction = state.AccountRestriction;
		var refreshIdempotencyUnconfirmed = state.RefreshIdempotencyUnconfirmed;
		var refreshLineage = state.RefreshLineage?.ToArray();
		var revocationBlocked = state.RefreshRevocationBlocked;
		var revocationBlockedTokenHash = state.RefreshRevocationBlockedTokenHash;
		var revocationCandidates = state.RefreshRevocationCandidateTokenHashes?.ToArray();
		// The single candidate hash is passed as null, so candidates are written only in the
		// array, which ToModel merges with that field when reading.
		return new AuthenticationStateDto(
			session,
			pending,
			logouts,
			restriction,
			refreshIdempotencyUnconfirmed,
			refreshLineage,
			revocationBlocked,
			revocationBlockedTokenHash,
			null,
			revocationCandidates);
	}

	public AuthenticationState ToModel()
	{
		// A null array is rejected. Each logout entry also needs a unique non-empty Id, a refresh
		// token and user id, and a non-empty AttemptId if one is set. A protected hash, if
		// present, must be well formed, and any attached refresh journal must itself be valid and
		// match the entry's user, attempt and refresh token.
		if (PendingLogouts is null ||
			PendingLogouts.Any(static x => x is null) ||
			PendingLogouts.Select(static x => x.Id).Distinct().Count() != PendingLogouts.Length ||
			PendingLogouts.Any(static x => x.Id == Guid.Empty || string.IsNullOrWhiteSpace(x.RefreshToken) || string.IsNullOrWhiteSpace(x.UserId) ||
				(x.AttemptId is not null && x.AttemptId == Guid.Empty) ||
				(x.ProtectedSessionRefreshTokenHash is not null && !IsTokenHash(x.ProtectedSessionRefreshTokenHash)) ||
				(x.RefreshJournal is { } link &&
					(!IsValidJournal(link) || link.UserId != x.UserId || link.AttemptId != x.AttemptId ||
						link.SourceSession.RefreshToken != x.RefreshToken))))
		{
			throw new InvalidDataException("The logout journal is invalid.");
		}

		if (AccountRestriction is not null && !AuthenticationErrorCodes.IsRestriction(AccountRestriction))
		{
			throw new InvalidDataException("The account restriction is invalid.");
		}

		AuthenticationSession? restoredSession = Session?.ToModel();

		var pending = PendingRefresh;
		// A pending refresh is accepted only alongside a restored session for the same user, and
		// its recorded source hash must match its source token.
		if (pending is not null &&
			(restoredSession is null || !IsValidJournal(pending) || pending.UserId != restoredSession.User.Id))
		{
			throw new InvalidDataException("The refresh journal is invalid.");
		}

		AuthenticationRefreshLineageLink[]? lineage = RefreshLineage;
		if (lineage is not null && lineage.Any(static x => x is null || !IsTokenHash(x.SourceRefreshTokenHash) ||
			!IsTokenHash(x.SuccessorRefreshTokenHash) || string.IsNullOrWhiteSpace(x.UserId)))
		{
			throw new InvalidDataException("The confirmed refresh lineage is invalid.");
		}

		var revocationBlockedTokenHash = RefreshRevocationBlockedTokenHash;
		if (revocationBlockedTokenHash is not null && !IsTokenHash(revocationBlockedTokenHash))
		{
			throw new InvalidDataException("The refresh revocation fence is invalid.");
		}

		var revocationCandidateTokenHash = RefreshRevocationCandidateTokenHash;
		if (revocationCandidateTokenHash is not null && !IsTokenHash(revocationCandidateTokenHash))
		{
			throw new InvalidDataException("The refresh revocation candidate is invalid.");
		}

		var revocationCandidates = RefreshRevocationCandidateTokenHashes;
		if (revocationCandidates is not null && revocationCandidates.Any(static x => x is null || !IsTokenHash(x)))
		{
			throw new InvalidDataException("The refresh revocation candidates are invalid.");
		}

		// Example: candidates [a, b] plus single candidate b yield [a, b]. With both absent the
		// result is empty and is stored as null.
		var normalizedRevocationCandidates = (revocationCandidates ?? [])
			.Append(revocationCandidateTokenHash)
			.OfType<string>()
			.Distinct(StringComparer.Ordinal)
			.ToArray();

		return new(
			restoredSession,
			PendingRefresh,
			PendingLogouts,
			AccountRestriction,
			RefreshIdempotencyUnconfirmed,
			lineage,
			RefreshRevocationBlocked,
			RefreshRevocationBlockedTokenHash,
			normalizedRevocationCandidates.Length == 0 ? null : normalizedRevocationCandidates);
	}

	/// <summary>
	/// Null fails through the ?. comparison, and uppercase hex is rejected, matching the lowercase
	/// form produced at the end of IsValidJournal.
	/// </summary>
	private static bool IsTokenHash(string hash) =>
		hash?.Length == 64 && hash.All(static c => c switch
		{
			>= '0' and <= '9' or >= 'a' and <= 'f' => true,
			_ => false,
		});

	private static bool IsValidJournal(PendingAuthenticationRefresh pending)
	{
		if (pending.AttemptId == Guid.Empty || pending.StartedAt == default || pending.SourceSession?.User is null ||
			string.IsNullOrWhiteSpace(pending.SourceSession.AccessToken) ||
			string.IsNullOrWhiteSpace(pending.SourceSession.RefreshToken) ||
			pending.SourceSession.ExpiresAt == default ||
			string.IsNullOrWhiteSpace(pending.UserId) ||
			pending.SourceSession.User.Id != pending.UserId)
		{
			return false;
		}

		// Recomputes the SHA-256 of the source refresh token as lowercase hex, so the journal is
		// valid only if its stored hash belongs to that exact token.
		return pending.SourceRefreshTokenHash ==
			Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(pending.SourceSession.RefreshToken)));
	}
}
