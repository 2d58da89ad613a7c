/*
 * Defines, for each diagnostic feature, which stages a run may report, which stages it must reach
 * and which stages must come before others, then checks single runs against those rules. The
 * static per-feature contracts are built once into Contracts. IsKnownPath, RequiredForSuccess,
 * PathEdges and CanSkip add rules that depend on the run's action, entry stage, observed events or
 * skip reason. RequiredForSuccess picks its branch from Observed codes in the run's events, and
 * BranchSelectors lists those codes for the two feature and action pairs that branch.
 * ConnectionsRequiringClose scans Voice events for connections that were opened, keyed by
 * generation. Contracts is the only state, and it is shared read-only by every caller.
 */
namespace Mivatro.Application;

/// <summary>
/// The class holds no instance state and needs no call order, because every method works only from
/// its arguments. Contracts is filled during type initialization, so it is ready before any member
/// can read it.
/// </summary>
public static class DiagnosticPathCatalog
{
    /// <summary>
    /// As a const, the value is copied into callers in other assemblies when they compile. Those
    /// callers keep the old number until they are rebuilt against a changed value.
    /// </summary>
    public const int Version = 9;

    /// <summary>
    /// Accepts versions 5 through 9 inclusive. The upper bound matches Version, so raising Version
    /// without widening this range would reject the current version.
    /// </summary>
    public static bool SupportsVersion(int version) => version is >= 5 and <= 9;

    /// <summary>
    /// Built once during type initialization. Adding the same feature twice in Build makes
    /// Dictionary.Add throw, which surfaces as a TypeInitializationException on first use of this
    /// class.
    /// </summary>
    public static IReadOnlyDictionary<DiagnosticFeature, DiagnosticPathContract> Contracts { get; } = Build();

    /// <summary>
    /// Both spellings, Cancelled and Canceled, count as terminal. Removing either one would leave
    /// events with that spelling looking unfinished.
    /// </summary>
    public static bool IsTerminal(DiagnosticKind kind) => kind is DiagnosticKind.Succeeded or DiagnosticKind.Failed or DiagnosticKind.Cancelled or
        DiagnosticKind.Canceled or DiagnosticKind.Skipped or DiagnosticKind.Degraded;

    /// <summary>
    /// Returns true only for the exact action and entry-stage pairs listed. Any other action, an
    /// unlisted feature, or a null entry where a stage is expected all yield false.
    /// </summary>
    public static bool IsKnownPath(DiagnosticFeature feature, DiagnosticContext context)
    {
        // The action alone never decides the result. Each feature arm below pairs it with the
        // entry stage, so the same action can be valid for one feature and rejected for another.
        var action = context.Action;
        // Entry stage is nullable, and null means the run named no entry stage. Only Application,
        // Voice and Keyboard with Unspecified accept null. Every other arm tests entry against a
        // specific stage, and that test is false for null, so Authentication with Login and a null
        // entry returns false.
        var entry = context.EntryStage;

        // Each feature arm is its own allow-list. History with Load and entry Read returns true,
        // while History with Load and entry Delete returns false. Dictionary, Settings, Update and
        // Diagnostics have no Unspecified arm, so an Unspecified action is rejected for them
        // whatever the entry. For Membership, Unspecified is accepted only with the Quota entry.
        return feature switch
        {
            DiagnosticFeature.Application or DiagnosticFeature.Voice =>
                action == DiagnosticAction.Unspecified && entry is null,
            DiagnosticFeature.Keyboard =>
                (action == DiagnosticAction.Unspecified && entry is null) ||
                (action == DiagnosticAction.Unspecified && entry is DiagnosticStage.Candidate) ||
                (action == DiagnosticAction.DismissOverlay && entry is DiagnosticStage.Apply),
            DiagnosticFeature.Authentication => action switch
            {
                DiagnosticAction.Unspecified => entry is DiagnosticStage.Callback,
                DiagnosticAction.Update or DiagnosticAction.Delete => entry is DiagnosticStage.Persistence,
                DiagnosticAction.Login => entry is DiagnosticStage.Browser,
                DiagnosticAction.Logout or DiagnosticAction.Restore => entry is DiagnosticStage.Session,
                DiagnosticAction.Refresh => entry is DiagnosticStage.Refresh,
                _ => false
            },
            DiagnosticFeature.Onboarding => action switch
            {
                DiagnosticAction.Unspecified => entry is DiagnosticStage.Command or DiagnosticStage.Persistence,
                DiagnosticAction.Continue => entry is DiagnosticStage.Step,
                DiagnosticAction.Restore => entry is DiagnosticStage.Read,
                _ => false
            },
            DiagnosticFeature.History => action switch
            {
                DiagnosticAction.Unspecified => entry is DiagnosticStage.Retry or DiagnosticStage.Read or DiagnosticStage.Export or DiagnosticStage.Retention,
                DiagnosticAction.Load or DiagnosticAction.LoadMore or DiagnosticAction.Search => entry is DiagnosticStage.Read,
                DiagnosticAction.Delete => entry is DiagnosticStage.Delete,
                DiagnosticAction.AutoCapture => entry is DiagnosticStage.Capture,
                DiagnosticAction.Retry => entry is DiagnosticStage.Retry,
                DiagnosticAction.Copy => entry is DiagnosticStage.Delivery,
                DiagnosticAction.Export => entry is DiagnosticStage.Export,
                DiagnosticAction.RetentionChange => entry is DiagnosticStage.Retention,
                DiagnosticAction.Cancel => entry is DiagnosticStage.Command,
                _ => false
            },
            DiagnosticFeature.Dictionary => action switch
            {
                DiagnosticAction.Load or DiagnosticAction.LoadMore or DiagnosticAction.Search => entry is DiagnosticStage.Read,
                DiagnosticAction.Create or DiagnosticAction.Update => entry is DiagnosticStage.Write,
                DiagnosticAction.Delete => entry is DiagnosticStage.Delete,
                DiagnosticAction.Import => entry is DiagnosticStage.Import,
                DiagnosticAction.AutoCapture => entry is DiagnosticStage.Write or DiagnosticStage.Learning,
                _ => false
            },
            DiagnosticFeature.Membership => action switch
            {
                DiagnosticAction.Load => entry is DiagnosticStage.Read,
                DiagnosticAction.Refresh => entry is DiagnosticStage.Refresh,
                DiagnosticAction.Redeem => entry is DiagnosticStage.Write,
                DiagnosticAction.Upgrade or DiagnosticAction.Invite => entry is DiagnosticStage.Browser,
                DiagnosticAction.Unspecified => entry is DiagnosticStage.Quota,
                _ => false
            },
            DiagnosticFeature.Settings => action switch
            {
                DiagnosticAction.Load => entry is DiagnosticStage.Read,
                DiagnosticAction.Update => entry is DiagnosticStage.Apply,
                _ => false
            },
            DiagnosticFeature.Update => action switch
            {
                DiagnosticAction.Check => entry is DiagnosticStage.Check,
                DiagnosticAction.Load => entry is DiagnosticStage.Read,
                DiagnosticAction.Apply => entry is DiagnosticStage.Apply,
                DiagnosticAction.Restore => entry is DiagnosticStage.Confirmation,
                _ => false
            },
            DiagnosticFeature.Diagnostics => action switch
            {
                DiagnosticAction.Load => entry is DiagnosticStage.Read,
                DiagnosticAction.Export => entry is DiagnosticStage.Export,
                DiagnosticAction.Check => entry is DiagnosticStage.Check,
                _ => false
            },
            _ => false
        };
    }

    /// <summary>
    /// Returns the stages a run must reach for success. Combinations not listed need nothing extra
    /// beyond the contract's static required list. Arm order matters because guarded arms must
    /// precede their unguarded fallbacks.
    /// </summary>
    public static DiagnosticStage[] RequiredForSuccess(
        DiagnosticFeature feature,
        DiagnosticContext context,
        IReadOnlyCollection<LocalDiagnosticEvent> events)
    {
        // Only Observed events carrying the code select a branch. The same code with any other
        // kind is ignored.
        bool Branch(DiagnosticCode code) => events.Any(e => e.Code == code && e.Kind == DiagnosticKind.Observed);

        // The first matching arm wins, so the order of the Update Check guards decides ties. If
        // events hold both an observed UpdateDownloadSelected and an observed UpdateNoUpdate, the
        // result is Check, Download, Verify, Persistence. If only UpdatePendingRetained is
        // observed, no guard matches and the result is Check alone. Membership Refresh with
        // MembershipRemote observed adds Persistence, giving four stages; without it, including a
        // CacheFallback-only run, the result is Cache, Read, Apply. For Voice with any action,
        // Final is required unless some event is a completed Final with Timeout or Error, and that
        // case falls through to an empty array.
        return (feature, context.Action) switch
        {
            (DiagnosticFeature.Keyboard, DiagnosticAction.DismissOverlay) => [DiagnosticStage.Apply],
            (DiagnosticFeature.Settings, DiagnosticAction.Update) => [DiagnosticStage.Persistence, DiagnosticStage.Apply],
            (DiagnosticFeature.Dictionary, DiagnosticAction.Import) => [DiagnosticStage.Read, DiagnosticStage.Validation, DiagnosticStage.Write],
            (DiagnosticFeature.Dictionary, DiagnosticAction.AutoCapture) when context.EntryStage == DiagnosticStage.Learning =>
                [DiagnosticStage.Admission, DiagnosticStage.Read, DiagnosticStage.Validation, DiagnosticStage.Write, DiagnosticStage.Cleanup],
            (DiagnosticFeature.Dictionary, DiagnosticAction.AutoCapture) => [DiagnosticStage.Write],
            (DiagnosticFeature.History, DiagnosticAction.AutoCapture) => [DiagnosticStage.Admission, DiagnosticStage.Persistence, DiagnosticStage.Capture],
            (DiagnosticFeature.History, DiagnosticAction.Retry) => [DiagnosticStage.Admission, DiagnosticStage.Read, DiagnosticStage.Retry, DiagnosticStage.Persistence, DiagnosticStage.Cleanup],
            (DiagnosticFeature.Membership, DiagnosticAction.Refresh) => Branch(DiagnosticCode.MembershipRemote)
                ? [DiagnosticStage.Cache, DiagnosticStage.Read, DiagnosticStage.Persistence, DiagnosticStage.Apply]
                : [DiagnosticStage.Cache, DiagnosticStage.Read, DiagnosticStage.Apply],
            (DiagnosticFeature.Membership, DiagnosticAction.Redeem) => [DiagnosticStage.Write, DiagnosticStage.Refresh],
            (DiagnosticFeature.Update, DiagnosticAction.Check) when Branch(DiagnosticCode.UpdateDownloadSelected) =>
                [DiagnosticStage.Check, DiagnosticStage.Download, DiagnosticStage.Verify, DiagnosticStage.Persistence],
            (DiagnosticFeature.Update, DiagnosticAction.Check) when Branch(DiagnosticCode.UpdateNoUpdate) =>
                [DiagnosticStage.Check, DiagnosticStage.Download],
            (DiagnosticFeature.Update, DiagnosticAction.Check) when Branch(DiagnosticCode.UpdatePendingPersist) ||
                                                              Branch(DiagnosticCode.UpdateClearReady) => [DiagnosticStage.Check, DiagnosticStage.Persistence],
            (DiagnosticFeature.Update, DiagnosticAction.Check) => [DiagnosticStage.Check],
            (DiagnosticFeature.Update, DiagnosticAction.Apply) => [DiagnosticStage.Handoff, DiagnosticStage.Apply],
            (DiagnosticFeature.Authentication, DiagnosticAction.Refresh) => [DiagnosticStage.Read, DiagnosticStage.Persistence, DiagnosticStage.Apply],
            (DiagnosticFeature.Authentication, DiagnosticAction.Login) => [DiagnosticStage.Callback, DiagnosticStage.Persistence],
            (DiagnosticFeature.Authentication, DiagnosticAction.Restore) => [DiagnosticStage.Read, DiagnosticStage.Session],
            (DiagnosticFeature.Authentication, DiagnosticAction.Logout) => [DiagnosticStage.Persistence, DiagnosticStage.Session],
            (DiagnosticFeature.Voice, _) when !events.Any(e => e.Stage == DiagnosticStage.Final && e.Kind == DiagnosticKind.Completed &&
                                            e.Reason is DiagnosticReason.Timeout or DiagnosticReason.Error) => [DiagnosticStage.Final],
            _ => []
        };
    }

    /// <summary>
    /// Lists the codes that pick a branch in RequiredForSuccess for the same feature and action.
    /// Other pairs have no branches and return an empty array.
    /// </summary>
    public static DiagnosticCode[] BranchSelectors(DiagnosticFeature feature, DiagnosticAction action) => (feature, action) switch
    {
        (DiagnosticFeature.Update, DiagnosticAction.Check) =>
        [
            DiagnosticCode.UpdateNoUpdate,
            DiagnosticCode.UpdateDownloadSelected,
            DiagnosticCode.UpdatePendingPersist,
            DiagnosticCode.UpdatePendingRetained,
            DiagnosticCode.UpdateClearReady
        ],
        (DiagnosticFeature.Membership, DiagnosticAction.Refresh) =>
        [
            DiagnosticCode.MembershipRemote,
            DiagnosticCode.MembershipCacheFallback
        ],
        _ => []
    };

    /// <summary>
    /// Only Voice events count: a completed Connection stage, or an observed ConnectionOwned code.
    /// Each generation appears once. Events without a generation collapse into a single null entry,
    /// so separate connections lacking a generation are not told apart.
    /// </summary>
    public static long?[] ConnectionsRequiringClose(IEnumerable<LocalDiagnosticEvent> events) =>
        events
            .Where(e => e.Feature == DiagnosticFeature.Voice &&
                        (e is { Stage: DiagnosticStage.Connection, Kind: DiagnosticKind.Completed } or
                         { Code: DiagnosticCode.ConnectionOwned, Kind: DiagnosticKind.Observed }))
            .Select(e => e.Context.Generation)
            .Distinct()
            .ToArray();

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the Empty clause is grouped on its own. Both
    /// conditions must hold for a true result. For example, Voice AudioSent with Empty passes both
    /// conditions and returns true. Voice AudioSent with Disabled passes the first, but the table
    /// returns false. Update Download with NotApplicable returns false, while Update Download with
    /// Empty returns true. Operation with Disabled is skippable for any feature, but Operation with
    /// Empty is not, because Empty passes the first test only for the listed Voice and Update
    /// stages.
    /// </summary>
    public static bool CanSkip(DiagnosticFeature feature, DiagnosticStage stage, DiagnosticReason reason)
    {
        // Skipping is allowed for these three reasons, and for Empty only on the stages the table
        // below accepts it for. Any other reason returns false before the per-stage table is consulted.
        var skip = reason is DiagnosticReason.Disabled or DiagnosticReason.Undeclared or DiagnosticReason.NotApplicable ||
                   reason == DiagnosticReason.Empty && (feature, stage) is
                       (DiagnosticFeature.Voice, DiagnosticStage.FirstPcm or DiagnosticStage.AudioQueued or DiagnosticStage.AudioSent) or
                       (DiagnosticFeature.Update, DiagnosticStage.Download);
        // Operation is skippable for every feature. Other stages need an entry in the table below,
        // and unlisted pairs are never skippable.
        return skip && (stage == DiagnosticStage.Operation || (feature, stage) switch
        {
            (DiagnosticFeature.Voice, DiagnosticStage.Readiness or DiagnosticStage.Rewrite or DiagnosticStage.Delivery) => true,
            (DiagnosticFeature.Voice, DiagnosticStage.FirstPcm or DiagnosticStage.AudioQueued or DiagnosticStage.AudioSent) => reason == DiagnosticReason.Empty,
            (DiagnosticFeature.Authentication, DiagnosticStage.Session or DiagnosticStage.Read) => true,
            (DiagnosticFeature.History, DiagnosticStage.Capture or DiagnosticStage.Persistence or DiagnosticStage.Admission) => true,
            (DiagnosticFeature.Dictionary, DiagnosticStage.Validation or DiagnosticStage.Learning or DiagnosticStage.Admission) => true,
            (DiagnosticFeature.Membership, DiagnosticStage.Apply) => reason == DiagnosticReason.NotApplicable,
            (DiagnosticFeature.Update, DiagnosticStage.Read or DiagnosticStage.Check) => reason == DiagnosticReason.NotApplicable,
            (DiagnosticFeature.Update, DiagnosticStage.Download) => reason == DiagnosticReason.Empty,
            _ => false
        });
    }

    /// <summary>
    /// Ordering links between stages for a specific action. The feature-wide links live in each
    /// contract built by Build. Combinations not listed add no links.
    /// </summary>
    public static DiagnosticCausalEdge[] PathEdges(DiagnosticFeature feature, DiagnosticContext context) =>
        (feature, context.Action, context.EntryStage) switch
        {
            (DiagnosticFeature.Settings, DiagnosticAction.Update, _) =>
                [new(DiagnosticStage.Persistence, DiagnosticStage.Apply, DiagnosticCausalBoundary.Completion)],
            (DiagnosticFeature.Authentication, DiagnosticAction.Refresh, _) =>
                [new(DiagnosticStage.Read, DiagnosticStage.Persistence, DiagnosticCausalBoundary.EntryOrSuccess)],
            (DiagnosticFeature.Dictionary, DiagnosticAction.Import, _) =>
                [new(DiagnosticStage.Read, DiagnosticStage.Validation, DiagnosticCausalBoundary.Completion), new(DiagnosticStage.Validation, DiagnosticStage.Write, DiagnosticCausalBoundary.EntryOrSuccess)],
            (DiagnosticFeature.Dictionary, DiagnosticAction.AutoCapture, DiagnosticStage.Learning) =>
                [new(DiagnosticStage.Admission, DiagnosticStage.Read), new(DiagnosticStage.Read, DiagnosticStage.Validation, DiagnosticCausalBoundary.Completion), new(DiagnosticStage.Validation, DiagnosticStage.Write)],
            (DiagnosticFeature.History, DiagnosticAction.Retry, _) => [new(DiagnosticStage.Admission, DiagnosticStage.Read)],
            (DiagnosticFeature.Membership, DiagnosticAction.Refresh, _) =>
                [new(DiagnosticStage.Cache, DiagnosticStage.Read, DiagnosticCausalBoundary.EntryOrSuccess), new(DiagnosticStage.Read, DiagnosticStage.Persistence)],
            (DiagnosticFeature.Update, DiagnosticAction.Check, _) =>
                [new(DiagnosticStage.Check, DiagnosticStage.Download, DiagnosticCausalBoundary.EntryOrSuccess), new(DiagnosticStage.Download, DiagnosticStage.Verify, DiagnosticCausalBoundary.Completion)],
            _ => []
        };

    /// <summary>
    /// This runs once, from the Contracts initializer. The Add calls fix which features exist, and
    /// a feature left out here has no contract entry at all. The action-specific rules in
    /// RequiredForSuccess and PathEdges stay separate, so changes to a feature's paths may need
    /// edits in both places.
    /// </summary>
    private static IReadOnlyDictionary<DiagnosticFeature, DiagnosticPathContract> Build()
    {
        // The local Add function captures this dictionary and writes into it, so each feature
        // below may be passed to Add only once.
        var result = new Dictionary<DiagnosticFeature, DiagnosticPathContract>();

        // Every contract's stage list starts with Operation and Protocol, followed by the
        // feature's own stages. Omitted required stages or links become empty arrays, never null.
        void Add(
            DiagnosticFeature feature,
            DiagnosticStage[] stages,
            DiagnosticStage[]? required = null,
            DiagnosticCausalEdge[]? edges = null) =>
            result.Add(feature, new(
                feature,
                [DiagnosticStage.Operation, DiagnosticStage.Protocol, ..stages],
                required ?? [],
                edges ?? []));

        // Application must reach Readiness and Cleanup on every run.
        Add(DiagnosticFeature.Application,
            [DiagnosticStage.Readiness, DiagnosticStage.Cleanup, DiagnosticStage.Confirmation, DiagnosticStage.Context],
            [DiagnosticStage.Readiness, DiagnosticStage.Cleanup]);
        // Keyboard requires Command on every run. The DismissOverlay path, which IsKnownPath
        // accepts only with the Apply entry, gets Apply added by RequiredForSuccess, so such a run
        // must reach both Command and Apply.
        Add(DiagnosticFeature.Keyboard,
            [DiagnosticStage.Candidate, DiagnosticStage.Command, DiagnosticStage.Apply, DiagnosticStage.Cleanup],
            [DiagnosticStage.Command]);
        // Voice is the only feature with static ordering links. Its required list applies to every
        // Voice run, and RequiredForSuccess may add Final on top of it.
        Add(DiagnosticFeature.Voice,
            [DiagnosticStage.Readiness, DiagnosticStage.Candidate, DiagnosticStage.Command, DiagnosticStage.Capture,
             DiagnosticStage.FirstPcm, DiagnosticStage.CaptureStop, DiagnosticStage.Connection, DiagnosticStage.Retry,
             DiagnosticStage.AudioQueued, DiagnosticStage.AudioSent, DiagnosticStage.Partial, DiagnosticStage.Final,
             DiagnosticStage.FinishSend, DiagnosticStage.AuthoritativeCompletion, DiagnosticStage.Rewrite,
             DiagnosticStage.Delivery, DiagnosticStage.Target, DiagnosticStage.Clipboard, DiagnosticStage.Input,
             DiagnosticStage.Validation, DiagnosticStage.Barrier, DiagnosticStage.Cleanup, DiagnosticStage.Protocol,
             DiagnosticStage.Context],
            [DiagnosticStage.Capture, DiagnosticStage.Connection, DiagnosticStage.FirstPcm, DiagnosticStage.AudioQueued,
             DiagnosticStage.AudioSent, DiagnosticStage.CaptureStop, DiagnosticStage.FinishSend,
             DiagnosticStage.AuthoritativeCompletion, DiagnosticStage.Rewrite, DiagnosticStage.Delivery,
             DiagnosticStage.Barrier, DiagnosticStage.Cleanup],
            [
                new(DiagnosticStage.AudioQueued, DiagnosticStage.AudioSent, DiagnosticCausalBoundary.Completion, ExemptFromCloseAttempt: true),
                new(DiagnosticStage.FirstPcm, DiagnosticStage.AudioQueued, DiagnosticCausalBoundary.Completion),
                new(DiagnosticStage.CaptureStop, DiagnosticStage.FinishSend, DiagnosticCausalBoundary.EntryOrSuccess),
                new(DiagnosticStage.FinishSend, DiagnosticStage.AuthoritativeCompletion, DiagnosticCausalBoundary.Completion),
                new(DiagnosticStage.AuthoritativeCompletion, DiagnosticStage.Rewrite, DiagnosticCausalBoundary.EntryOrSuccess),
                new(DiagnosticStage.FinishSend, DiagnosticStage.Rewrite, DiagnosticCausalBoundary.EntryOrSuccess),
                new(DiagnosticStage.Rewrite, DiagnosticStage.Delivery, DiagnosticCausalBoundary.EntryOrSuccess),
                new(DiagnosticStage.Rewrite, DiagnosticStage.Barrier, DiagnosticCausalBoundary.EntryOrSuccess)
            ]);
        // No static required stages for Authentication. What each action must reach comes only
        // from RequiredForSuccess.
        Add(DiagnosticFeature.Authentication,
            [DiagnosticStage.Browser, DiagnosticStage.Callback, DiagnosticStage.Session, DiagnosticStage.Refresh,
             DiagnosticStage.Persistence, DiagnosticStage.Read, DiagnosticStage.Apply]);
        // Onboarding passes no required list and has no arm in RequiredForSuccess or PathEdges, so
        // neither source names a stage an Onboarding run must reach. The entry stages IsKnownPath
        // accepts for it (Command, Persistence, Step and Read) all appear in this list.
        Add(DiagnosticFeature.Onboarding,
            [DiagnosticStage.Step, DiagnosticStage.Readiness, DiagnosticStage.Persistence, DiagnosticStage.Command, DiagnosticStage.Read]);
        // History stages become required only through RequiredForSuccess, for AutoCapture and
        // Retry. CanSkip lets Capture, Persistence and Admission be skipped with Disabled,
        // Undeclared or NotApplicable. That makes most of what AutoCapture requires skippable for
        // those reasons, and Admission and Persistence for Retry.
        Add(DiagnosticFeature.History,
            [DiagnosticStage.Read, DiagnosticStage.Write, DiagnosticStage.Persistence, DiagnosticStage.Capture, DiagnosticStage.Retry,
             DiagnosticStage.Export, DiagnosticStage.Delete, DiagnosticStage.Retention, DiagnosticStage.Delivery,
             DiagnosticStage.Cleanup, DiagnosticStage.Admission, DiagnosticStage.Connection, DiagnosticStage.Command,
             DiagnosticStage.Rewrite, DiagnosticStage.Context]);
        // Every stage that Dictionary Import or a Learning-entry AutoCapture requires in
        // RequiredForSuccess appears in this list. Validation, Learning and Admission are the
        // Dictionary stages CanSkip accepts, and only with Disabled, Undeclared or NotApplicable.
        Add(DiagnosticFeature.Dictionary,
            [DiagnosticStage.Read, DiagnosticStage.Write, DiagnosticStage.Import, DiagnosticStage.Delete, DiagnosticStage.Learning,
             DiagnosticStage.Persistence, DiagnosticStage.Validation, DiagnosticStage.Admission, DiagnosticStage.Cleanup]);
        // Quota is the only entry that IsKnownPath accepts for an Unspecified Membership action.
        // Whether Refresh must reach Persistence depends on an observed MembershipRemote code.
        // Apply may be skipped only with NotApplicable.
        Add(DiagnosticFeature.Membership,
            [DiagnosticStage.Refresh, DiagnosticStage.Cache, DiagnosticStage.Quota, DiagnosticStage.Apply, DiagnosticStage.Browser,
             DiagnosticStage.Read, DiagnosticStage.Write, DiagnosticStage.Persistence, DiagnosticStage.Retry]);
        // Settings has no static requirements. An Update run gets Persistence and Apply from
        // RequiredForSuccess, and PathEdges adds a Completion link that orders Persistence before
        // Apply.
        Add(DiagnosticFeature.Settings,
            [DiagnosticStage.Read, DiagnosticStage.Persistence, DiagnosticStage.Apply, DiagnosticStage.Capture,
             DiagnosticStage.Readiness, DiagnosticStage.Validation]);
        // The Update Check branches draw on Check, Download, Verify and Persistence from this
        // list. A no-update run requires Check and Download, and CanSkip lets Download be skipped
        // with Empty, so that run can succeed without an actual download. Apply requires Handoff
        // and Apply, and IsKnownPath maps Restore to the Confirmation entry.
        Add(DiagnosticFeature.Update,
            [DiagnosticStage.Check, DiagnosticStage.Download, DiagnosticStage.Verify, DiagnosticStage.Handoff,
             DiagnosticStage.Confirmation, DiagnosticStage.Apply, DiagnosticStage.Cache, DiagnosticStage.Read,
             DiagnosticStage.Persistence]);
        // Diagnostics has no required stages or links here, and RequiredForSuccess and PathEdges
        // have no arm for it. Its runs therefore carry no success requirements from this catalog.
        Add(DiagnosticFeature.Diagnostics,
            [DiagnosticStage.Read, DiagnosticStage.Export, DiagnosticStage.Persistence]);

        // Returned through the read-only interface, and nothing calls Add after this point.
        // Contracts therefore holds exactly the eleven features added above, and looking up any
        // other feature finds no entry.
        return result;
    }
}
