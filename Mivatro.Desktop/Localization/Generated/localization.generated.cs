/*
 * Serves the desktop app's interface texts through nested static classes whose path matches a
 * dotted key: App.Desktop.Shell.Home reads the key app.desktop.shell.home. Each fixed text comes
 * as a pair over one key. The property calls Get with a null culture, and the matching For method
 * calls Get with the culture the caller gives. Texts that insert values are single methods that
 * pass their values to Format in order, with an optional culture that defaults to null. No member
 * keeps a result, and every call also passes the member's own name as the last argument.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace Mivatro.Desktop.Localization.Generated;

internal static partial class MivatroStrings {
    internal static partial class App {
        internal static partial class Desktop {
            internal static partial class Settings {
                internal static partial class DiagnosticFailure {
                    /// <summary>
                    /// The key is built from the class path with each first letter lowered, so
                    /// DiagnosticFailure gives diagnosticFailure and UploadTimeout gives
                    /// uploadTimeout. The key is a string literal, so renaming the member does not
                    /// change it, and the two have to be kept in step by hand.
                    /// </summary>
                    internal static string UploadTimeout => Get("app.desktop.settings.diagnosticFailure.uploadTimeout", null, "UploadTimeout");
                    /// <summary>
                    /// Uses the same key as UploadTimeout but passes the caller's culture instead
                    /// of null. Its last argument is its own name, UploadTimeoutFor, so Get
                    /// receives a different name for each form while both read one entry.
                    /// </summary>
                    internal static string UploadTimeoutFor(CultureInfo culture) => Get("app.desktop.settings.diagnosticFailure.uploadTimeout", culture, "UploadTimeoutFor");
                }
                /// <summary>
                /// This class is not partial, unlike DiagnosticFailure and Settings, so every
                /// member it has is declared here. The same holds for Stage11, Shell and Upgrade.
                /// </summary>
                internal static class InterfaceLanguage {
                    /// <summary>
                    /// Each read of this property calls Get again with a null culture. There is no
                    /// backing field, so how the null case picks a language is decided inside Get,
                    /// not here.
                    /// </summary>
                    internal static string FollowSystem => Get("app.desktop.settings.interfaceLanguage.followSystem", null, "FollowSystem");
                    /// <summary>
                    /// The parameter is a non-nullable CultureInfo. Under nullable annotations, a
                    /// caller that wants the null-culture path reads FollowSystem rather than
                    /// passing null here.
                    /// </summary>
                    internal static string FollowSystemFor(CultureInfo culture) => Get("app.desktop.settings.interfaceLanguage.followSystem", culture, "FollowSystemFor");
                }
                /// <summary>
                /// Lowering only the first letter turns Stage11 into stage11 in the key. For
                /// example, DataAndPrivacy and DataAndPrivacyFor both resolve
                /// app.desktop.settings.stage11.dataAndPrivacy. Members here, as in the other
                /// classes, are ordered by name without regard to case, and a new pair placed in
                /// that order keeps the pattern.
                /// </summary>
                internal static class Stage11 {
                    /// <summary>
                    /// The first of three automatic-learning texts: Allowed, AwaitingDecision and
                    /// Deferred. Each has its own key, so each is a separate entry and not one text
                    /// with a parameter.
                    /// </summary>
                    internal static string AutomaticLearningAllowed => Get("app.desktop.settings.stage11.automaticLearningAllowed", null, "AutomaticLearningAllowed");
                    internal static string AutomaticLearningAllowedFor(CultureInfo culture) => Get("app.desktop.settings.stage11.automaticLearningAllowed", culture, "AutomaticLearningAllowedFor");
                    /// <summary>
                    /// Key ends automaticLearningAwaitingDecision, which is separate from the
                    /// Allowed and Deferred entries on either side.
                    /// </summary>
                    internal static string AutomaticLearningAwaitingDecision => Get("app.desktop.settings.stage11.automaticLearningAwaitingDecision", null, "AutomaticLearningAwaitingDecision");
                    internal static string AutomaticLearningAwaitingDecisionFor(CultureInfo culture) => Get("app.desktop.settings.stage11.automaticLearningAwaitingDecision", culture, "AutomaticLearningAwaitingDecisionFor");
                    /// <summary>
                    /// Key ends automaticLearningDeferred. Like its two neighbours, it takes no
                    /// value and only has the plain and For forms.
                    /// </summary>
                    internal static string AutomaticLearningDeferred => Get("app.desktop.settings.stage11.automaticLearningDeferred", null, "AutomaticLearningDeferred");
                    internal static string AutomaticLearningDeferredFor(CultureInfo culture) => Get("app.desktop.settings.stage11.automaticLearningDeferred", culture, "AutomaticLearningDeferredFor");
                    /// <summary>
                    /// DataAndPrivacy and its For twin share
                    /// app.desktop.settings.stage11.dataAndPrivacy. Only the culture argument and
                    /// the passed name differ between them.
                    /// </summary>
                    internal static string DataAndPrivacy => Get("app.desktop.settings.stage11.dataAndPrivacy", null, "DataAndPrivacy");
                    internal static string DataAndPrivacyFor(CultureInfo culture) => Get("app.desktop.settings.stage11.dataAndPrivacy", culture, "DataAndPrivacyFor");
                    /// <summary>
                    /// ManageHistory reads the stage11 key manageHistory. It is separate from the
                    /// Shell History entry, whose key is app.desktop.shell.history.
                    /// </summary>
                    internal static string ManageHistory => Get("app.desktop.settings.stage11.manageHistory", null, "ManageHistory");
                    internal static string ManageHistoryFor(CultureInfo culture) => Get("app.desktop.settings.stage11.manageHistory", culture, "ManageHistoryFor");
                    /// <summary>
                    /// ResetMicrophone and RestoreDefaults are independent keys. Sorting by lowered
                    /// name puts reset before restore, because e comes before t.
                    /// </summary>
                    internal static string ResetMicrophone => Get("app.desktop.settings.stage11.resetMicrophone", null, "ResetMicrophone");
                    internal static string ResetMicrophoneFor(CultureInfo culture) => Get("app.desktop.settings.stage11.resetMicrophone", culture, "ResetMicrophoneFor");
                    /// <summary>
                    /// Key app.desktop.settings.stage11.restoreDefaults, read with a null culture.
                    /// RestoreDefaultsFor passes its own culture.
                    /// </summary>
                    internal static string RestoreDefaults => Get("app.desktop.settings.stage11.restoreDefaults", null, "RestoreDefaults");
                    internal static string RestoreDefaultsFor(CultureInfo culture) => Get("app.desktop.settings.stage11.restoreDefaults", culture, "RestoreDefaultsFor");
                    /// <summary>
                    /// SummaryUnavailable is a fixed text with no inserted value. A call passes
                    /// only the key, null and the name SummaryUnavailable to Get.
                    /// </summary>
                    internal static string SummaryUnavailable => Get("app.desktop.settings.stage11.summaryUnavailable", null, "SummaryUnavailable");
                    internal static string SummaryUnavailableFor(CultureInfo culture) => Get("app.desktop.settings.stage11.summaryUnavailable", culture, "SummaryUnavailableFor");
                    /// <summary>
                    /// Unsupported resolves app.desktop.settings.stage11.unsupported. Its For form
                    /// below sends the same key with the given culture.
                    /// </summary>
                    internal static string Unsupported => Get("app.desktop.settings.stage11.unsupported", null, "Unsupported");
                    internal static string UnsupportedFor(CultureInfo culture) => Get("app.desktop.settings.stage11.unsupported", culture, "UnsupportedFor");
                    /// <summary>
                    /// Version is a plain Get pair and takes no value. Any number shown beside this
                    /// label has to be supplied by the caller, since this member cannot insert one.
                    /// </summary>
                    internal static string Version => Get("app.desktop.settings.stage11.version", null, "Version");
                    internal static string VersionFor(CultureInfo culture) => Get("app.desktop.settings.stage11.version", culture, "VersionFor");
                }
            }
            /// <summary>
            /// Shell declares properties named Settings and Upgrade, the same names as its sibling
            /// classes Desktop.Settings and Desktop.Upgrade. Inside Shell those simple names bind
            /// to the properties, so code added here that means the classes must qualify them.
            /// </summary>
            internal static class Shell {
                /// <summary>
                /// Dictionary reads app.desktop.shell.dictionary with a null culture. DictionaryFor
                /// below passes the caller's culture with the same key.
                /// </summary>
                internal static string Dictionary => Get("app.desktop.shell.dictionary", null, "Dictionary");
                internal static string DictionaryFor(CultureInfo culture) => Get("app.desktop.shell.dictionary", culture, "DictionaryFor");
                /// <summary>
                /// ExpirationNever is a fixed text. The neighbouring ExpirationOn has a different
                /// key and takes a value, so the two are separate entries, not one text with an
                /// optional part.
                /// </summary>
                internal static string ExpirationNever => Get("app.desktop.shell.expirationNever", null, "ExpirationNever");
                internal static string ExpirationNeverFor(CultureInfo culture) => Get("app.desktop.shell.expirationNever", culture, "ExpirationNeverFor");
                /// <summary>
                /// The value arrives already as a string, so any formatting of it happens before
                /// this call. ExpirationOn(text) hands Format the key
                /// app.desktop.shell.expirationOn, a null culture, the one-element list [text] and
                /// the name ExpirationOn.
                /// </summary>
                internal static string ExpirationOn(string value1, CultureInfo? culture = null) => Format("app.desktop.shell.expirationOn", culture, [value1], "ExpirationOn");
                /// <summary>
                /// Free, FreePlanBenefit, ProPlan, ProPlanBenefit and TrialPro each have their own
                /// Shell key, and none takes a value.
                /// </summary>
                internal static string Free => Get("app.desktop.shell.free", null, "Free");
                internal static string FreeFor(CultureInfo culture) => Get("app.desktop.shell.free", culture, "FreeFor");
                /// <summary>
                /// Key app.desktop.shell.freePlanBenefit. It sorts after free, because the shorter
                /// name comes first.
                /// </summary>
                internal static string FreePlanBenefit => Get("app.desktop.shell.freePlanBenefit", null, "FreePlanBenefit");
                internal static string FreePlanBenefitFor(CultureInfo culture) => Get("app.desktop.shell.freePlanBenefit", culture, "FreePlanBenefitFor");
                /// <summary>
                /// History and Home are separate Shell keys. Both are read through Get with a null
                /// culture, and their For forms pass the given culture instead.
                /// </summary>
                internal static string History => Get("app.desktop.shell.history", null, "History");
                internal static string HistoryFor(CultureInfo culture) => Get("app.desktop.shell.history", culture, "HistoryFor");
                internal static string Home => Get("app.desktop.shell.home", null, "Home");
                internal static string HomeFor(CultureInfo culture) => Get("app.desktop.shell.home", culture, "HomeFor");
                /// <summary>
                /// The count is a long placed as the only item in the argument list. Minutes(5)
                /// passes key app.desktop.shell.minutes, culture null, [5] and the name Minutes to
                /// Format.
                /// </summary>
                internal static string Minutes(long value1, CultureInfo? culture = null) => Format("app.desktop.shell.minutes", culture, [value1], "Minutes");
                /// <summary>
                /// MobileApp reads app.desktop.shell.mobileApp. The key keeps the capital A,
                /// because only the first letter of the member name is lowered.
                /// </summary>
                internal static string MobileApp => Get("app.desktop.shell.mobileApp", null, "MobileApp");
                internal static string MobileAppFor(CultureInfo culture) => Get("app.desktop.shell.mobileApp", culture, "MobileAppFor");
                /// <summary>
                /// OpenUpgradeDialog is a text of its own under the Shell key openUpgradeDialog. It
                /// is separate from the Upgrade class entries, whose keys start
                /// app.desktop.upgrade.
                /// </summary>
                internal static string OpenUpgradeDialog => Get("app.desktop.shell.openUpgradeDialog", null, "OpenUpgradeDialog");
                internal static string OpenUpgradeDialogFor(CultureInfo culture) => Get("app.desktop.shell.openUpgradeDialog", culture, "OpenUpgradeDialogFor");
                /// <summary>
                /// ProPlan and ProPlanBenefit have separate keys, and the shorter name sorts first.
                /// </summary>
                internal static string ProPlan => Get("app.desktop.shell.proPlan", null, "ProPlan");
                internal static string ProPlanFor(CultureInfo culture) => Get("app.desktop.shell.proPlan", culture, "ProPlanFor");
                internal static string ProPlanBenefit => Get("app.desktop.shell.proPlanBenefit", null, "ProPlanBenefit");
                internal static string ProPlanBenefitFor(CultureInfo culture) => Get("app.desktop.shell.proPlanBenefit", culture, "ProPlanBenefitFor");
                /// <summary>
                /// Within Shell, this property hides the sibling Settings class by name. Its key
                /// app.desktop.shell.settings does not clash with the Settings class keys, which
                /// all start app.desktop.settings.
                /// </summary>
                internal static string Settings => Get("app.desktop.shell.settings", null, "Settings");
                internal static string SettingsFor(CultureInfo culture) => Get("app.desktop.shell.settings", culture, "SettingsFor");
                /// <summary>
                /// Shell and Upgrade each define Subscribe, under app.desktop.shell.subscribe and
                /// app.desktop.upgrade.subscribe. Because the keys differ, the two can hold
                /// different texts.
                /// </summary>
                internal static string Subscribe => Get("app.desktop.shell.subscribe", null, "Subscribe");
                internal static string SubscribeFor(CultureInfo culture) => Get("app.desktop.shell.subscribe", culture, "SubscribeFor");
                /// <summary>
                /// TrialPro reads app.desktop.shell.trialPro with a null culture. It is independent
                /// of ProPlan.
                /// </summary>
                internal static string TrialPro => Get("app.desktop.shell.trialPro", null, "TrialPro");
                internal static string TrialProFor(CultureInfo culture) => Get("app.desktop.shell.trialPro", culture, "TrialProFor");
                /// <summary>
                /// Unlimited takes no value. It resolves app.desktop.shell.unlimited through Get,
                /// like the other fixed Shell texts.
                /// </summary>
                internal static string Unlimited => Get("app.desktop.shell.unlimited", null, "Unlimited");
                internal static string UnlimitedFor(CultureInfo culture) => Get("app.desktop.shell.unlimited", culture, "UnlimitedFor");
                /// <summary>
                /// Within Shell, this property hides the Desktop.Upgrade class by name. Its key is
                /// app.desktop.shell.upgrade, not one of the Upgrade class keys.
                /// </summary>
                internal static string Upgrade => Get("app.desktop.shell.upgrade", null, "Upgrade");
                internal static string UpgradeFor(CultureInfo culture) => Get("app.desktop.shell.upgrade", culture, "UpgradeFor");
                /// <summary>
                /// The values go to Format in parameter order. UsageMinutes(12, 60) passes key
                /// app.desktop.shell.usageMinutes, culture null and the list [12, 60], so swapping
                /// the arguments swaps their positions in the list Format receives.
                /// </summary>
                internal static string UsageMinutes(long value1, long value2, CultureInfo? culture = null) => Format("app.desktop.shell.usageMinutes", culture, [value1, value2], "UsageMinutes");
            }
            /// <summary>
            /// Most members here are property and For pairs through Get. Only PricePerMonth,
            /// PricePerYear and SavingsPercent take values, and they go through Format.
            /// </summary>
            internal static class Upgrade {
                /// <summary>
                /// BillingPortalFailed and BillingPortalOpening are separate keys under
                /// app.desktop.upgrade. Failed sorts before Opening.
                /// </summary>
                internal static string BillingPortalFailed => Get("app.desktop.upgrade.billingPortalFailed", null, "BillingPortalFailed");
                internal static string BillingPortalFailedFor(CultureInfo culture) => Get("app.desktop.upgrade.billingPortalFailed", culture, "BillingPortalFailedFor");
                internal static string BillingPortalOpening => Get("app.desktop.upgrade.billingPortalOpening", null, "BillingPortalOpening");
                internal static string BillingPortalOpeningFor(CultureInfo culture) => Get("app.desktop.upgrade.billingPortalOpening", culture, "BillingPortalOpeningFor");
                /// <summary>
                /// CheckoutOpened reads app.desktop.upgrade.checkoutOpened. CloseDialog follows it,
                /// because check sorts before close.
                /// </summary>
                internal static string CheckoutOpened => Get("app.desktop.upgrade.checkoutOpened", null, "CheckoutOpened");
                internal static string CheckoutOpenedFor(CultureInfo culture) => Get("app.desktop.upgrade.checkoutOpened", culture, "CheckoutOpenedFor");
                internal static string CloseDialog => Get("app.desktop.upgrade.closeDialog", null, "CloseDialog");
                internal static string CloseDialogFor(CultureInfo culture) => Get("app.desktop.upgrade.closeDialog", culture, "CloseDialogFor");
                /// <summary>
                /// Each feature has a Description and a Title key, and in each pair Description
                /// sorts first. FasterProcessing, HabitMemory and Hero below follow the same shape.
                /// </summary>
                internal static string FasterProcessingDescription => Get("app.desktop.upgrade.fasterProcessingDescription", null, "FasterProcessingDescription");
                internal static string FasterProcessingDescriptionFor(CultureInfo culture) => Get("app.desktop.upgrade.fasterProcessingDescription", culture, "FasterProcessingDescriptionFor");
                internal static string FasterProcessingTitle => Get("app.desktop.upgrade.fasterProcessingTitle", null, "FasterProcessingTitle");
                internal static string FasterProcessingTitleFor(CultureInfo culture) => Get("app.desktop.upgrade.fasterProcessingTitle", culture, "FasterProcessingTitleFor");
                /// <summary>
                /// HabitMemoryDescription resolves app.desktop.upgrade.habitMemoryDescription with
                /// a null culture.
                /// </summary>
                internal static string HabitMemoryDescription => Get("app.desktop.upgrade.habitMemoryDescription", null, "HabitMemoryDescription");
                internal static string HabitMemoryDescriptionFor(CultureInfo culture) => Get("app.desktop.upgrade.habitMemoryDescription", culture, "HabitMemoryDescriptionFor");
                internal static string HabitMemoryTitle => Get("app.desktop.upgrade.habitMemoryTitle", null, "HabitMemoryTitle");
                internal static string HabitMemoryTitleFor(CultureInfo culture) => Get("app.desktop.upgrade.habitMemoryTitle", culture, "HabitMemoryTitleFor");
                /// <summary>
                /// HeroSubtitle and HeroTitle are separate keys. Neither takes a value.
                /// </summary>
                internal static string HeroSubtitle => Get("app.desktop.upgrade.heroSubtitle", null, "HeroSubtitle");
                internal static string HeroSubtitleFor(CultureInfo culture) => Get("app.desktop.upgrade.heroSubtitle", culture, "HeroSubtitleFor");
                internal static string HeroTitle => Get("app.desktop.upgrade.heroTitle", null, "HeroTitle");
                internal static string HeroTitleFor(CultureInfo culture) => Get("app.desktop.upgrade.heroTitle", culture, "HeroTitleFor");
                /// <summary>
                /// LoadingPrices, PriceLoadFailed and RetryPrices are three separate fixed texts.
                /// None carries the price itself, which only PricePerMonth and PricePerYear accept.
                /// </summary>
                internal static string LoadingPrices => Get("app.desktop.upgrade.loadingPrices", null, "LoadingPrices");
                internal static string LoadingPricesFor(CultureInfo culture) => Get("app.desktop.upgrade.loadingPrices", culture, "LoadingPricesFor");
                /// <summary>
                /// Monthly and Yearly are fixed labels. The prices that go with them come through
                /// the PricePerMonth and PricePerYear methods.
                /// </summary>
                internal static string Monthly => Get("app.desktop.upgrade.monthly", null, "Monthly");
                internal static string MonthlyFor(CultureInfo culture) => Get("app.desktop.upgrade.monthly", culture, "MonthlyFor");
                /// <summary>
                /// PaymentProcessing reads app.desktop.upgrade.paymentProcessing through Get, and
                /// PaymentProcessingFor passes the caller's culture.
                /// </summary>
                internal static string PaymentProcessing => Get("app.desktop.upgrade.paymentProcessing", null, "PaymentProcessing");
                internal static string PaymentProcessingFor(CultureInfo culture) => Get("app.desktop.upgrade.paymentProcessing", culture, "PaymentProcessingFor");
                internal static string PriceLoadFailed => Get("app.desktop.upgrade.priceLoadFailed", null, "PriceLoadFailed");
                internal static string PriceLoadFailedFor(CultureInfo culture) => Get("app.desktop.upgrade.priceLoadFailed", culture, "PriceLoadFailedFor");
                /// <summary>
                /// The amount arrives as a string, so any number or currency formatting is done by
                /// the caller. PricePerMonth(text) passes [text] to Format under
                /// app.desktop.upgrade.pricePerMonth.
                /// </summary>
                internal static string PricePerMonth(string value1, CultureInfo? culture = null) => Format("app.desktop.upgrade.pricePerMonth", culture, [value1], "PricePerMonth");
                /// <summary>
                /// Same shape as PricePerMonth, differing only in the key pricePerYear and the
                /// passed name.
                /// </summary>
                internal static string PricePerYear(string value1, CultureInfo? culture = null) => Format("app.desktop.upgrade.pricePerYear", culture, [value1], "PricePerYear");
                /// <summary>
                /// RefreshMembership is a fixed text under app.desktop.upgrade.refreshMembership.
                /// </summary>
                internal static string RefreshMembership => Get("app.desktop.upgrade.refreshMembership", null, "RefreshMembership");
                internal static string RefreshMembershipFor(CultureInfo culture) => Get("app.desktop.upgrade.refreshMembership", culture, "RefreshMembershipFor");
                internal static string RetryPrices => Get("app.desktop.upgrade.retryPrices", null, "RetryPrices");
                internal static string RetryPricesFor(CultureInfo culture) => Get("app.desktop.upgrade.retryPrices", culture, "RetryPricesFor");
                /// <summary>
                /// Save58Percent is a fixed entry with no argument, so the number in its name is
                /// not passed anywhere. It is independent of SavingsPercent below.
                /// </summary>
                internal static string Save58Percent => Get("app.desktop.upgrade.save58Percent", null, "Save58Percent");
                internal static string Save58PercentFor(CultureInfo culture) => Get("app.desktop.upgrade.save58Percent", culture, "Save58PercentFor");
                /// <summary>
                /// SavingsPercent(58) passes key app.desktop.upgrade.savingsPercent, a null culture
                /// and [58] to Format. This is a different entry from Save58Percent, so changing
                /// one does not change the other.
                /// </summary>
                internal static string SavingsPercent(long value1, CultureInfo? culture = null) => Format("app.desktop.upgrade.savingsPercent", culture, [value1], "SavingsPercent");
                internal static string Subscribe => Get("app.desktop.upgrade.subscribe", null, "Subscribe");
                internal static string SubscribeFor(CultureInfo culture) => Get("app.desktop.upgrade.subscribe", culture, "SubscribeFor");
                /// <summary>
                /// SubscribeFailed and Subscribing are separate keys from Subscribe. In name order
                /// subscribe comes first, then subscribeFailed, then subscribing.
                /// </summary>
                internal static string SubscribeFailed => Get("app.desktop.upgrade.subscribeFailed", null, "SubscribeFailed");
                internal static string SubscribeFailedFor(CultureInfo culture) => Get("app.desktop.upgrade.subscribeFailed", culture, "SubscribeFailedFor");
                internal static string Subscribing => Get("app.desktop.upgrade.subscribing", null, "Subscribing");
                internal static string SubscribingFor(CultureInfo culture) => Get("app.desktop.upgrade.subscribing", culture, "SubscribingFor");
                /// <summary>
                /// Subtitle and Title here are the Upgrade class's own keys. They are separate from
                /// HeroSubtitle and HeroTitle above.
                /// </summary>
                internal static string Subtitle => Get("app.desktop.upgrade.subtitle", null, "Subtitle");
                internal static string SubtitleFor(CultureInfo culture) => Get("app.desktop.upgrade.subtitle", culture, "SubtitleFor");
                internal static string Title => Get("app.desktop.upgrade.title", null, "Title");
                internal static string TitleFor(CultureInfo culture) => Get("app.desktop.upgrade.title", culture, "TitleFor");
                /// <summary>
                /// Yearly is the last Upgrade key. YearlyFor below passes the caller's culture with
                /// app.desktop.upgrade.yearly.
                /// </summary>
                internal static string Yearly => Get("app.desktop.upgrade.yearly", null, "Yearly");
                internal static string YearlyFor(CultureInfo culture) => Get("app.desktop.upgrade.yearly", culture, "YearlyFor");
            }
            internal static partial class VoiceIsland {
                /// <summary>
                /// VoiceIsland is partial, like Settings and DiagnosticFailure. Its keys start
                /// app.desktop.voiceIsland and keep the capital I, since only the first letter of
                /// the class name is lowered.
                /// </summary>
                internal static string AccessibilityRequired => Get("app.desktop.voiceIsland.accessibilityRequired", null, "AccessibilityRequired");
                internal static string AccessibilityRequiredFor(CultureInfo culture) => Get("app.desktop.voiceIsland.accessibilityRequired", culture, "AccessibilityRequiredFor");
                /// <summary>
                /// Cancelled and CancelRecording have separate keys. Compared without case,
                /// cancelled sorts before cancelRecording because l comes before r.
                /// </summary>
                internal static string Cancelled => Get("app.desktop.voiceIsland.cancelled", null, "Cancelled");
                internal static string CancelledFor(CultureInfo culture) => Get("app.desktop.voiceIsland.cancelled", culture, "CancelledFor");
                internal static string CancelRecording => Get("app.desktop.voiceIsland.cancelRecording", null, "CancelRecording");
                internal static string CancelRecordingFor(CultureInfo culture) => Get("app.desktop.voiceIsland.cancelRecording", culture, "CancelRecordingFor");
                /// <summary>
                /// Completed is a fixed status text read with a null culture. CompletedFor passes
                /// the given culture.
                /// </summary>
                internal static string Completed => Get("app.desktop.voiceIsland.completed", null, "Completed");
                internal static string CompletedFor(CultureInfo culture) => Get("app.desktop.voiceIsland.completed", culture, "CompletedFor");
                /// <summary>
                /// CopiedToClipboard and CopyFailed are independent keys, and copied sorts first.
                /// </summary>
                internal static string CopiedToClipboard => Get("app.desktop.voiceIsland.copiedToClipboard", null, "CopiedToClipboard");
                internal static string CopiedToClipboardFor(CultureInfo culture) => Get("app.desktop.voiceIsland.copiedToClipboard", culture, "CopiedToClipboardFor");
                internal static string CopyFailed => Get("app.desktop.voiceIsland.copyFailed", null, "CopyFailed");
                internal static string CopyFailedFor(CultureInfo culture) => Get("app.desktop.voiceIsland.copyFailed", culture, "CopyFailedFor");
                /// <summary>
                /// The one VoiceIsland member with a value. DictionaryAutoAdded(text) passes [text]
                /// to Format under app.desktop.voiceIsland.dictionaryAutoAdded, with the culture
                /// given or null.
                /// </summary>
                internal static string DictionaryAutoAdded(string value1, CultureInfo? culture = null) => Format("app.desktop.voiceIsland.dictionaryAutoAdded", culture, [value1], "DictionaryAutoAdded");
                /// <summary>
                /// DictionaryAutoAddedUndo takes no value, unlike DictionaryAutoAdded, and has its
                /// own key.
                /// </summary>
                internal static string DictionaryAutoAddedUndo => Get("app.desktop.voiceIsland.dictionaryAutoAddedUndo", null, "DictionaryAutoAddedUndo");
                internal static string DictionaryAutoAddedUndoFor(CultureInfo culture) => Get("app.desktop.voiceIsland.dictionaryAutoAddedUndo", culture, "DictionaryAutoAddedUndoFor");
                /// <summary>
                /// DictionaryUndoSucceeded is a separate fixed entry. It sorts after the
                /// dictionaryAutoAdded keys.
                /// </summary>
                internal static string DictionaryUndoSucceeded => Get("app.desktop.voiceIsland.dictionaryUndoSucceeded", null, "DictionaryUndoSucceeded");
                internal static string DictionaryUndoSucceededFor(CultureInfo culture) => Get("app.desktop.voiceIsland.dictionaryUndoSucceeded", culture, "DictionaryUndoSucceededFor");
                /// <summary>
                /// DismissShortcutReminder reads app.desktop.voiceIsland.dismissShortcutReminder
                /// through Get.
                /// </summary>
                internal static string DismissShortcutReminder => Get("app.desktop.voiceIsland.dismissShortcutReminder", null, "DismissShortcutReminder");
                internal static string DismissShortcutReminderFor(CultureInfo culture) => Get("app.desktop.voiceIsland.dismissShortcutReminder", culture, "DismissShortcutReminderFor");
                /// <summary>
                /// EmptyTranscript, NoAudioInput, NoMicrophoneDetected and NoSpeechDetected are
                /// four separate keys. Each is read on its own, with no shared text between them.
                /// </summary>
                internal static string EmptyTranscript => Get("app.desktop.voiceIsland.emptyTranscript", null, "EmptyTranscript");
                internal static string EmptyTranscriptFor(CultureInfo culture) => Get("app.desktop.voiceIsland.emptyTranscript", culture, "EmptyTranscriptFor");
                /// <summary>
                /// Error is a general text under app.desktop.voiceIsland.error. It is separate from
                /// the specific failure keys around it.
                /// </summary>
                internal static string Error => Get("app.desktop.voiceIsland.error", null, "Error");
                internal static string ErrorFor(CultureInfo culture) => Get("app.desktop.voiceIsland.error", culture, "ErrorFor");
                /// <summary>
                /// FinishRecording and CancelRecording are independent fixed texts. Neither takes a
                /// value.
                /// </summary>
                internal static string FinishRecording => Get("app.desktop.voiceIsland.finishRecording", null, "FinishRecording");
                internal static string FinishRecordingFor(CultureInfo culture) => Get("app.desktop.voiceIsland.finishRecording", culture, "FinishRecordingFor");
                /// <summary>
                /// GoToLogin and NotSignedIn have separate keys under voiceIsland.
                /// </summary>
                internal static string GoToLogin => Get("app.desktop.voiceIsland.goToLogin", null, "GoToLogin");
                internal static string GoToLoginFor(CultureInfo culture) => Get("app.desktop.voiceIsland.goToLogin", culture, "GoToLoginFor");
                /// <summary>
                /// InsertFailed resolves app.desktop.voiceIsland.insertFailed. It is independent of
                /// CopyFailed.
                /// </summary>
                internal static string InsertFailed => Get("app.desktop.voiceIsland.insertFailed", null, "InsertFailed");
                internal static string InsertFailedFor(CultureInfo culture) => Get("app.desktop.voiceIsland.insertFailed", culture, "InsertFailedFor");
                /// <summary>
                /// MicrophoneRequired and MicrophoneUnavailable are separate entries. Required
                /// sorts before Unavailable.
                /// </summary>
                internal static string MicrophoneRequired => Get("app.desktop.voiceIsland.microphoneRequired", null, "MicrophoneRequired");
                internal static string MicrophoneRequiredFor(CultureInfo culture) => Get("app.desktop.voiceIsland.microphoneRequired", culture, "MicrophoneRequiredFor");
                internal static string MicrophoneUnavailable => Get("app.desktop.voiceIsland.microphoneUnavailable", null, "MicrophoneUnavailable");
                internal static string MicrophoneUnavailableFor(CultureInfo culture) => Get("app.desktop.voiceIsland.microphoneUnavailable", culture, "MicrophoneUnavailableFor");
                /// <summary>
                /// NetworkError reads its own voiceIsland key with a null culture. NetworkErrorFor
                /// below uses the given culture.
                /// </summary>
                internal static string NetworkError => Get("app.desktop.voiceIsland.networkError", null, "NetworkError");
                internal static string NetworkErrorFor(CultureInfo culture) => Get("app.desktop.voiceIsland.networkError", culture, "NetworkErrorFor");
                /// <summary>
                /// NoAudioInput has its own key, separate from NoSpeechDetected and
                /// RecordingWaitingForAudio.
                /// </summary>
                internal static string NoAudioInput => Get("app.desktop.voiceIsland.noAudioInput", null, "NoAudioInput");
                internal static string NoAudioInputFor(CultureInfo culture) => Get("app.desktop.voiceIsland.noAudioInput", culture, "NoAudioInputFor");
                internal static string NoMicrophoneDetected => Get("app.desktop.voiceIsland.noMicrophoneDetected", null, "NoMicrophoneDetected");
                internal static string NoMicrophoneDetectedFor(CultureInfo culture) => Get("app.desktop.voiceIsland.noMicrophoneDetected", culture, "NoMicrophoneDetectedFor");
                /// <summary>
                /// Compared without case, noSpeechDetected sorts before notSignedIn because s comes
                /// before t.
                /// </summary>
                internal static string NoSpeechDetected => Get("app.desktop.voiceIsland.noSpeechDetected", null, "NoSpeechDetected");
                internal static string NoSpeechDetectedFor(CultureInfo culture) => Get("app.desktop.voiceIsland.noSpeechDetected", culture, "NoSpeechDetectedFor");
                internal static string NotSignedIn => Get("app.desktop.voiceIsland.notSignedIn", null, "NotSignedIn");
                internal static string NotSignedInFor(CultureInfo culture) => Get("app.desktop.voiceIsland.notSignedIn", culture, "NotSignedInFor");
                /// <summary>
                /// OpenSystemSettings resolves app.desktop.voiceIsland.openSystemSettings. It has
                /// no link to the Shell Settings property or the Settings class keys.
                /// </summary>
                internal static string OpenSystemSettings => Get("app.desktop.voiceIsland.openSystemSettings", null, "OpenSystemSettings");
                internal static string OpenSystemSettingsFor(CultureInfo culture) => Get("app.desktop.voiceIsland.openSystemSettings", culture, "OpenSystemSettingsFor");
                /// <summary>
                /// ProductConcurrencyLimitReached and QuotaExceeded are separate fixed texts, each
                /// read through its own key.
                /// </summary>
                internal static string ProductConcurrencyLimitReached => Get("app.desktop.voiceIsland.productConcurrencyLimitReached", null, "ProductConcurrencyLimitReached");
                internal static string ProductConcurrencyLimitReachedFor(CultureInfo culture) => Get("app.desktop.voiceIsland.productConcurrencyLimitReached", culture, "ProductConcurrencyLimitReachedFor");
                internal static string QuotaExceeded => Get("app.desktop.voiceIsland.quotaExceeded", null, "QuotaExceeded");
                internal static string QuotaExceededFor(CultureInfo culture) => Get("app.desktop.voiceIsland.quotaExceeded", culture, "QuotaExceededFor");
                /// <summary>
                /// Recognizing and Recording are independent status keys, and recognizing sorts
                /// first.
                /// </summary>
                internal static string Recognizing => Get("app.desktop.voiceIsland.recognizing", null, "Recognizing");
                internal static string RecognizingFor(CultureInfo culture) => Get("app.desktop.voiceIsland.recognizing", culture, "RecognizingFor");
                internal static string Recording => Get("app.desktop.voiceIsland.recording", null, "Recording");
                internal static string RecordingFor(CultureInfo culture) => Get("app.desktop.voiceIsland.recording", culture, "RecordingFor");
                /// <summary>
                /// RecordingWaitingForAudio is its own key, not a variant of Recording. It is the
                /// last member, and RecordingWaitingForAudioFor below passes the caller's culture
                /// with the same key.
                /// </summary>
                internal static string RecordingWaitingForAudio => Get("app.desktop.voiceIsland.recordingWaitingForAudio", null, "RecordingWaitingForAudio");
                internal static string RecordingWaitingForAudioFor(CultureInfo culture) => Get("app.desktop.voiceIsland.recordingWaitingForAudio", culture, "RecordingWaitingForAudioFor");
            }
        }
    }
}
