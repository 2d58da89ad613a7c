/*
 * Declares plain int-backed enumerations for sign-in, membership, billing, authentication
 * provider, dictionary import and update states; they hold no logic and share no state. Several
 * enums give one number two names, so those names compare equal and a switch can use only one of
 * them.
 */
namespace Mivatro.Application;

public enum LoginFailureCode
{
    UnableToOpenSignIn,
    AuthenticationFailed,
    SignInDidNotComplete
}

public enum LoginOperationState
{
    Idle,
    Authenticating,
    Failed
}

public enum MembershipFailure
{
    /// <summary>
    /// None is 0, so a default or uninitialized MembershipFailure reads as None.
    /// </summary>
    None,
    InvalidCode,
    InvalidFormat,
    AlreadyUsed,
    Expired,
    Unavailable,
    SessionExpired,
    ServiceUnavailable,
    PlanNotFound,
    PlanNotAvailable,
    SubscriptionAlreadyExists,
    SubscriptionNotFound,
    StripeNotConfigured,
    QuotaExceeded,
    UpgradeRequired,
    TooManyRequests,
    Unknown,
    OperationAlreadyInProgress,
    /// <summary>
    /// Each alias from here down reuses an earlier value and adds no new number; for example
    /// CodeFormatInvalid equals InvalidFormat, 2, and AccountUnavailable equals SessionExpired, 6.
    /// </summary>
    CodeFormatInvalid = InvalidFormat,
    CodeInvalid = InvalidCode,
    CodeAlreadyUsed = AlreadyUsed,
    CodeExpired = Expired,
    CodeUnavailable = Unavailable,
    PlanUnavailable = PlanNotAvailable,
    MembershipQuotaExceeded = QuotaExceeded,
    MembershipUpgradeRequired = UpgradeRequired,
    AccountUnavailable = SessionExpired
}

public enum MembershipQuotaPreflightState
{
    Unknown,
    Available,
    Exhausted,
    NotExhausted = Available
}

public enum MembershipSourceKind
{
    Free,
    Trial,
    Subscription,
    Lifetime,
    Manual,
    Unknown
}

public enum MembershipTier
{
    Free,
    TrialPro,
    Pro,
    Trial = TrialPro
}

public enum UpgradeBillingPeriod
{
    Yearly,
    Monthly
}

public enum UserAuthenticationProvider
{
    Email,
    Google,
    Apple,
    Hybrid
}

public enum TypelessDictionaryImportFailure
{
    DataNotFound,
    UnsupportedStore,
    LoginExpired,
    NetworkFailed,
    StoreReadFailed,
    RequestRejected
}

public enum UpdateAvailability
{
    None,
    Available,
    Ready
}
