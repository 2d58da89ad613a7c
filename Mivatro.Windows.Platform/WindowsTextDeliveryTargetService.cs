/*
 * Captures the focused text field of the foreground window through UI Automation, then rechecks
 * that same target before and after text is pasted into it. Capture first asks the native methods
 * for the foreground process, then inspects the focused UIA element. When UIA data is missing or
 * doubtful it falls back to a weak native candidate with no element, and disabled or non-input
 * controls give CopyOnly. Each capture stores a TargetState under a fresh Guid handle, which
 * Revalidate, ValidateEvidence and Release look up together with the operation identity. After
 * MarkWriteStarted, ValidateEvidence polls the field until the pasted text is seen and, where the
 * before and after reads prove it, stores dictionary learning evidence for TakeLearningEvidence.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Mivatro.Application;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Windows.Platform;

/// <summary>
/// Initialize must run before Capture for any UIA inspection to happen; until then _automation is
/// null and every capture that reaches UIA becomes a weak native candidate. Cleanup releases
/// everything and returns the service to that state.
/// </summary>
internal sealed class WindowsTextDeliveryTargetService : IWindowsTextDeliveryTargetService
{
    /// <summary>
    /// Target states keyed by the Guid handle handed out in each TargetSnapshot; each state owns
    /// its Element and PreRange COM references until Release, Cleanup or the next Capture removes
    /// it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TargetState> _states = new();
    /// <summary>
    /// Optional reader of keyboard input fences; when null, no write fence is ever stored, so the
    /// post-insertion fence proof in ValidateOnce is never attempted.
    /// </summary>
    private readonly Func<KeyboardInputFenceSnapshot?>? _readInputFence;
    private readonly IWindowsTextDeliveryTargetNativeMethods _nativeMethods;
    private readonly WindowsTextDeliveryPolicy _policy;
    private readonly TimeProvider _timeProvider;
    private readonly ITextDeliveryDiagnostics _diagnostics;
    /// <summary>
    /// Native window target of the latest capture per identity, exposed through TryGetNativeTarget.
    /// </summary>
    private readonly ConcurrentDictionary<TextDeliveryIdentity, WindowsTextDeliveryNativeTarget> _nativeTargets = new();
    /// <summary>
    /// Write-start time per identity, taken from WindowsDictionaryTextReader.Now by
    /// MarkWriteStarted; the first mark wins because TryAdd never overwrites.
    /// </summary>
    private readonly ConcurrentDictionary<TextDeliveryIdentity, TimeSpan> _writeStarted = new();
    /// <summary>
    /// Learning evidence waiting to be taken, once, by TakeLearningEvidence.
    /// </summary>
    private readonly ConcurrentDictionary<TextDeliveryIdentity, DictionaryLearningDeliveryEvidence> _learningEvidence = new();
    /// <summary>
    /// Input fence read at write start, later compared with a fresh fence to tell whether other
    /// input fell between the write and the post-insertion read.
    /// </summary>
    private readonly ConcurrentDictionary<TextDeliveryIdentity, KeyboardInputFenceSnapshot> _writeFences = new();
    /// <summary>
    /// Null until Initialize and after Cleanup; each method that needs UIA checks it first.
    /// </summary>
    private Interop.UIAutomationClient.IUIAutomation6? _automation;

    internal WindowsTextDeliveryTargetService(
        IWindowsTextDeliveryTargetNativeMethods nativeMethods,
        WindowsTextDeliveryPolicy policy,
        TimeProvider timeProvider,
        ITextDeliveryDiagnostics? diagnostics = null,
        Func<KeyboardInputFenceSnapshot?>? readInputFence = null)
    {
        _nativeMethods = nativeMethods;
        _policy = policy;
        _timeProvider = timeProvider;
        // Diagnostics default to a null recorder so RecordLearningBaseline can call it without a
        // null check.
        _diagnostics = diagnostics ?? new NullTextDeliveryDiagnostics();
        _readInputFence = readInputFence;
    }

    /// <summary>
    /// Creates the UIA client through the CUIAutomation8 class; the cast throws
    /// InvalidCastException if IUIAutomation6 is not available.
    /// </summary>
    public void Initialize()
        => _automation = (Interop.UIAutomationClient.IUIAutomation6)new Interop.UIAutomationClient.CUIAutomation8Class();

    /// <summary>
    /// Releases the COM references owned by every stored state before clearing all per-identity
    /// maps, then releases the UIA client itself, so a new Initialize is needed before UIA checks
    /// run again.
    /// </summary>
    public void Cleanup()
    {
        foreach (var state in _states.Values)
        {
            ReleaseComObject(state.PreRange);
            ReleaseComObject(state.Element);
        }
        _states.Clear();
        _nativeTargets.Clear();
        _writeStarted.Clear();
        _writeFences.Clear();
        _learningEvidence.Clear();
        ReleaseComObject(_automation);
        _automation = null;
    }

    /// <summary>
    /// Decides how text can be delivered to the current focus, checking in order the deadline, the
    /// native foreground probe, UIA focus, enablement, control type, window ownership and
    /// editability. Only a fully confirmed UIA element gives an Available result with a stored
    /// element; doubtful cases go to CaptureNativeCandidate, which also returns Available but Weak
    /// and without an element.
    /// </summary>
    public TextDeliveryTargetCaptureResult Capture(TextDeliveryOperationContext context, CancellationToken cancellationToken)
    {
        // Checked before any native call so an expired or cancelled operation does no foreground
        // probing.
        if (!CanRead(context, cancellationToken))
            return new TextDeliveryTargetCaptureResult(
                TextDeliveryTargetCaptureKind.Unavailable,
                null,
                "deadline-or-cancelled");
        // Every earlier state and native target is dropped for all identities, not only this
        // context's, and their COM references are released.
        RemoveExistingStates();
        var nativeProbe = _nativeMethods.CaptureForegroundTarget();
        if (nativeProbe.Kind == WindowsTextDeliveryTargetProbeKind.Unavailable)
            return new TextDeliveryTargetCaptureResult(
                TextDeliveryTargetCaptureKind.Unavailable,
                null,
                "native-target-unavailable");
        // A CopyOnly probe ends the capture before any element of that window is read through UIA.
        if (nativeProbe.Kind == WindowsTextDeliveryTargetProbeKind.CopyOnly)
            return new TextDeliveryTargetCaptureResult(
                TextDeliveryTargetCaptureKind.CopyOnly,
                null,
                "native-copy-only");
        // Without a UIA client the native probe alone decides, giving a weak candidate if the
        // probe is a Candidate.
        if (_automation is null)
            return CaptureNativeCandidate(
                context,
                nativeProbe,
                cancellationToken,
                "uia-automation-unavailable");

        // Bounds the following UIA calls by the remaining target time, clamped to 1–3000 ms by
        // SetAutomationTimeout.
        SetAutomationTimeout(context);
        // Both locals are released in finally unless ownership moves into a stored TargetState,
        // which is marked by setting them to null.
        Interop.UIAutomationClient.IUIAutomationElement? element = null;
        Interop.UIAutomationClient.IUIAutomationTextRange? selection = null;
        try
        {
            element = _automation.GetFocusedElement();
            // Fetching the focused element can block up to the UIA timeout, so the deadline is
            // checked again.
            if (!CanRead(context, cancellationToken))
                return new TextDeliveryTargetCaptureResult(
                    TextDeliveryTargetCaptureKind.Unavailable,
                    null,
                    "deadline-or-cancelled");
            if (element is null)
                return CaptureNativeCandidate(
                    context,
                    nativeProbe,
                    cancellationToken,
                    "uia-focused-element-unavailable");
            // The UIA focus must belong to the process the native probe found and must report
            // keyboard focus; otherwise UIA and the foreground window may disagree, and only the
            // native candidate is used.
            if (element.CurrentProcessId != nativeProbe.Target.ProcessId ||
                element.CurrentHasKeyboardFocus == 0 ||
                element.CurrentIsKeyboardFocusable == 0)
                return CaptureNativeCandidate(
                    context,
                    nativeProbe,
                    cancellationToken,
                    "uia-focus-metadata-uncertain");
            // A disabled focused control cannot take pasted text, so copying is offered instead;
            // the reason string records the focus flags already proven above.
            if (element.CurrentIsEnabled == 0)
                return new TextDeliveryTargetCaptureResult(
                    TextDeliveryTargetCaptureKind.CopyOnly,
                    null,
                    $"uia-disabled|control-type={element.CurrentControlType}|enabled=false|keyboard-focus=true|keyboard-focusable=true");
            // Controls in the IsDefinitelyNonInputControl list are handled the same way as
            // disabled ones.
            if (IsDefinitelyNonInputControl(element.CurrentControlType))
                return new TextDeliveryTargetCaptureResult(
                    TextDeliveryTargetCaptureKind.CopyOnly,
                    null,
                    $"uia-non-input-control|control-type={element.CurrentControlType}|enabled=true|keyboard-focus=true|keyboard-focusable=true");

            // A zero handle means UIA reports no native window and the ownership check is skipped;
            // a nonzero handle owned by another process demotes the capture.
            var nativeWindow = element.CurrentNativeWindowHandle;
            if (nativeWindow != 0 &&
                !_nativeMethods.WindowBelongsToProcess(nativeWindow, nativeProbe.Target.ProcessId))
                return CaptureNativeCandidate(
                    context,
                    nativeProbe,
                    cancellationToken,
                    "uia-native-window-cross-process");

            // A null runtime id is treated as empty, and an empty id makes the target Weak,
            // because Revalidate compares runtime ids to recognise the same element.
            var runtimeId = element.GetRuntimeId() ?? [];
            var strength = runtimeId.Length == 0
                ? TextDeliveryTargetStrength.Weak
                : TextDeliveryTargetStrength.Strong;
            // A profile matching this process image, version and control type is preferred;
            // otherwise the generic profile sets the validation limits and the boundary
            // permission.
            var profile = _policy.TryMatch(nativeProbe.ProcessImagePath, nativeProbe.Version, element.CurrentControlType, out var matchedProfile)
                ? matchedProfile
                : _policy.GenericCapabilityProfile;
            // An editable ValuePattern alone is enough to accept the element; a read-only one
            // demotes the capture even if a text range exists.
            var valuePatternObject = element.GetCurrentPattern(Interop.UIAutomationClient.UIA_PatternIds.UIA_ValuePatternId);
            var hasEditableValuePattern = false;
            if (valuePatternObject is Interop.UIAutomationClient.IUIAutomationValuePattern valuePattern)
            {
                if (valuePattern.CurrentIsReadOnly != 0)
                {
                    // Released here because the early return skips the release below.
                    ReleaseComObject(valuePatternObject);
                    return CaptureNativeCandidate(
                        context,
                        nativeProbe,
                        cancellationToken,
                        $"uia-value-pattern-readonly|control-type={element.CurrentControlType}|enabled=true|keyboard-focus=true|keyboard-focusable=true");
                }
                hasEditableValuePattern = true;
            }
            ReleaseComObject(valuePatternObject);
            // The focused range becomes the state's PreRange, the pre-insertion anchor used by the
            // text-range delta check in ValidateOnce.
            selection = TryGetFocusedRange(element);
            if (!hasEditableValuePattern && selection is null)
                return CaptureNativeCandidate(
                    context,
                    nativeProbe,
                    cancellationToken,
                    $"uia-range-unavailable|control-type={element.CurrentControlType}|enabled=true|keyboard-focus=true|keyboard-focusable=true");
            // Without a ValuePattern, editability must come from the range's read-only attribute;
            // false and unknown both demote to a native candidate, with different reasons.
            if (!hasEditableValuePattern)
            {
                var rangeEditable = TryConfirmRangeEditable(selection);
                if (rangeEditable == false)
                    return CaptureNativeCandidate(
                        context,
                        nativeProbe,
                        cancellationToken,
                        $"uia-range-not-editable|control-type={element.CurrentControlType}|enabled=true|keyboard-focus=true|keyboard-focusable=true");
                if (!rangeEditable.HasValue)
                    return CaptureNativeCandidate(
                        context,
                        nativeProbe,
                        cancellationToken,
                        $"uia-range-editability-unknown|control-type={element.CurrentControlType}|enabled=true|keyboard-focus=true|keyboard-focusable=true");
            }

            var handle = Guid.NewGuid();
            // This pre-insertion snapshot is what ValidateOnce compares the post-paste text
            // against; it is null if the text could not be read.
            var validation = TryGetValidationSnapshot(
                element,
                selection,
                profile.MaximumValidationCharacters);
            // Boundary evidence is gathered only for Strong targets with a range and a profile
            // allowing boundary adaptation; Strict revalidation later requires the same evidence
            // to be observed again.
            var boundary = strength == TextDeliveryTargetStrength.Strong
                && selection is not null
                && profile.BoundaryAdaptationAllowed
                ? TryGetBoundaryEvidence(element, selection, profile, runtimeId)
                : null;
            var target = new TextDeliveryTargetSnapshot(
                handle,
                strength,
                true,
                boundary);
            var state = new TargetState(
                context.Identity,
                nativeProbe.Target,
                runtimeId,
                element,
                selection,
                _policy.Revision,
                profile.ProfileId,
                profile.ValidationEvidenceId,
                profile.SecurityReviewEvidenceId,
                element.CurrentControlType,
                strength,
                profile.MaximumValidationCharacters,
                validation);
            // Last deadline check before committing: if it fails nothing is stored and finally
            // still releases element and selection.
            if (!CanRead(context, cancellationToken))
                return new TextDeliveryTargetCaptureResult(
                    TextDeliveryTargetCaptureKind.Unavailable,
                    null,
                    "deadline-or-cancelled");
            // From here the stored state owns element and selection.
            _states[handle] = state;
            _nativeTargets[context.Identity] = nativeProbe.Target;
            var controlType = element.CurrentControlType;
            var hasRange = selection is not null;
            // Nulling the locals stops finally from releasing COM objects the stored state still
            // needs.
            element = null;
            selection = null;
            return new TextDeliveryTargetCaptureResult(
                TextDeliveryTargetCaptureKind.Available,
                target,
                $"uia-captured|{FormatProcessEvidence(nativeProbe)}|strength={strength}|control-type={controlType}|enabled=true|keyboard-focus=true|keyboard-focusable=true|value-pattern-editable={hasEditableValuePattern}|focused-range={hasRange}|validation={validation?.Method ?? "none"}|validation-complete={(validation?.IsComplete ?? false).ToString().ToLowerInvariant()}|profile={profile.ProfileId}");
        }
        catch (COMException)
        {
            // A COM failure anywhere in UIA inspection degrades to a native candidate instead of
            // failing the capture.
            return CaptureNativeCandidate(
                context,
                nativeProbe,
                cancellationToken,
                "uia-com-failure");
        }
        finally
        {
            // FinalReleaseComObject drops every wrapper reference, so anything still non-null here
            // must not be used afterwards.
            ReleaseComObject(selection);
            ReleaseComObject(element);
        }
    }

    /// <summary>
    /// The default mode is NativeContinuity, which tolerates UIA COM failures.
    /// </summary>
    public bool Revalidate(
        TextDeliveryOperationContext context,
        TextDeliveryTargetSnapshot target,
        CancellationToken cancellationToken)
        => Revalidate(context, target, cancellationToken, TextDeliveryRevalidationMode.NativeContinuity);

    /// <summary>
    /// Checks that the handle still maps to a state of the same identity and that the foreground
    /// native target still matches; for UIA-backed states it also checks that the focused element
    /// is the same, editable, and governed by the same policy profile.
    /// </summary>
    public bool Revalidate(
        TextDeliveryOperationContext context,
        TextDeliveryTargetSnapshot target,
        CancellationToken cancellationToken,
        TextDeliveryRevalidationMode mode)
    {
        // A state from another identity is rejected so a handle cannot be reused across
        // operations.
        if (!CanRead(context, cancellationToken)
            || !_states.TryGetValue(target.Handle, out var state)
            || state.Identity != context.Identity)
            return false;

        var nativeProbe = _nativeMethods.CaptureForegroundTarget();
        // The snapshot's PasteAllowed flag and strength must also agree with what was stored at
        // capture.
        if (nativeProbe.Kind != WindowsTextDeliveryTargetProbeKind.Candidate ||
            !state.NativeTarget.Matches(nativeProbe.Target) ||
            !target.PasteAllowed ||
            target.Strength != state.Strength)
            return false;
        // Weak native candidates have no element, so native continuity alone decides.
        if (state.Element is null)
            return true;
        if (_automation is null)
            return false;
        SetAutomationTimeout(context);
        Interop.UIAutomationClient.IUIAutomationElement? element = null;
        try
        {
            element = _automation.GetFocusedElement();
            if (!CanRead(context, cancellationToken))
                return false;
            if (element is null)
                return false;
            if (element.CurrentProcessId != state.NativeTarget.ProcessId ||
                element.CurrentHasKeyboardFocus == 0 ||
                element.CurrentIsKeyboardFocusable == 0 ||
                element.CurrentIsEnabled == 0)
                return false;
            // CompareElements returns zero when the two elements differ.
            if (_automation.CompareElements(state.Element, element) == 0)
                return false;
            // A policy revision change after capture invalidates the target even if the element is
            // unchanged.
            if (!string.Equals(_policy.Revision, state.PolicyRevision, StringComparison.Ordinal))
                return false;
            var controlType = element.CurrentControlType;
            // TryMatch must succeed now, and any difference in profile id, validation evidence id
            // or security review evidence id rejects the target.
            if (controlType != state.ControlType ||
                !_policy.TryMatch(
                    nativeProbe.ProcessImagePath,
                    nativeProbe.Version,
                    controlType,
                    out var profile) ||
                !string.Equals(profile.ProfileId, state.ProfileId, StringComparison.Ordinal) ||
                !string.Equals(profile.ValidationEvidenceId, state.ValidationEvidenceId, StringComparison.Ordinal) ||
                !string.Equals(profile.SecurityReviewEvidenceId, state.SecurityReviewEvidenceId, StringComparison.Ordinal))
                return false;
            var runtimeId = element.GetRuntimeId() ?? [];
            // Runtime ids are compared element by element, so an empty stored id matches only an
            // empty current id. Editability must be confirmed true; unknown counts as failure.
            if (!state.RuntimeId.AsSpan().SequenceEqual(runtimeId) ||
                ElementConfirmsEditable(element) != true)
                return false;
            // NativeContinuity mode, or a target without boundary evidence, stops here; only
            // Strict mode re-reads the text boundary.
            if (mode != TextDeliveryRevalidationMode.Strict || target.BoundaryEvidence is null)
                return true;
            if (!string.Equals(
                    target.BoundaryEvidence.PolicyRevision,
                    state.PolicyRevision,
                    StringComparison.Ordinal))
                return false;
            Interop.UIAutomationClient.IUIAutomationTextRange? selection = null;
            try
            {
                // A fresh focused range is read and boundary evidence recomputed with the current
                // profile, then compared whole with the stored evidence, so any text change before
                // or inside the selection fails Strict mode.
                selection = TryGetFocusedRange(element);
                return selection is not null &&
                    BoundaryEvidenceMatches(
                        element,
                        selection,
                        profile,
                        runtimeId,
                        target.BoundaryEvidence);
            }
            finally
            {
                ReleaseComObject(selection);
            }
        }
        catch (COMException)
        {
            // COM failures are tolerated in NativeContinuity mode, since the native checks above
            // already passed, but fail every other mode.
            return mode == TextDeliveryRevalidationMode.NativeContinuity;
        }
        finally
        {
            ReleaseComObject(element);
        }
    }

    /// <summary>
    /// Reduces the full evidence to its result.
    /// </summary>
    public TextDeliveryPostValidationResult Validate(
        TextDeliveryOperationContext context,
        TextDeliveryTargetSnapshot target,
        TextDeliveryClipboardLease clipboard,
        CancellationToken cancellationToken)
        => ValidateEvidence(context, target, clipboard, cancellationToken).Result;

    /// <summary>
    /// Confirms after sending that the pasted text landed in the captured field by polling
    /// ValidateOnce until it gives Verified, the deadline passes, the target is lost, or 64
    /// attempts are used.
    /// </summary>
    public TextDeliveryPostValidationEvidence ValidateEvidence(
        TextDeliveryOperationContext context,
        TextDeliveryTargetSnapshot target,
        TextDeliveryClipboardLease clipboard,
        CancellationToken cancellationToken)
    {
        // Weak element-less targets and empty payloads cannot be checked through UIA, so they are
        // reported NotVerifiable at once.
        if (!Revalidate(context, target, cancellationToken, TextDeliveryRevalidationMode.NativeContinuity)
            || !_states.TryGetValue(target.Handle, out var state)
            || state?.Element is null
            || clipboard.PasteText.Length == 0)
            return new TextDeliveryPostValidationEvidence(
                TextDeliveryPostValidationResult.NotVerifiable,
                "target-revalidate",
                "target-or-payload-not-verifiable");
        SetAutomationTimeout(context);
        // Example: at 10,000,000 ticks per second the window ends 4,000,000 ticks (0.4 s) from
        // now, or sooner if the target deadline comes first.
        var deadline = GetValidationDeadline(context);
        // UIA provides no readable insertion-complete signal, so poll under the
        // validation deadline. A timed-out result is reported as timed out.
        var latest = new TextDeliveryPostValidationEvidence(
            TextDeliveryPostValidationResult.NotVerifiable,
            "uia",
            "not-observed");
        // Bounded both by 64 attempts and by the deadline; each unsuccessful attempt sleeps 5 ms.
        for (var attempt = 0; attempt < 64; attempt++)
        {
            // A timeout keeps the last attempt's result and reason so the caller sees what was
            // last observed.
            if (!CanRead(context, cancellationToken) || _timeProvider.GetTimestamp() >= deadline)
                return latest with { Method = "uia-poll", Reason = $"timeout|last={latest.Reason}", TimedOut = true };
            // Attempt 0 starts as soon as sending returns. Later attempts
            // revalidate the target first.
            if (attempt > 0 && !Revalidate(context, target, cancellationToken, TextDeliveryRevalidationMode.NativeContinuity))
                return new TextDeliveryPostValidationEvidence(
                    TextDeliveryPostValidationResult.NotVerifiable,
                    "uia-poll",
                    "target-changed-or-focus-lost");
            // Each attempt reads the field afresh, and an attempt may also save learning evidence.
            latest = ValidateOnce(state, target, clipboard, context, cancellationToken);
            if (latest.Result == TextDeliveryPostValidationResult.Verified)
                return latest;
            // Checked again after the attempt so no sleep is spent past the deadline.
            if (_timeProvider.GetTimestamp() >= deadline)
                return latest with { Method = "uia-poll", Reason = $"timeout|last={latest.Reason}", TimedOut = true };
            Thread.Sleep(5);
        }
        return latest with { Method = "uia-poll", Reason = $"timeout|last={latest.Reason}", TimedOut = true };
    }

    /// <summary>
    /// Returns the native target stored by the latest capture for this identity, if it has not been
    /// released.
    /// </summary>
    public bool TryGetNativeTarget(TextDeliveryIdentity identity, out WindowsTextDeliveryNativeTarget target)
        => _nativeTargets.TryGetValue(identity, out target);

    /// <summary>
    /// Removes every per-identity record and releases the COM references of each state belonging to
    /// this identity; states of other identities are left in place.
    /// </summary>
    public void Release(TextDeliveryIdentity identity)
    {
        _nativeTargets.TryRemove(identity, out _);
        _writeStarted.TryRemove(identity, out _);
        _writeFences.TryRemove(identity, out _);
        _learningEvidence.TryRemove(identity, out _);
        foreach (var (handle, state) in _states)
        {
            // TryRemove makes sure a state removed by another thread is not released a second time
            // here.
            if (state.Identity != identity || !_states.TryRemove(handle, out var released))
                continue;
            ReleaseComObject(released.PreRange);
            ReleaseComObject(released.Element);
        }
    }

    /// <summary>
    /// Records the input fence and start time of the write; both use TryAdd, so a repeated call
    /// keeps the first values, and a null fence leaves only the start time.
    /// </summary>
    public void MarkWriteStarted(TextDeliveryIdentity identity)
    {
        var inputFence = _readInputFence?.Invoke();
        if (inputFence is not null)
            _writeFences.TryAdd(identity, inputFence);
        _writeStarted.TryAdd(identity, WindowsDictionaryTextReader.Now);
    }

    /// <summary>
    /// One-shot: the evidence is removed as it is returned.
    /// </summary>
    public DictionaryLearningDeliveryEvidence? TakeLearningEvidence(TextDeliveryIdentity identity)
        => _learningEvidence.TryRemove(identity, out var evidence) ? evidence : null;

    /// <summary>
    /// Makes one post-paste check with three ways to prove delivery, tried in order: an input-fence
    /// proof over a complete post-insertion read, an exact comparison of full before and after
    /// text, and a text-range delta from the pre-insertion range to the current range. Each path
    /// also records a learning-baseline diagnostic.
    /// </summary>
    private TextDeliveryPostValidationEvidence ValidateOnce(
        TargetState state,
        TextDeliveryTargetSnapshot target,
        TextDeliveryClipboardLease clipboard,
        TextDeliveryOperationContext context,
        CancellationToken cancellationToken)
    {
        if (state.Element is null || !CanRead(context, cancellationToken))
        {
            RecordLearningBaseline(context, DiagnosticDeliveryResult.LearningDictionaryUnavailable);
            return new TextDeliveryPostValidationEvidence(
                TextDeliveryPostValidationResult.NotVerifiable,
                "uia",
                "focused-element-unavailable");
        }
        Interop.UIAutomationClient.IUIAutomationTextRange? current = null;
        Interop.UIAutomationClient.IUIAutomationTextRange? delta = null;
        try
        {
            // The current focused range marks where the caret or selection now is; without it
            // nothing can be compared.
            current = TryGetFocusedRange(state.Element);
            if (current is null)
            {
                RecordLearningBaseline(context, DiagnosticDeliveryResult.LearningNoPreInsertionBaseline);
                return new TextDeliveryPostValidationEvidence(
                    TextDeliveryPostValidationResult.NotVerifiable,
                    "uia",
                    "focused-range-unavailable");
            }
            // Uses the same reader as at capture, so the before and after snapshots are
            // comparable.
            var after = TryGetValidationSnapshot(state.Element, current, state.MaximumValidationCharacters);
            DiagnosticDeliveryResult? baselineOutcome = null;
            // The fence path needs a write-start fence, a write-start time and a readable after
            // snapshot.
            if (_writeFences.TryGetValue(context.Identity, out var snapshot)
                && _writeStarted.TryGetValue(context.Identity, out var started)
                && after is not null)
            {
                var inputFence = _readInputFence?.Invoke();
                // Covers decides from the write-start fence, the current fence, the write start
                // time and the read start time whether any other keyboard input fell between
                // writing and reading.
                var fenceCovered = inputFence is not null
                    && KeyboardInputFenceSnapshot.Covers(
                        snapshot,
                        inputFence,
                        started,
                        after.FullRead.StartedAt);
                var proofOutcome = default(DiagnosticDeliveryResult);
                var baseline = DictionaryLearningBaselineProof.CapturePostInsertion(
                    state.ValidationSnapshot?.FullRead,
                    after.FullRead,
                    clipboard.PasteText,
                    started,
                    fenceCovered,
                    ref proofOutcome);
                // A changed external revision between the two fences marks a concurrent edit,
                // which overrides the proof outcome and later blocks saving evidence on the
                // content path.
                baselineOutcome = inputFence is not null
                    && snapshot.ExternalRevision != inputFence.ExternalRevision
                        ? DiagnosticDeliveryResult.LearningConcurrentEdit
                        : proofOutcome;
                // Verification through the fence proof also needs the target to revalidate and the
                // evidence to be saved; if any step fails, the content checks below still run.
                if (baseline is not null
                    && Revalidate(context, target, cancellationToken, TextDeliveryRevalidationMode.NativeContinuity)
                    && SaveLearningEvidence(context, state, after.Method, baseline))
                {
                    RecordLearningBaseline(context, DiagnosticDeliveryResult.LearningBaselineCaptured);
                    return new TextDeliveryPostValidationEvidence(
                        TextDeliveryPostValidationResult.Verified,
                        "uia-post-insertion-input-fence",
                        "same-field-complete-post-read-without-intervening-input",
                        after.ExistingText.Length,
                        clipboard.PasteText.Length,
                        after.SelectionLocation,
                        after.SelectionLength,
                        after.SelectionLength == 0 ? after.SelectionLocation : null);
                }
            }
            var before = state.ValidationSnapshot;
            // The content path needs both snapshots complete, which also guarantees a known
            // selection start.
            if (before is not null &&
                before.IsComplete &&
                after is not null &&
                after.IsComplete)
            {
                // Example: before text "hello world" with the selection at 6 and length 5, pasting
                // "there", gives expected text "hello there" and expected caret 11.
                var expected = BuildExpectedText(before, clipboard.PasteText);
                var expectedCaret = before.SelectionLocation + clipboard.PasteText.Length;
                if (string.Equals(after.ExistingText, expected, StringComparison.Ordinal))
                {
                    // Two after-states are accepted: a collapsed caret right after the pasted
                    // text, or the pasted text left selected from the old start.
                    var caretMatched = after.SelectionLocation == expectedCaret &&
                        after.SelectionLength == 0;
                    var inclusiveRangeMatched = after.SelectionLocation == before.SelectionLocation &&
                        after.SelectionLength == clipboard.PasteText.Length;
                    if (caretMatched || inclusiveRangeMatched)
                    {
                        // Starting value, kept if MarkWriteStarted was never called for this
                        // identity.
                        var outcome = DiagnosticDeliveryResult.LearningWriteStartUnavailable;
                        if (_writeStarted.TryGetValue(context.Identity, out var contentStarted))
                        {
                            // Capture may set outcome through ref to say why no baseline was
                            // produced.
                            var baseline = DictionaryLearningBaselineProof.Capture(
                                before.FullRead,
                                after.FullRead,
                                clipboard.PasteText,
                                contentStarted,
                                ref outcome);
                            if (baseline is not null)
                            {
                                try
                                {
                                    // A concurrent edit seen on the fence path prevents saving,
                                    // though the paste is still reported Verified.
                                    if (baselineOutcome == DiagnosticDeliveryResult.LearningConcurrentEdit)
                                        outcome = DiagnosticDeliveryResult.LearningConcurrentEdit;
                                    else if (!SaveLearningEvidence(context, state, after.Method, baseline))
                                        outcome = DiagnosticDeliveryResult.LearningDictionaryUnavailable;
                                }
                                catch (Exception ex) when (
                                    ex is COMException or ArgumentException
                                    or InvalidOperationException or System.ComponentModel.Win32Exception)
                                {
                                    outcome = DiagnosticDeliveryResult.LearningDictionaryUnavailable;
                                }
                            }
                        }
                        // Recorded once for the content path, whatever the learning outcome.
                        RecordLearningBaseline(context, outcome);
                        return new TextDeliveryPostValidationEvidence(
                            TextDeliveryPostValidationResult.Verified,
                            $"{after.Method}-content-selection",
                            caretMatched
                                ? "content-and-caret-match"
                                : "content-and-selection-match",
                            after.ExistingText.Length,
                            clipboard.PasteText.Length,
                            after.SelectionLocation,
                            after.SelectionLength,
                            caretMatched ? after.SelectionLocation : null);
                    }
                    // Text matched but caret or selection did not, so delivery cannot be confirmed
                    // from content alone.
                    RecordLearningBaseline(context, DiagnosticDeliveryResult.LearningSelectionMismatch);
                    return new TextDeliveryPostValidationEvidence(
                        TextDeliveryPostValidationResult.NotVerifiable,
                        $"{after.Method}-content",
                        "content-match-selection-mismatch",
                        after.ExistingText.Length,
                        clipboard.PasteText.Length,
                        after.SelectionLocation,
                        after.SelectionLength,
                        after.SelectionLength == 0 ? after.SelectionLocation : null);
                }
            }
            // Reports the first missing precondition in a fixed order: fence outcome, old text,
            // old completeness, old selection, new text, new completeness, new selection, and
            // otherwise an unsupported mutation.
            RecordLearningBaseline(
                context,
                baselineOutcome ?? (before is null
                    ? DiagnosticDeliveryResult.LearningOldTextUnavailable
                    : before.FullRead is not null
                        && before.FullRead.Completeness != DictionaryTextCompleteness.Complete
                        ? DiagnosticDeliveryResult.LearningOldTextIncomplete
                        : before.SelectionLocation < 0
                            ? DiagnosticDeliveryResult.LearningOldSelectionUnavailable
                            : after is null
                                ? DiagnosticDeliveryResult.LearningNewTextUnavailable
                                : after.FullRead is not null
                                    && after.FullRead.Completeness != DictionaryTextCompleteness.Complete
                                    ? DiagnosticDeliveryResult.LearningNewTextIncomplete
                                    : after.SelectionLocation < 0
                                        ? DiagnosticDeliveryResult.LearningNewSelectionUnavailable
                                        : DiagnosticDeliveryResult.LearningUnsupportedMutation));
            // Without a pre-insertion range there is no inserted span to compare.
            if (state.PreRange is null)
            {
                return new TextDeliveryPostValidationEvidence(
                    TextDeliveryPostValidationResult.NotVerifiable,
                    after?.Method ?? "uia",
                    after is null ? "content-unavailable" : "content-mismatch",
                    after?.ExistingText.Length,
                    null,
                    after is null || after.SelectionLocation < 0
                        ? null
                        : after.SelectionLocation,
                    after is null || after.SelectionLocation < 0
                        ? null
                        : after.SelectionLength,
                    after is null || after.SelectionLocation < 0 || after.SelectionLength != 0
                        ? null
                        : after.SelectionLocation);
            }
            // Reads one character beyond the payload so a longer inserted span yields a longer
            // string and fails the equality; checked turns an int overflow into an exception.
            var length = checked(clipboard.PasteText.Length + 1);
            // delta starts as the pre-insertion range and its end moves to the start of the
            // current range, so it spans from where insertion began to where the caret now is.
            delta = state.PreRange.Clone();
            delta.MoveEndpointByRange(
                Interop.UIAutomationClient.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End,
                current,
                Interop.UIAutomationClient.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
            // Example: pasting "abc" reads up to 4 characters; "abc" matches, while "abcd" shows
            // extra text and does not.
            var actual = delta.GetText(length);
            // These three values fill the evidence's last fields from the after snapshot and stay
            // null when no selection start is known.
            int? existingLength = after is null || after.SelectionLocation < 0
                ? null
                : after.SelectionLocation;
            int? selectionStart = after is null || after.SelectionLocation < 0
                ? null
                : after.SelectionLength;
            int? caretStart = after is null || after.SelectionLocation < 0 || after.SelectionLength != 0
                ? null
                : after.SelectionLocation;
            return string.Equals(actual, clipboard.PasteText, StringComparison.Ordinal)
                ? new TextDeliveryPostValidationEvidence(
                    TextDeliveryPostValidationResult.Verified,
                    "uia-text-range-delta",
                    "inserted-span-match",
                    after?.ExistingText.Length,
                    actual.Length,
                    existingLength,
                    selectionStart,
                    caretStart)
                : new TextDeliveryPostValidationEvidence(
                    TextDeliveryPostValidationResult.NotVerifiable,
                    after?.Method ?? "uia-text-range-delta",
                    after is null ? "content-unavailable" : "inserted-span-mismatch",
                    after?.ExistingText.Length,
                    actual.Length,
                    existingLength,
                    selectionStart,
                    caretStart);
        }
        catch (COMException)
        {
            // A COM failure at any step ends this attempt as NotVerifiable; ValidateEvidence may
            // still retry.
            RecordLearningBaseline(context, DiagnosticDeliveryResult.LearningReadFailed);
            return new TextDeliveryPostValidationEvidence(
                TextDeliveryPostValidationResult.NotVerifiable,
                "uia",
                "com-failure");
        }
        finally
        {
            ReleaseComObject(delta);
            ReleaseComObject(current);
        }
    }

    /// <summary>
    /// Records each learning outcome under the "learning-baseline" diagnostic name, with the enum
    /// name as its value.
    /// </summary>
    private void RecordLearningBaseline(
        TextDeliveryOperationContext context,
        DiagnosticDeliveryResult result)
        => WindowsTextDeliveryDiagnosticRecorder.Record(
            _diagnostics,
            _timeProvider,
            context,
            "learning-baseline",
            result.ToString());

    /// <summary>
    /// Builds a learning target from the stored element's process, process start, window handle and
    /// identity, and adds it once per identity; returns false if the element is gone, the control
    /// identity is empty, or one of the listed exceptions is thrown.
    /// </summary>
    private bool SaveLearningEvidence(
        TextDeliveryOperationContext context,
        TargetState state,
        string method,
        DictionaryLearningBaseline baseline)
    {
        try
        {
            if (state.Element is null)
                return false;
            // The process id is narrowed with a checked conversion and used both as the id and for
            // the start lookup.
            var target = new DictionaryLearningTarget(
                checked((int)state.NativeTarget.ProcessId),
                WindowsDictionaryTextReader.ProcessStart(checked((int)state.NativeTarget.ProcessId)),
                state.Element.CurrentNativeWindowHandle,
                WindowsDictionaryTextReader.Identity(state.Element),
                method,
                DictionaryKnownState.Yes,
                DictionaryKnownState.Yes);
            // An empty control identity leaves nothing to match later, so no evidence is stored.
            if (target.ControlIdentity.Length == 0)
                return false;
            // TryAdd keeps earlier evidence if one is already stored for this identity, yet the
            // method still reports success.
            _learningEvidence.TryAdd(
                context.Identity,
                new DictionaryLearningDeliveryEvidence(target, baseline));
            return true;
        }
        catch (Exception ex) when (ex is COMException or ArgumentException
            or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the whole field text and selection through WindowsDictionaryTextReader; a null text or
    /// a COM failure gives null. A missing selection start becomes -1 and a missing length 0, and
    /// IsComplete needs both a complete read and a known start.
    /// </summary>
    private TextDeliveryValidationSnapshot? TryGetValidationSnapshot(
        Interop.UIAutomationClient.IUIAutomationElement element,
        Interop.UIAutomationClient.IUIAutomationTextRange? fallbackSelection,
        int maximumCharacters)
    {
        try
        {
            var full = WindowsDictionaryTextReader.Read(
                element,
                true,
                false);
            if (full.Text is null)
                return null;
            return new TextDeliveryValidationSnapshot(
                full.Text,
                full.SelectionStart ?? -1,
                full.SelectionLength ?? 0,
                full.Method,
                full.Completeness == DictionaryTextCompleteness.Complete
                    && full.SelectionStart.HasValue,
                full);
        }
        catch (COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the first selected range, preferring TextPattern2 over TextPattern.
    /// </summary>
    private Interop.UIAutomationClient.IUIAutomationTextRange? TryGetSelectionRange(
        Interop.UIAutomationClient.IUIAutomationElement element)
    {
        object? patternObject = null;
        try
        {
            // The pattern object returned for this id is used only when it implements
            // IUIAutomationTextPattern2; a COM error falls through to the plain TextPattern.
            patternObject = element.GetCurrentPattern(10024);
            if (patternObject is Interop.UIAutomationClient.IUIAutomationTextPattern2 textPattern2)
                return FirstSelection(textPattern2.GetSelection());
        }
        catch (COMException) { }
        finally { ReleaseComObject(patternObject); }
        // Reset so the second finally does not release the first pattern object again.
        patternObject = null;
        try
        {
            patternObject = element.GetCurrentPattern(Interop.UIAutomationClient.UIA_PatternIds.UIA_TextPatternId);
            return patternObject is Interop.UIAutomationClient.IUIAutomationTextPattern textPattern
                ? FirstSelection(textPattern.GetSelection())
                : null;
        }
        catch (COMException) { return null; }
        finally { ReleaseComObject(patternObject); }
    }

    /// <summary>
    /// Bounds post-delivery validation to a short window inside the target deadline.
    /// </summary>
    private long GetValidationDeadline(TextDeliveryOperationContext context)
    {
        var now = _timeProvider.GetTimestamp();
        const double MaximumPostDeliverySeconds = 0.4;
        // Rounds up, so any positive frequency gives at least one tick.
        var maximumDelta = (long)Math.Ceiling(
            context.TimestampFrequency * MaximumPostDeliverySeconds);
        // A non-positive delta, from a zero or negative frequency, or a sum that would overflow
        // long, falls back to the target deadline alone.
        if (maximumDelta <= 0 || now > long.MaxValue - maximumDelta)
            return context.TargetDeadlineTimestamp;
        // Never later than the target deadline.
        return Math.Min(context.TargetDeadlineTimestamp, now + maximumDelta);
    }

    /// <summary>
    /// Replaces the old selection with the pasted text; it needs a non-negative selection inside
    /// ExistingText, and ValidateOnce calls it only for complete snapshots, whose selection start
    /// is known.
    /// </summary>
    private static string BuildExpectedText(
        TextDeliveryValidationSnapshot before,
        string pasteText)
    {
        var removedEnd = before.SelectionLocation + before.SelectionLength;
        return string.Concat(
            before.ExistingText.AsSpan(0, before.SelectionLocation),
            pasteText,
            before.ExistingText.AsSpan(removedEnd));
    }

    /// <summary>
    /// Prefers the TextPattern2 caret range when the caret is active, then the first TextPattern2
    /// selection, then the first TextPattern selection; COM errors propagate to the caller.
    /// </summary>
    private Interop.UIAutomationClient.IUIAutomationTextRange? TryGetFocusedRange(
        Interop.UIAutomationClient.IUIAutomationElement element)
    {
        var textPattern2Object = element.GetCurrentPattern(10024);
        try
        {
            if (textPattern2Object is Interop.UIAutomationClient.IUIAutomationTextPattern2 textPattern2)
            {
                var caret = textPattern2.GetCaretRange(out var active);
                if (active != 0 && caret is not null)
                    return caret;
                // An inactive caret range is released before falling back to the selection.
                ReleaseComObject(caret);
                return FirstSelection(textPattern2.GetSelection());
            }
        }
        finally
        {
            ReleaseComObject(textPattern2Object);
        }

        var textPatternObject = element.GetCurrentPattern(Interop.UIAutomationClient.UIA_PatternIds.UIA_TextPatternId);
        try
        {
            return textPatternObject is Interop.UIAutomationClient.IUIAutomationTextPattern textPattern
                ? FirstSelection(textPattern.GetSelection())
                : null;
        }
        finally
        {
            ReleaseComObject(textPatternObject);
        }
    }

    /// <summary>
    /// Takes the first range and releases the array in every case; a null or empty array gives
    /// null.
    /// </summary>
    private static Interop.UIAutomationClient.IUIAutomationTextRange? FirstSelection(
        Interop.UIAutomationClient.IUIAutomationTextRangeArray? ranges)
    {
        try { return ranges is { Length: > 0 } ? ranges.GetElement(0) : null; }
        finally { ReleaseComObject(ranges); }
    }

    /// <summary>
    /// Measures the selection against the whole document: the full text, the UTF-16 offset from
    /// document start to selection start, the selection length, the runtime id joined with commas,
    /// and the policy revision.
    /// </summary>
    private TextBoundaryEvidence? TryGetBoundaryEvidence(
        Interop.UIAutomationClient.IUIAutomationElement element,
        Interop.UIAutomationClient.IUIAutomationTextRange selection,
        WindowsTextDeliveryPolicyProfile profile,
        int[] runtimeId)
    {
        object? patternObject = null;
        Interop.UIAutomationClient.IUIAutomationTextRange? before = null;
        Interop.UIAutomationClient.IUIAutomationTextRange? end = null;
        try
        {
            patternObject = element.GetCurrentPattern(Interop.UIAutomationClient.UIA_PatternIds.UIA_TextPatternId);
            if (patternObject is not Interop.UIAutomationClient.IUIAutomationTextPattern textPattern ||
                (before = textPattern.DocumentRange) is null)
                return null;
            // GetText(-1) reads without a length limit, so the whole document text is read.
            var text = before.GetText(-1);
            // end covers document start up to the selection start, so its text length is the
            // offset before the selection. Example: document "abcdef" with "cd" selected gives
            // offset 2 and selection length 2.
            end = before.Clone();
            end.MoveEndpointByRange(
                Interop.UIAutomationClient.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End,
                selection,
                Interop.UIAutomationClient.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
            var before16 = end.GetText(-1).Length;
            var selectionLength = selection.GetText(-1).Length;
            return new TextBoundaryEvidence(
                profile.FieldKind,
                text,
                before16,
                selectionLength,
                string.Join(",", runtimeId),
                _policy.Revision,
                true,
                profile.BoundaryAdaptationAllowed,
                true);
        }
        catch (COMException)
        {
            // Any COM failure gives no evidence, so Capture stores none and Strict revalidation
            // fails.
            return null;
        }
        finally
        {
            ReleaseComObject(end);
            ReleaseComObject(before);
            ReleaseComObject(patternObject);
        }
    }

    /// <summary>
    /// Recomputes the evidence now and compares it with the stored one using the type's equality,
    /// so every field, including the document text, must be unchanged.
    /// </summary>
    private bool BoundaryEvidenceMatches(
        Interop.UIAutomationClient.IUIAutomationElement element,
        Interop.UIAutomationClient.IUIAutomationTextRange selection,
        WindowsTextDeliveryPolicyProfile profile,
        int[] runtimeId,
        TextBoundaryEvidence expected)
    {
        var observed = TryGetBoundaryEvidence(element, selection, profile, runtimeId);
        return observed is not null && observed == expected;
    }

    /// <summary>
    /// A null range means unknown; an int 0 or bool false read-only value means editable, and any
    /// other value type means unknown.
    /// </summary>
    private static bool? TryConfirmRangeEditable(
        Interop.UIAutomationClient.IUIAutomationTextRange? range)
    {
        if (range is null)
            return null;
        var value = range.GetAttributeValue(40015); // IsReadOnly attribute
        return value switch
        {
            int numeric => numeric == 0,
            bool flag => !flag,
            _ => null,
        };
    }

    /// <summary>
    /// A ValuePattern decides on its own; only without one is the focused range's read-only
    /// attribute used, which can give null for unknown.
    /// </summary>
    private bool? ElementConfirmsEditable(Interop.UIAutomationClient.IUIAutomationElement element)
    {
        var valuePatternObject = element.GetCurrentPattern(Interop.UIAutomationClient.UIA_PatternIds.UIA_ValuePatternId);
        try
        {
            if (valuePatternObject is
                    Interop.UIAutomationClient.IUIAutomationValuePattern valuePattern)
                return valuePattern.CurrentIsReadOnly == 0;
        }
        finally
        {
            ReleaseComObject(valuePatternObject);
        }

        Interop.UIAutomationClient.IUIAutomationTextRange? selection = null;
        try
        {
            selection = TryGetFocusedRange(element);
            return TryConfirmRangeEditable(selection);
        }
        finally
        {
            ReleaseComObject(selection);
        }
    }

    /// <summary>
    /// Registers an element-less Weak state with the generic profile, an empty runtime id, control
    /// type 0 and no validation snapshot, so Revalidate checks only native continuity and
    /// ValidateEvidence reports NotVerifiable. An expired deadline or a probe that is not a
    /// Candidate gives Unavailable with the reason suffixed.
    /// </summary>
    private TextDeliveryTargetCaptureResult CaptureNativeCandidate(
        TextDeliveryOperationContext context,
        WindowsTextDeliveryTargetProbeResult nativeProbe,
        CancellationToken cancellationToken,
        string reason = "native-candidate")
    {
        if (!CanRead(context, cancellationToken) ||
            nativeProbe.Kind != WindowsTextDeliveryTargetProbeKind.Candidate)
            return new TextDeliveryTargetCaptureResult(
                TextDeliveryTargetCaptureKind.Unavailable,
                null,
                $"{reason}|native-candidate-unavailable");
        var profile = _policy.GenericCapabilityProfile;
        var handle = Guid.NewGuid();
        _states[handle] = new TargetState(
            context.Identity,
            nativeProbe.Target,
            [],
            null,
            null,
            _policy.Revision,
            profile.ProfileId,
            profile.ValidationEvidenceId,
            profile.SecurityReviewEvidenceId,
            0,
            TextDeliveryTargetStrength.Weak,
            profile.MaximumValidationCharacters,
            null);
        _nativeTargets[context.Identity] = nativeProbe.Target;
        // The reason keeps the cause of the fallback at its front.
        return new TextDeliveryTargetCaptureResult(
            TextDeliveryTargetCaptureKind.Available,
            new TextDeliveryTargetSnapshot(
                handle,
                TextDeliveryTargetStrength.Weak,
                true),
            $"{reason}|{FormatProcessEvidence(nativeProbe)}|strength=weak|uia=uncertain|native-candidate=true");
    }

    /// <summary>
    /// Per-capture record; Element and PreRange are owned COM references released when the state is
    /// removed.
    /// </summary>
    private sealed record TargetState(
        TextDeliveryIdentity Identity,
        WindowsTextDeliveryNativeTarget NativeTarget,
        int[] RuntimeId,
        Interop.UIAutomationClient.IUIAutomationElement? Element,
        Interop.UIAutomationClient.IUIAutomationTextRange? PreRange,
        string PolicyRevision,
        string ProfileId,
        string ValidationEvidenceId,
        string SecurityReviewEvidenceId,
        int ControlType,
        TextDeliveryTargetStrength Strength,
        int MaximumValidationCharacters,
        TextDeliveryValidationSnapshot? ValidationSnapshot);

    /// <summary>
    /// Field text and selection from one read; SelectionLocation is -1 when unknown, and FullRead
    /// keeps the raw read for the learning proofs.
    /// </summary>
    private sealed record TextDeliveryValidationSnapshot(
        string ExistingText,
        int SelectionLocation,
        int SelectionLength,
        string Method,
        bool IsComplete,
        DictionaryFieldRead FullRead);

    internal static string FormatProcessEvidence(WindowsTextDeliveryTargetProbeResult probe)
    {
        string imageBase;
        try { imageBase = Path.GetFileNameWithoutExtension(probe.ProcessImagePath); }
        catch (ArgumentException) { imageBase = string.Empty; }
        var image = SanitizeDiagnosticToken(
            string.IsNullOrWhiteSpace(imageBase)
                ? "unknown"
                : imageBase);
        var version = SanitizeDiagnosticToken(
            probe.Version?.ToString() ?? "unknown");
        return $"process={image}|version={version}";
    }

    /// <summary>
    /// Keeps letters, digits, '-', '.' and '_', replaces every other character with '-', and maps
    /// an empty input to "unknown", so a token cannot contain the '|' separator.
    /// </summary>
    private static string SanitizeDiagnosticToken(string value)
    {
        var builder = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
        {
            builder.Append(char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_' ? ch : '-');
        }
        return builder.Length == 0 ? "unknown" : builder.ToString();
    }

    /// <summary>
    /// Used by Capture to mark focused controls of these types as copy-only.
    /// </summary>
    internal static bool IsDefinitelyNonInputControl(int controlType)
        => controlType is Interop.UIAutomationClient.UIA_ControlTypeIds.UIA_ButtonControlTypeId or // Button
            50002 or // CheckBox
            50005 or // Hyperlink
            50006 or // Image
            50009 or // Menu
            50010 or // MenuBar
            Interop.UIAutomationClient.UIA_ControlTypeIds.UIA_MenuItemControlTypeId or // MenuItem
            50012 or // ProgressBar
            50013 or // RadioButton
            Interop.UIAutomationClient.UIA_ControlTypeIds.UIA_ScrollBarControlTypeId or // ScrollBar
            50015 or // Slider
            50016 or // Spinner
            50017 or // StatusBar
            50018 or // Tab
            50019 or // TabItem
            Interop.UIAutomationClient.UIA_ControlTypeIds.UIA_ToolBarControlTypeId or // ToolBar
            50022 or // ToolTip
            50023 or // Tree
            50024 or // TreeItem
            50038; // Separator

    /// <summary>
    /// Applies the same remaining time to both UIA connection and transaction timeouts. Example:
    /// 250.2 ms left becomes 251 ms, 10 s left is capped at 3000 ms, and no time left still gives 1
    /// ms.
    /// </summary>
    private void SetAutomationTimeout(TextDeliveryOperationContext context)
    {
        if (_automation is null)
            return;
        var milliseconds = Math.Clamp(
            (int)Math.Ceiling(RemainingTarget(context).TotalMilliseconds),
            1,
            3000);
        _automation.ConnectionTimeout = (uint)milliseconds;
        _automation.TransactionTimeout = (uint)milliseconds;
    }

    /// <summary>
    /// True only while not cancelled and before the target deadline.
    /// </summary>
    private bool CanRead(
        TextDeliveryOperationContext context,
        CancellationToken cancellationToken)
        => !cancellationToken.IsCancellationRequested && RemainingTarget(context) > TimeSpan.Zero;

    /// <summary>
    /// Converts timestamp ticks left before the target deadline into time. Example: 2,000,000 ticks
    /// left at 10,000,000 per second is 0.2 s; a passed deadline gives zero.
    /// </summary>
    private TimeSpan RemainingTarget(TextDeliveryOperationContext context)
    {
        var remaining = context.TargetDeadlineTimestamp - _timeProvider.GetTimestamp();
        return remaining <= 0
            ? TimeSpan.Zero
            : TimeSpan.FromSeconds((double)remaining / context.TimestampFrequency);
    }

    /// <summary>
    /// Unlike Release, clears every identity's states and native targets but keeps write marks,
    /// fences and learning evidence.
    /// </summary>
    private void RemoveExistingStates()
    {
        foreach (var state in _states.Values)
        {
            ReleaseComObject(state.PreRange);
            ReleaseComObject(state.Element);
        }
        _states.Clear();
        _nativeTargets.Clear();
    }

    /// <summary>
    /// Values that are not COM wrappers are ignored; for a COM wrapper every reference is dropped
    /// at once.
    /// </summary>
    private static void ReleaseComObject(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
            Marshal.FinalReleaseComObject(value);
    }
}
