/*
 * Classifies error code strings as token rejections or account restrictions by exact match; null
 * matches neither.
 */
namespace Mivatro.Infrastructure;

internal static class AuthenticationErrorCodes
{
	public static bool IsRejection(string? code) => code is "invalid_token" or "token_expired" or "token_reused";

	public static bool IsRestriction(string? code) => code is "account_disabled" or "account_banned" or "account_deleted";
}
