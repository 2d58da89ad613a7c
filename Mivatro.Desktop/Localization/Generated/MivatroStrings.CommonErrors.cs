#pragma warning disable CS1591
namespace Mivatro.Desktop.Localization.Generated
{
    internal static partial class MivatroStrings
    {
        internal static partial class Common
        {
            internal static partial class Error
            {
                /// <summary>
                /// Passing default(CultureInfo?) means a null culture, so Get alone decides which
                /// culture applies. Because the property is expression-bodied, every read calls Get
                /// again and nothing is stored in this class. The third argument is the member's
                /// own name. The For twin below passes the same key but the name
                /// "AuthEmailAlreadyExistsFor", so the two calls differ in culture and in that
                /// string.
                /// </summary>
                internal static string AuthEmailAlreadyExists => Get("common.error.auth_email_already_exists", default(global::System.Globalization.CultureInfo?), "AuthEmailAlreadyExists");
                /// <summary>
                /// AuthEmailAlreadyExistsFor(null) sends Get exactly the same key and culture as
                /// the AuthEmailAlreadyExists property. Only the trailing name string differs, so a
                /// non-null CultureInfo is the only reason to prefer this form.
                /// </summary>
                internal static string AuthEmailAlreadyExistsFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_email_already_exists", culture, "AuthEmailAlreadyExistsFor");
                /// <summary>
                /// Each key is the member name in snake case under the common.error prefix:
                /// AuthEmailNotVerified becomes common.error.auth_email_not_verified. Keys are
                /// plain string literals, so a misspelt key still compiles, and nothing in this
                /// class checks it against the string tables.
                /// </summary>
                internal static string AuthEmailNotVerified => Get("common.error.auth_email_not_verified", default(global::System.Globalization.CultureInfo?), "AuthEmailNotVerified");
                internal static string AuthEmailNotVerifiedFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_email_not_verified", culture, "AuthEmailNotVerifiedFor");
                internal static string AuthEmailSendFailed => Get("common.error.auth_email_send_failed", default(global::System.Globalization.CultureInfo?), "AuthEmailSendFailed");
                internal static string AuthEmailSendFailedFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_email_send_failed", culture, "AuthEmailSendFailedFor");
                /// <summary>
                /// Entries are listed in ordinal order of their keys. For example,
                /// auth_google_login_failed comes before auth_google_token_invalid because 'l'
                /// sorts before 't'. C# rejects two members with the same name in one class, but it
                /// does not reject two members that share one key string, so keeping this order
                /// makes such a duplicate sit next to its twin.
                /// </summary>
                internal static string AuthGoogleLoginFailed => Get("common.error.auth_google_login_failed", default(global::System.Globalization.CultureInfo?), "AuthGoogleLoginFailed");
                internal static string AuthGoogleLoginFailedFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_google_login_failed", culture, "AuthGoogleLoginFailedFor");
                internal static string AuthGoogleTokenInvalid => Get("common.error.auth_google_token_invalid", default(global::System.Globalization.CultureInfo?), "AuthGoogleTokenInvalid");
                internal static string AuthGoogleTokenInvalidFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_google_token_invalid", culture, "AuthGoogleTokenInvalidFor");
                /// <summary>
                /// This is the first entry with a placeholder, and it has no separate For twin. The
                /// culture is an optional trailing parameter that defaults to null, so
                /// AuthGoogleVerificationRequired(x) and AuthGoogleVerificationRequired(x, null)
                /// make the same call. value1 goes into a new one-element object?[] on every call
                /// and is not checked here, so passing null puts a null element in the array handed
                /// to Format.
                /// </summary>
                internal static string AuthGoogleVerificationRequired(string value1, global::System.Globalization.CultureInfo? culture = null) => Format("common.error.auth_google_verification_required", culture, new object?[] { value1 }, "AuthGoogleVerificationRequired");
                internal static string AuthInvalidCode => Get("common.error.auth_invalid_code", default(global::System.Globalization.CultureInfo?), "AuthInvalidCode");
                internal static string AuthInvalidCodeFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_invalid_code", culture, "AuthInvalidCodeFor");
                internal static string AuthInvalidCredentials => Get("common.error.auth_invalid_credentials", default(global::System.Globalization.CultureInfo?), "AuthInvalidCredentials");
                internal static string AuthInvalidCredentialsFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_invalid_credentials", culture, "AuthInvalidCredentialsFor");
                internal static string AuthInvalidResponse => Get("common.error.auth_invalid_response", default(global::System.Globalization.CultureInfo?), "AuthInvalidResponse");
                internal static string AuthInvalidResponseFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_invalid_response", culture, "AuthInvalidResponseFor");
                internal static string AuthInvalidToken => Get("common.error.auth_invalid_token", default(global::System.Globalization.CultureInfo?), "AuthInvalidToken");
                internal static string AuthInvalidTokenFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_invalid_token", culture, "AuthInvalidTokenFor");
                /// <summary>
                /// Format receives exactly one argument here, at index 0 of the array. A template
                /// for common.error.auth_link_verification_required that refers to any further
                /// index gets no value from this call.
                /// </summary>
                internal static string AuthLinkVerificationRequired(string value1, global::System.Globalization.CultureInfo? culture = null) => Format("common.error.auth_link_verification_required", culture, new object?[] { value1 }, "AuthLinkVerificationRequired");
                internal static string AuthMisconfigured => Get("common.error.auth_misconfigured", default(global::System.Globalization.CultureInfo?), "AuthMisconfigured");
                internal static string AuthMisconfiguredFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_misconfigured", culture, "AuthMisconfiguredFor");
                internal static string AuthMissingVerification => Get("common.error.auth_missing_verification", default(global::System.Globalization.CultureInfo?), "AuthMissingVerification");
                internal static string AuthMissingVerificationFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_missing_verification", culture, "AuthMissingVerificationFor");
                internal static string AuthNotAuthenticated => Get("common.error.auth_not_authenticated", default(global::System.Globalization.CultureInfo?), "AuthNotAuthenticated");
                internal static string AuthNotAuthenticatedFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_not_authenticated", culture, "AuthNotAuthenticatedFor");
                /// <summary>
                /// The key is a separate literal from the member name. Renaming
                /// AuthOperationSuperseded or AuthOperationSupersededFor changes only the name
                /// string passed to Get, not which text is fetched, while editing the literal
                /// changes the text for both members together.
                /// </summary>
                internal static string AuthOperationSuperseded => Get("common.error.auth_operation_superseded", default(global::System.Globalization.CultureInfo?), "AuthOperationSuperseded");
                internal static string AuthOperationSupersededFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_operation_superseded", culture, "AuthOperationSupersededFor");
                internal static string AuthSessionUnavailable => Get("common.error.auth_session_unavailable", default(global::System.Globalization.CultureInfo?), "AuthSessionUnavailable");
                internal static string AuthSessionUnavailableFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_session_unavailable", culture, "AuthSessionUnavailableFor");
                internal static string AuthSessionUpdateFailed => Get("common.error.auth_session_update_failed", default(global::System.Globalization.CultureInfo?), "AuthSessionUpdateFailed");
                internal static string AuthSessionUpdateFailedFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_session_update_failed", culture, "AuthSessionUpdateFailedFor");
                internal static string AuthStateUnavailable => Get("common.error.auth_state_unavailable", default(global::System.Globalization.CultureInfo?), "AuthStateUnavailable");
                internal static string AuthStateUnavailableFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_state_unavailable", culture, "AuthStateUnavailableFor");
                /// <summary>
                /// Callers reach members through the nested path
                /// MivatroStrings.Common.Error.AuthStorageFailed. Every class in the chain is
                /// static, so no instance or per-object state ever exists, and internal limits use
                /// to this assembly.
                /// </summary>
                internal static string AuthStorageFailed => Get("common.error.auth_storage_failed", default(global::System.Globalization.CultureInfo?), "AuthStorageFailed");
                internal static string AuthStorageFailedFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_storage_failed", culture, "AuthStorageFailedFor");
                internal static string AuthTokenExpired => Get("common.error.auth_token_expired", default(global::System.Globalization.CultureInfo?), "AuthTokenExpired");
                internal static string AuthTokenExpiredFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_token_expired", culture, "AuthTokenExpiredFor");
                /// <summary>
                /// auth_token_expired and auth_token_reused are neighbours only because of key
                /// order. No enum or table links the members: each is an independent one-line call
                /// to Get.
                /// </summary>
                internal static string AuthTokenReused => Get("common.error.auth_token_reused", default(global::System.Globalization.CultureInfo?), "AuthTokenReused");
                internal static string AuthTokenReusedFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_token_reused", culture, "AuthTokenReusedFor");
                internal static string AuthTooManyRequests => Get("common.error.auth_too_many_requests", default(global::System.Globalization.CultureInfo?), "AuthTooManyRequests");
                internal static string AuthTooManyRequestsFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_too_many_requests", culture, "AuthTooManyRequestsFor");
                internal static string AuthUnknown => Get("common.error.auth_unknown", default(global::System.Globalization.CultureInfo?), "AuthUnknown");
                internal static string AuthUnknownFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_unknown", culture, "AuthUnknownFor");
                /// <summary>
                /// This is the third placeholder entry in the auth group. Its parameter list
                /// matches AuthGoogleVerificationRequired and AuthLinkVerificationRequired (one
                /// string, then an optional culture), so a call site can switch among the three
                /// without changing its arguments.
                /// </summary>
                internal static string AuthVerificationRequired(string value1, global::System.Globalization.CultureInfo? culture = null) => Format("common.error.auth_verification_required", culture, new object?[] { value1 }, "AuthVerificationRequired");
                internal static string AuthVerifyCodeFailed => Get("common.error.auth_verify_code_failed", default(global::System.Globalization.CultureInfo?), "AuthVerifyCodeFailed");
                internal static string AuthVerifyCodeFailedFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_verify_code_failed", culture, "AuthVerifyCodeFailedFor");
                internal static string AuthVerifyCodeLength => Get("common.error.auth_verify_code_length", default(global::System.Globalization.CultureInfo?), "AuthVerifyCodeLength");
                internal static string AuthVerifyCodeLengthFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.auth_verify_code_length", culture, "AuthVerifyCodeLengthFor");
                /// <summary>
                /// From here the keys drop the auth_ prefix but keep common.error.
                /// full_access_required sorts after every auth_ key because 'f' follows 'a', so the
                /// Error class as a whole stays in one ordinal sequence.
                /// </summary>
                internal static string FullAccessRequired => Get("common.error.full_access_required", default(global::System.Globalization.CultureInfo?), "FullAccessRequired");
                internal static string FullAccessRequiredFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.full_access_required", culture, "FullAccessRequiredFor");
                internal static string GoogleAccountUnavailable => Get("common.error.google_account_unavailable", default(global::System.Globalization.CultureInfo?), "GoogleAccountUnavailable");
                internal static string GoogleAccountUnavailableFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.google_account_unavailable", culture, "GoogleAccountUnavailableFor");
                internal static string GoogleSigninUnavailable => Get("common.error.google_signin_unavailable", default(global::System.Globalization.CultureInfo?), "GoogleSigninUnavailable");
                internal static string GoogleSigninUnavailableFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.google_signin_unavailable", culture, "GoogleSigninUnavailableFor");
                internal static string InvalidAppleCredential => Get("common.error.invalid_apple_credential", default(global::System.Globalization.CultureInfo?), "InvalidAppleCredential");
                internal static string InvalidAppleCredentialFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.invalid_apple_credential", culture, "InvalidAppleCredentialFor");
                internal static string InvalidGoogleCredential => Get("common.error.invalid_google_credential", default(global::System.Globalization.CultureInfo?), "InvalidGoogleCredential");
                internal static string InvalidGoogleCredentialFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.invalid_google_credential", culture, "InvalidGoogleCredentialFor");
                /// <summary>
                /// OpenLinkFailed takes no argument, so nothing from the call site can reach its
                /// text. Only the Format-based entries carry caller values into a message.
                /// </summary>
                internal static string OpenLinkFailed => Get("common.error.open_link_failed", default(global::System.Globalization.CultureInfo?), "OpenLinkFailed");
                internal static string OpenLinkFailedFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.open_link_failed", culture, "OpenLinkFailedFor");
                internal static string RealtimeInvalidRequest => Get("common.error.realtime_invalid_request", default(global::System.Globalization.CultureInfo?), "RealtimeInvalidRequest");
                internal static string RealtimeInvalidRequestFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.realtime_invalid_request", culture, "RealtimeInvalidRequestFor");
                internal static string RealtimeStreamWriteFailed => Get("common.error.realtime_stream_write_failed", default(global::System.Globalization.CultureInfo?), "RealtimeStreamWriteFailed");
                internal static string RealtimeStreamWriteFailedFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.realtime_stream_write_failed", culture, "RealtimeStreamWriteFailedFor");
                internal static string RealtimeTranscriptionUnavailable => Get("common.error.realtime_transcription_unavailable", default(global::System.Globalization.CultureInfo?), "RealtimeTranscriptionUnavailable");
                internal static string RealtimeTranscriptionUnavailableFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.realtime_transcription_unavailable", culture, "RealtimeTranscriptionUnavailableFor");
                internal static string RealtimeUnknown => Get("common.error.realtime_unknown", default(global::System.Globalization.CultureInfo?), "RealtimeUnknown");
                internal static string RealtimeUnknownFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.realtime_unknown", culture, "RealtimeUnknownFor");
                /// <summary>
                /// The global:: qualifier makes System.Globalization.CultureInfo resolve from the
                /// root namespace. A namespace or type named System declared somewhere under
                /// Mivatro therefore cannot capture this reference.
                /// </summary>
                internal static string SharedAppGroupUnavailable => Get("common.error.shared_app_group_unavailable", default(global::System.Globalization.CultureInfo?), "SharedAppGroupUnavailable");
                internal static string SharedAppGroupUnavailableFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.shared_app_group_unavailable", culture, "SharedAppGroupUnavailableFor");
                internal static string SharedPayloadInvalid => Get("common.error.shared_payload_invalid", default(global::System.Globalization.CultureInfo?), "SharedPayloadInvalid");
                internal static string SharedPayloadInvalidFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.shared_payload_invalid", culture, "SharedPayloadInvalidFor");
                internal static string SharedUserDefaultsUnavailable => Get("common.error.shared_user_defaults_unavailable", default(global::System.Globalization.CultureInfo?), "SharedUserDefaultsUnavailable");
                internal static string SharedUserDefaultsUnavailableFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.shared_user_defaults_unavailable", culture, "SharedUserDefaultsUnavailableFor");
                /// <summary>
                /// The speech_ entries run from here to the end of the Error class.
                /// SpeechEmptyTranscription is a plain property-and-For pair, while the next entry
                /// needs a numeric argument.
                /// </summary>
                internal static string SpeechEmptyTranscription => Get("common.error.speech_empty_transcription", default(global::System.Globalization.CultureInfo?), "SpeechEmptyTranscription");
                internal static string SpeechEmptyTranscriptionFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.speech_empty_transcription", culture, "SpeechEmptyTranscriptionFor");
                /// <summary>
                /// value1 is a long and is boxed into the object?[] array. An int argument widens
                /// implicitly, so SpeechHttpError(503) passes { 503L } to Format. The culture
                /// parameter, null by default, goes to Format along with it, so any
                /// culture-dependent rendering of the number depends on Format and that culture.
                /// </summary>
                internal static string SpeechHttpError(long value1, global::System.Globalization.CultureInfo? culture = null) => Format("common.error.speech_http_error", culture, new object?[] { value1 }, "SpeechHttpError");
                /// <summary>
                /// Plain pairs resume after the formatted entry. SpeechHttpError has no property
                /// form because it cannot be produced without value1.
                /// </summary>
                internal static string SpeechInvalidResponse => Get("common.error.speech_invalid_response", default(global::System.Globalization.CultureInfo?), "SpeechInvalidResponse");
                internal static string SpeechInvalidResponseFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.speech_invalid_response", culture, "SpeechInvalidResponseFor");
                internal static string SpeechMisconfigured => Get("common.error.speech_misconfigured", default(global::System.Globalization.CultureInfo?), "SpeechMisconfigured");
                internal static string SpeechMisconfiguredFor(global::System.Globalization.CultureInfo? culture) => Get("common.error.speech_misconfigured", culture, "SpeechMisconfiguredFor");
            }
            internal static partial class Language
            {
                /// <summary>
                /// The Language class repeats the Error pattern under the common.language prefix.
                /// Af hands Get the key common.language.af with a null culture, and AfFor hands it
                /// the same key with a given culture. This lets text for any entry be produced in a
                /// chosen culture, whatever the default is.
                /// </summary>
                internal static string Af => Get("common.language.af", default(global::System.Globalization.CultureInfo?), "Af");
                internal static string AfFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.af", culture, "AfFor");
                internal static string Ar => Get("common.language.ar", default(global::System.Globalization.CultureInfo?), "Ar");
                internal static string ArFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.ar", culture, "ArFor");
                /// <summary>
                /// common.language.ar and common.language.arabic_egypt are separate keys with
                /// separate pairs, so Ar and the regional entries such as ArabicEgypt can hold
                /// different text. Nothing in this class falls back from one to another.
                /// </summary>
                internal static string ArabicEgypt => Get("common.language.arabic_egypt", default(global::System.Globalization.CultureInfo?), "ArabicEgypt");
                internal static string ArabicEgyptFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.arabic_egypt", culture, "ArabicEgyptFor");
                internal static string ArabicSaudiArabia => Get("common.language.arabic_saudi_arabia", default(global::System.Globalization.CultureInfo?), "ArabicSaudiArabia");
                internal static string ArabicSaudiArabiaFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.arabic_saudi_arabia", culture, "ArabicSaudiArabiaFor");
                internal static string ArabicUae => Get("common.language.arabic_uae", default(global::System.Globalization.CultureInfo?), "ArabicUae");
                internal static string ArabicUaeFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.arabic_uae", culture, "ArabicUaeFor");
                /// <summary>
                /// AutoDetect and FollowSystem share the common.language prefix with the other
                /// entries and are fetched in exactly the same way. Nothing in this class marks
                /// them as different from their neighbours.
                /// </summary>
                internal static string AutoDetect => Get("common.language.auto_detect", default(global::System.Globalization.CultureInfo?), "AutoDetect");
                internal static string AutoDetectFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.auto_detect", culture, "AutoDetectFor");
                internal static string Az => Get("common.language.az", default(global::System.Globalization.CultureInfo?), "Az");
                internal static string AzFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.az", culture, "AzFor");
                internal static string Be => Get("common.language.be", default(global::System.Globalization.CultureInfo?), "Be");
                internal static string BeFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.be", culture, "BeFor");
                internal static string Bg => Get("common.language.bg", default(global::System.Globalization.CultureInfo?), "Bg");
                internal static string BgFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.bg", culture, "BgFor");
                internal static string Bn => Get("common.language.bn", default(global::System.Globalization.CultureInfo?), "Bn");
                internal static string BnFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.bn", culture, "BnFor");
                internal static string Bs => Get("common.language.bs", default(global::System.Globalization.CultureInfo?), "Bs");
                internal static string BsFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.bs", culture, "BsFor");
                internal static string Ca => Get("common.language.ca", default(global::System.Globalization.CultureInfo?), "Ca");
                internal static string CaFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.ca", culture, "CaFor");
                internal static string ChineseSimplified => Get("common.language.chinese_simplified", default(global::System.Globalization.CultureInfo?), "ChineseSimplified");
                internal static string ChineseSimplifiedFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.chinese_simplified", culture, "ChineseSimplifiedFor");
                /// <summary>
                /// ChineseSimplified26key sits before ChineseSimplified9key because keys follow
                /// ordinal character order, not numeric value. '2' (0x32) sorts before '9' (0x39),
                /// even though 26 is greater than 9.
                /// </summary>
                internal static string ChineseSimplified26key => Get("common.language.chinese_simplified_26key", default(global::System.Globalization.CultureInfo?), "ChineseSimplified26key");
                internal static string ChineseSimplified26keyFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.chinese_simplified_26key", culture, "ChineseSimplified26keyFor");
                internal static string ChineseSimplified9key => Get("common.language.chinese_simplified_9key", default(global::System.Globalization.CultureInfo?), "ChineseSimplified9key");
                internal static string ChineseSimplified9keyFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.chinese_simplified_9key", culture, "ChineseSimplified9keyFor");
                internal static string ChineseTraditionalHongKong => Get("common.language.chinese_traditional_hong_kong", default(global::System.Globalization.CultureInfo?), "ChineseTraditionalHongKong");
                internal static string ChineseTraditionalHongKongFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.chinese_traditional_hong_kong", culture, "ChineseTraditionalHongKongFor");
                internal static string ChineseTraditionalTaiwan => Get("common.language.chinese_traditional_taiwan", default(global::System.Globalization.CultureInfo?), "ChineseTraditionalTaiwan");
                internal static string ChineseTraditionalTaiwanFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.chinese_traditional_taiwan", culture, "ChineseTraditionalTaiwanFor");
                internal static string Cs => Get("common.language.cs", default(global::System.Globalization.CultureInfo?), "Cs");
                internal static string CsFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.cs", culture, "CsFor");
                internal static string Cy => Get("common.language.cy", default(global::System.Globalization.CultureInfo?), "Cy");
                internal static string CyFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.cy", culture, "CyFor");
                internal static string Da => Get("common.language.da", default(global::System.Globalization.CultureInfo?), "Da");
                internal static string DaFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.da", culture, "DaFor");
                internal static string De => Get("common.language.de", default(global::System.Globalization.CultureInfo?), "De");
                internal static string DeFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.de", culture, "DeFor");
                internal static string El => Get("common.language.el", default(global::System.Globalization.CultureInfo?), "El");
                internal static string ElFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.el", culture, "ElFor");
                /// <summary>
                /// En and EnglishUs use distinct keys, en and english_us. A key that is a prefix of
                /// another sorts first, then the next character decides, which gives en,
                /// english_australia, english_canada, english_uk, english_us.
                /// </summary>
                internal static string En => Get("common.language.en", default(global::System.Globalization.CultureInfo?), "En");
                internal static string EnFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.en", culture, "EnFor");
                internal static string EnglishAustralia => Get("common.language.english_australia", default(global::System.Globalization.CultureInfo?), "EnglishAustralia");
                internal static string EnglishAustraliaFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.english_australia", culture, "EnglishAustraliaFor");
                internal static string EnglishCanada => Get("common.language.english_canada", default(global::System.Globalization.CultureInfo?), "EnglishCanada");
                internal static string EnglishCanadaFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.english_canada", culture, "EnglishCanadaFor");
                internal static string EnglishUk => Get("common.language.english_uk", default(global::System.Globalization.CultureInfo?), "EnglishUk");
                internal static string EnglishUkFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.english_uk", culture, "EnglishUkFor");
                internal static string EnglishUs => Get("common.language.english_us", default(global::System.Globalization.CultureInfo?), "EnglishUs");
                internal static string EnglishUsFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.english_us", culture, "EnglishUsFor");
                internal static string Es => Get("common.language.es", default(global::System.Globalization.CultureInfo?), "Es");
                internal static string EsFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.es", culture, "EsFor");
                internal static string Et => Get("common.language.et", default(global::System.Globalization.CultureInfo?), "Et");
                internal static string EtFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.et", culture, "EtFor");
                internal static string Fa => Get("common.language.fa", default(global::System.Globalization.CultureInfo?), "Fa");
                internal static string FaFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.fa", culture, "FaFor");
                internal static string Fi => Get("common.language.fi", default(global::System.Globalization.CultureInfo?), "Fi");
                internal static string FiFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.fi", culture, "FiFor");
                /// <summary>
                /// Fil has a three-letter key. Ordinal order places fil after fi, because fi is its
                /// prefix, and before follow_system, because 'i' precedes 'o' as the second
                /// character.
                /// </summary>
                internal static string Fil => Get("common.language.fil", default(global::System.Globalization.CultureInfo?), "Fil");
                internal static string FilFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.fil", culture, "FilFor");
                internal static string FollowSystem => Get("common.language.follow_system", default(global::System.Globalization.CultureInfo?), "FollowSystem");
                internal static string FollowSystemFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.follow_system", culture, "FollowSystemFor");
                internal static string Fr => Get("common.language.fr", default(global::System.Globalization.CultureInfo?), "Fr");
                internal static string FrFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.fr", culture, "FrFor");
                internal static string FrenchCanada => Get("common.language.french_canada", default(global::System.Globalization.CultureInfo?), "FrenchCanada");
                internal static string FrenchCanadaFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.french_canada", culture, "FrenchCanadaFor");
                internal static string FrenchFrance => Get("common.language.french_france", default(global::System.Globalization.CultureInfo?), "FrenchFrance");
                internal static string FrenchFranceFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.french_france", culture, "FrenchFranceFor");
                /// <summary>
                /// The German regional keys use longer names (german_austria, german_germany,
                /// german_switzerland), while De uses the short key de. All four are looked up
                /// independently of one another.
                /// </summary>
                internal static string GermanAustria => Get("common.language.german_austria", default(global::System.Globalization.CultureInfo?), "GermanAustria");
                internal static string GermanAustriaFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.german_austria", culture, "GermanAustriaFor");
                internal static string GermanGermany => Get("common.language.german_germany", default(global::System.Globalization.CultureInfo?), "GermanGermany");
                internal static string GermanGermanyFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.german_germany", culture, "GermanGermanyFor");
                internal static string GermanSwitzerland => Get("common.language.german_switzerland", default(global::System.Globalization.CultureInfo?), "GermanSwitzerland");
                internal static string GermanSwitzerlandFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.german_switzerland", culture, "GermanSwitzerlandFor");
                internal static string Gl => Get("common.language.gl", default(global::System.Globalization.CultureInfo?), "Gl");
                internal static string GlFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.gl", culture, "GlFor");
                internal static string He => Get("common.language.he", default(global::System.Globalization.CultureInfo?), "He");
                internal static string HeFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.he", culture, "HeFor");
                internal static string Hi => Get("common.language.hi", default(global::System.Globalization.CultureInfo?), "Hi");
                internal static string HiFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.hi", culture, "HiFor");
                /// <summary>
                /// hinglish sorts directly after hi because hi is its prefix. It comes before hr
                /// because 'i' precedes 'r'.
                /// </summary>
                internal static string Hinglish => Get("common.language.hinglish", default(global::System.Globalization.CultureInfo?), "Hinglish");
                internal static string HinglishFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.hinglish", culture, "HinglishFor");
                internal static string Hr => Get("common.language.hr", default(global::System.Globalization.CultureInfo?), "Hr");
                internal static string HrFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.hr", culture, "HrFor");
                internal static string Hu => Get("common.language.hu", default(global::System.Globalization.CultureInfo?), "Hu");
                internal static string HuFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.hu", culture, "HuFor");
                internal static string Hy => Get("common.language.hy", default(global::System.Globalization.CultureInfo?), "Hy");
                internal static string HyFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.hy", culture, "HyFor");
                internal static string Id => Get("common.language.id", default(global::System.Globalization.CultureInfo?), "Id");
                internal static string IdFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.id", culture, "IdFor");
                /// <summary>
                /// Here the member name carries a trailing underscore that the key lacks. Is_ and
                /// Is_For pass the names "Is_" and "Is_For", while the key stays
                /// common.language.is. For this entry, then, name and key do not map onto each
                /// other through case and separator changes alone.
                /// </summary>
                internal static string Is_ => Get("common.language.is", default(global::System.Globalization.CultureInfo?), "Is_");
                internal static string Is_For(global::System.Globalization.CultureInfo? culture) => Get("common.language.is", culture, "Is_For");
                internal static string It => Get("common.language.it", default(global::System.Globalization.CultureInfo?), "It");
                internal static string ItFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.it", culture, "ItFor");
                internal static string Ja => Get("common.language.ja", default(global::System.Globalization.CultureInfo?), "Ja");
                internal static string JaFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.ja", culture, "JaFor");
                internal static string Kk => Get("common.language.kk", default(global::System.Globalization.CultureInfo?), "Kk");
                internal static string KkFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.kk", culture, "KkFor");
                internal static string Kn => Get("common.language.kn", default(global::System.Globalization.CultureInfo?), "Kn");
                internal static string KnFor(global::System.Globalization.CultureInfo? culture) => Get("common.language.kn", culture, "KnFor");
                /// <summary>
                /// Ko passes common.language.ko with a null culture, like the other properties.
                /// Language, Error, Common and MivatroStrings are all declared partial, so any
                /// other declaration with the same class name merges into the same class and is
                /// reached through the same MivatroStrings.Common.Language path.
                /// </summary>
                internal static string Ko => Get("common.language.ko", default(global::System.Globalization.CultureInfo?), "Ko");
            }
        }
    }
}
#pragma warning restore CS1591
