/*
 * Returns the quota preflight state for one authentication account binding, synchronously.
 */
namespace Mivatro.Application;

public interface IMembershipQuotaStateSource
{
    MembershipQuotaPreflightState GetState(AuthenticationAccountBinding account);
}
