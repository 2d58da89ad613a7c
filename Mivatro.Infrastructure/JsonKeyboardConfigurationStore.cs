/*
 * Persists voice-shortcut keyboard settings as the "keyboard" section of a JSON settings document
 * kept by an ISettingsStore. Each public operation makes one UpdateAsync call. Its callback parses
 * the section through ParseKeyboard into a KeyboardProjection, may rewrite the section, and saves
 * the projection and any produced binding set in captured locals. After the await, the store's
 * result kind is turned into a KeyboardConfigurationState or a commit result. Loading repairs
 * malformed or older sections in place, commits require the keyboard revision to rise by exactly
 * one per change, and reset writes the default binding. Sections from a newer schema are left
 * untouched by load and commit and are reported as needing a reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Mivatro.Application;
using Mivatro.Domain.Keyboard;

namespace Mivatro.Infrastructure;

public sealed class JsonKeyboardConfigurationStore : IKeyboardConfigurationStore
{
    /// <summary>
    /// Sections whose schema_version is above this are treated as a future schema and are not
    /// edited by load or commit. A missing, invalid or lower version is rebuilt from defaults.
    /// </summary>
    private const int CurrentKeyboardSchemaVersion = 2;
    private const string KeyboardPropertyName = "keyboard";
    private const string SchemaVersionPropertyName = "schema_version";
    private const string RevisionPropertyName = "revision";
    private const string TriggerModePropertyName = "trigger_mode";
    private const string BindingPropertyName = "binding";
    private const string PhysicalModifiersPropertyName = "physical_modifiers";
    private const string PrimaryVirtualKeyPropertyName = "primary_virtual_key";
    private readonly ISettingsStore _settingsStore;

    /// <summary>
    /// Uses a JsonSettingsStore built with its own parameterless constructor.
    /// </summary>
    public JsonKeyboardConfigurationStore()
        : this(new JsonSettingsStore())
    {
    }

    public JsonKeyboardConfigurationStore(string settingsFilePath)
        : this(new JsonSettingsStore(settingsFilePath))
    {
    }

    /// <summary>
    /// Every operation goes through this store, so it must not be null.
    /// </summary>
    public JsonKeyboardConfigurationStore(ISettingsStore settingsStore)
    {
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
    }

    /// <summary>
    /// Reads the keyboard section and repairs it during the same store update when needed. If the
    /// store never ran the callback, the projection is rebuilt from the returned snapshot. Results:
    /// a rejected document schema gives UnsupportedDocumentSchema, a future section gives
    /// ResetRequired, and a committed update gives Ready. Any other outcome gives RepairPending,
    /// carrying the safe, unrepaired bindings.
    /// </summary>
    public async Task<KeyboardConfigurationState> LoadAsync(CancellationToken cancellationToken)
    {
        KeyboardProjection? projection = null;
        // Passes null as the expected revision, unlike the commit and reset paths, which pass the
        // caller's document revision.
        SettingsWriteResult storeResult = await _settingsStore.UpdateAsync(
            null,
            SettingsSection.Keyboard,
            document =>
            {
                // Captured for use after the await. When the callback never runs, it stays null
                // and is filled in at the ?? below.
                projection = ParseKeyboard(document);
                if (!projection.RequiresRepair)
                {
                    // Valid and future-schema sections leave the document as it is.
                    return false;
                }

                WriteRepair(document, projection);
                return true;
            },
            cancellationToken)
            .ConfigureAwait(false);

        if (storeResult.Kind == SettingsWriteResultKind.UnsupportedDocumentSchema)
        {
            return new KeyboardConfigurationUnsupportedDocumentSchema();
        }

        SettingsDocumentSnapshot snapshot = storeResult.Snapshot
            ?? throw new InvalidOperationException("The settings store did not return a snapshot.");
        projection ??= ParseKeyboard(snapshot.CreateDocumentCopy());
        if (projection.Kind == KeyboardProjectionKind.FutureSchema)
        {
            return new KeyboardConfigurationResetRequired(snapshot.DocumentRevision);
        }

        // The repaired set is reported only when the store says the document actually changed.
        // Otherwise the snapshot is projected with the already-known safe set, which skips a
        // second parse.
        if (storeResult.Kind == SettingsWriteResultKind.Committed)
        {
            return projection.RequiresRepair && storeResult.Changed
                ? new KeyboardConfigurationReady(
                    projection.RepairedBindingSet!,
                    snapshot.DocumentRevision)
                : ProjectSnapshot(snapshot, projection.SafeBindingSet);
        }

        // Kinds other than Committed and Failed reach this point, for example StaleRevision or
        // ValidationFailed. They carry no store failure code, so Unknown is reported.
        SettingsWriteFailureCode failureCode = storeResult.Kind == SettingsWriteResultKind.Failed
            ? MapFailure(storeResult.FailureCode)
            : SettingsWriteFailureCode.Unknown;
        return new KeyboardConfigurationRepairPending(
            projection.SafeBindingSet,
            snapshot.DocumentRevision,
            failureCode);
    }

    /// <summary>
    /// Saves a caller's binding set. The set must carry the stored keyboard revision plus one, or
    /// the stored revision itself while the stored section still needs repair. The value written is
    /// always stored revision + 1. Example: stored revision 5 with a valid section means the caller
    /// must send 6, and 6 is written. With a section needing repair at revision 5, sending 5 or 6
    /// is accepted and 6 is written.
    /// </summary>
    public async Task<KeyboardConfigurationCommitResult> CommitAsync(
        ShortcutBindingSet bindingSet,
        long expectedDocumentRevision,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(bindingSet);
        ArgumentOutOfRangeException.ThrowIfNegative(expectedDocumentRevision);

        KeyboardProjection? projection = null;
        ShortcutBindingSet? committedBindingSet = null;
        bool invalidRevision = false;
        SettingsWriteResult storeResult = await _settingsStore.UpdateAsync(
            expectedDocumentRevision,
            SettingsSection.Keyboard,
            document =>
            {
                projection = ParseKeyboard(document);
                if (projection.Kind == KeyboardProjectionKind.FutureSchema)
                {
                    return false;
                }

                // Re-saving identical bindings is a no-op that reports the stored set. Revision
                // and warnings are ignored in this comparison.
                if (!projection.RequiresRepair && BindingsEqual(projection.SafeBindingSet,bindingSet))
                {
                    committedBindingSet = projection.SafeBindingSet;
                    return false;
                }

                // Cannot overflow, because parsed revisions are always below long.MaxValue.
                long expectedRevision =checked(projection.SafeBindingSet.KeyboardRevision+1);
                bool startupRepairAlreadyAccepted = projection.RequiresRepair
                    && bindingSet.KeyboardRevision==projection.SafeBindingSet.KeyboardRevision;
                if (bindingSet.KeyboardRevision!=expectedRevision && !startupRepairAlreadyAccepted)
                {
                    invalidRevision=true;
                    return false;
                }

                committedBindingSet=new ShortcutBindingSet(
                    bindingSet.Binding,
                    expectedRevision,
                    bindingSet.Warnings,
                    bindingSet.TriggerMode);
                WriteKeyboardSection(document, committedBindingSet);
                // The return value is projection.RequiresRepair, not true, even though the section
                // was rewritten. Whether anything was written is judged afterwards from
                // storeResult.Changed.
                return projection.RequiresRepair;
            },
            cancellationToken).ConfigureAwait(false);

        // Result checks run in a fixed order. Document-schema rejection comes first because it
        // needs no snapshot, then stale revision, future schema, revision mismatch or validation
        // failure, and store failure. Changed is checked last.
        if (storeResult.Kind == SettingsWriteResultKind.UnsupportedDocumentSchema)
        {
            return CommitResult(
                KeyboardConfigurationCommitKind.SaveFailed,
                new KeyboardConfigurationUnsupportedDocumentSchema(),
                SettingsWriteFailureCode.UnsupportedDocumentSchema);
        }

        SettingsDocumentSnapshot snapshot = storeResult.Snapshot
            ?? throw new InvalidOperationException("The settings store did not return a snapshot.");
        if (storeResult.Kind == SettingsWriteResultKind.StaleRevision)
        {
            return CommitResult(KeyboardConfigurationCommitKind.StaleRevision, ProjectSnapshot(snapshot));
        }

        if (projection?.Kind == KeyboardProjectionKind.FutureSchema)
        {
            return CommitResult(
                KeyboardConfigurationCommitKind.ResetRequired,
                new KeyboardConfigurationResetRequired(snapshot.DocumentRevision));
        }

        // A revision mismatch found inside the callback is reported as a validation failure with
        // the StaleRevision rejection code, the same as a store-side validation failure.
        if (invalidRevision || storeResult.Kind == SettingsWriteResultKind.ValidationFailed)
        {
            return CommitResult(
                KeyboardConfigurationCommitKind.ValidationFailed,
                ProjectSnapshot(snapshot),
                validationFailure: BindingRejectionCode.StaleRevision);
        }

        if (storeResult.Kind == SettingsWriteResultKind.Failed)
        {
            return CommitResult(
                KeyboardConfigurationCommitKind.SaveFailed,
                ProjectSnapshot(snapshot),
                writeFailure: MapFailure(storeResult.FailureCode));
        }

        // No change happened, either through the identical-bindings no-op or a repair-only
        // callback result. So the state is re-read from the snapshot instead of trusting
        // committedBindingSet.
        if (!storeResult.Changed)
        {
            return CommitResult(KeyboardConfigurationCommitKind.Committed, ProjectSnapshot(snapshot));
        }

        ShortcutBindingSet persistedBindingSet = committedBindingSet
            ??throw new InvalidOperationException("No committed keyboard binding was produced.");
        return CommitResult(
            KeyboardConfigurationCommitKind.Committed,
            new KeyboardConfigurationReady(persistedBindingSet, snapshot.DocumentRevision));
    }

    /// <summary>
    /// Writes the default binding with PressToggle at the section's source revision + 1. Unlike
    /// commit, this also overwrites sections with a future schema; example: a future section at
    /// revision 9 is replaced by the defaults at revision 10. It skips writing only when the
    /// current section is valid and already equals the default bindings.
    /// </summary>
    public async Task<KeyboardConfigurationCommitResult> ResetToDefaultsAsync(
        long expectedDocumentRevision,
        CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(expectedDocumentRevision);

        KeyboardProjection? projection = null;
        ShortcutBindingSet? resetBindingSet = null;
        SettingsWriteResult storeResult = await _settingsStore.UpdateAsync(
            expectedDocumentRevision,
            SettingsSection.Keyboard,
            document =>
            {
                projection = ParseKeyboard(document);
                if (!projection.RequiresRepair
                    && projection.Kind != KeyboardProjectionKind.FutureSchema
                    && BindingsEqual(projection.SafeBindingSet, ShortcutBindingSet.Default))
                {
                    resetBindingSet=projection.SafeBindingSet;
                    return false;
                }

                // SourceKeyboardRevision is used rather than SafeBindingSet's revision, which for
                // a future schema is ShortcutBindingSet.Default's own revision.
                long nextRevision = checked(projection.SourceKeyboardRevision + 1);
                resetBindingSet = new ShortcutBindingSet(
                    ShortcutBindingSet.Default.Binding,
                    nextRevision,
                    triggerMode: VoiceShortcutTriggerMode.PressToggle);
                WriteKeyboardSection(document, resetBindingSet);
                return true;
            },
            cancellationToken).ConfigureAwait(false);

        if (storeResult.Kind == SettingsWriteResultKind.UnsupportedDocumentSchema)
        {
            return CommitResult(
                KeyboardConfigurationCommitKind.SaveFailed,
                new KeyboardConfigurationUnsupportedDocumentSchema(),
                SettingsWriteFailureCode.UnsupportedDocumentSchema);
        }

        SettingsDocumentSnapshot snapshot = storeResult.Snapshot
            ?? throw new InvalidOperationException("The settings store did not return a snapshot.");
        if (storeResult.Kind == SettingsWriteResultKind.StaleRevision)
        {
            return CommitResult(KeyboardConfigurationCommitKind.StaleRevision, ProjectSnapshot(snapshot));
        }

        if (storeResult.Kind == SettingsWriteResultKind.ValidationFailed)
        {
            return CommitResult(KeyboardConfigurationCommitKind.ValidationFailed, ProjectSnapshot(snapshot));
        }

        if (storeResult.Kind == SettingsWriteResultKind.Failed)
        {
            return CommitResult(
                KeyboardConfigurationCommitKind.SaveFailed,
                ProjectSnapshot(snapshot),
                writeFailure: MapFailure(storeResult.FailureCode));
        }

        if (!storeResult.Changed)
        {
            return CommitResult(KeyboardConfigurationCommitKind.Committed, ProjectSnapshot(snapshot));
        }

        ShortcutBindingSet persistedBindingSet = resetBindingSet
            ?? throw new InvalidOperationException("No reset keyboard binding was produced.");
        return CommitResult(
            KeyboardConfigurationCommitKind.Committed,
            new KeyboardConfigurationReady(persistedBindingSet, snapshot.DocumentRevision));
    }

    /// <summary>
    /// Writes complete inside the awaited UpdateAsync calls, so this only honours cancellation.
    /// </summary>
    public Task CompletePendingWritesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every result from this class reports KeyboardConfigurationApplyResult.None.
    /// </summary>
    private static KeyboardConfigurationCommitResult CommitResult(
        KeyboardConfigurationCommitKind kind,
        KeyboardConfigurationState configuration,
        SettingsWriteFailureCode? writeFailure = null,
        BindingRejectionCode? validationFailure = null) =>
        new(kind, configuration, KeyboardConfigurationApplyResult.None, WriteFailure: writeFailure, ValidationFailure: validationFailure);

    /// <summary>
    /// Builds a state from a snapshot's load result. If knownBindingSet is given, it is wrapped as
    /// a valid projection and the document is not parsed. RepairPending is reported only when the
    /// load result flags a pending repair for the whole document or for the keyboard section.
    /// Repairs for other sections still give Ready.
    /// </summary>
    private static KeyboardConfigurationState ProjectSnapshot(
        SettingsDocumentSnapshot snapshot,
        ShortcutBindingSet? knownBindingSet = null)
    {
        if (snapshot.LoadResult.Kind == SettingsLoadResultKind.UnsupportedDocumentSchema)
        {
            return new KeyboardConfigurationUnsupportedDocumentSchema();
        }

        KeyboardProjection projection = knownBindingSet is null
            ? ParseKeyboard(snapshot.CreateDocumentCopy())
            : KeyboardProjection.Valid(knownBindingSet);
        if (projection.Kind == KeyboardProjectionKind.FutureSchema)
        {
            return new KeyboardConfigurationResetRequired(snapshot.DocumentRevision);
        }

        bool repairPending = snapshot.LoadResult.Kind == SettingsLoadResultKind.RepairPending
            && (snapshot.LoadResult.Section == SettingsSection.Document
                || snapshot.LoadResult.Section == SettingsSection.Keyboard);
        return repairPending
            ? new KeyboardConfigurationRepairPending(
                projection.SafeBindingSet,
                snapshot.DocumentRevision,
                MapFailure(snapshot.LoadResult.FailureCode))
            : new KeyboardConfigurationReady(projection.SafeBindingSet, snapshot.DocumentRevision);
    }

    /// <summary>
    /// Classifies the keyboard section in stages. A missing property gives Missing. A non-object
    /// value gives a repair at revision 0. A schema above the current one gives Future. A missing,
    /// invalid or older schema resets to defaults but keeps the revision. A current schema keeps
    /// whatever binding and trigger mode parse, and is Valid only when every field parses and both
    /// objects have exactly their canonical keys.
    /// </summary>
    private static KeyboardProjection ParseKeyboard(JsonObject document)
    {
        JsonNode? keyboardNode;
        if (!document.TryGetPropertyValue(KeyboardPropertyName,out keyboardNode))
        {
            return KeyboardProjection.Missing();
        }

        if (keyboardNode is not JsonObject keyboard)
        {
            // Shape-repair keeps revision 0 for the repaired set instead of bumping it to 1.
            return KeyboardProjection.Repair(
                ShortcutBindingSet.Default.Binding,
                VoiceShortcutTriggerMode.PressToggle,
                0,
                repairSectionShape: true);
        }

        bool schemaPresent = TryGetNonNegativeInteger(keyboard[SchemaVersionPropertyName],out long schemaVersion);
        if (schemaPresent && schemaVersion > CurrentKeyboardSchemaVersion)
        {
            // A revision that cannot be parsed is reported as 0, which is what
            // ResetToDefaultsAsync then increments.
            return KeyboardProjection.Future(
                TryGetIncrementableRevision(keyboard[RevisionPropertyName],out long futureRevision)
                    ? futureRevision
                    : 0);
        }

        bool currentSchema = schemaPresent && schemaVersion == CurrentKeyboardSchemaVersion;
        bool revisionPresent = TryGetIncrementableRevision(
            keyboard[RevisionPropertyName],
            out long keyboardRevision);
        if (!revisionPresent)
        {
            keyboardRevision = 0;
        }

        // Example: schema_version 1 with revision 3 and a valid binding still becomes a repair to
        // default bindings, with repaired revision 4.
        if (!currentSchema)
        {
            return KeyboardProjection.Repair(
                ShortcutBindingSet.Default.Binding,
                VoiceShortcutTriggerMode.PressToggle,
                keyboardRevision,
                repairSectionShape: false);
        }

        JsonNode? bindingNode = keyboard[BindingPropertyName];
        bool bindingParsed = TryParseBinding(bindingNode,out ShortcutBinding? parsedBinding);
        JsonObject? bindingObject = bindingNode as JsonObject;
        bool canonicalBindingShape = bindingObject is not null
            && HasCanonicalBindingShape(bindingObject);
        bool triggerModeParsed = TryParseTriggerMode(
            keyboard[TriggerModePropertyName],
            out VoiceShortcutTriggerMode triggerMode);
        ShortcutBinding repairedBinding = bindingParsed
            ? parsedBinding!
            : ShortcutBindingSet.Default.Binding;
        VoiceShortcutTriggerMode repairedTriggerMode = triggerModeParsed
            ? triggerMode
            : VoiceShortcutTriggerMode.PressToggle;
        // An otherwise valid section with one extra key, or with a missing revision, fails here.
        // It becomes a repair that keeps the parsed values and bumps the revision, so revision 3
        // gives 4 and a missing revision gives 1.
        if (revisionPresent
            && triggerModeParsed
            && bindingParsed
            && canonicalBindingShape
            && HasCanonicalKeyboardShape(keyboard))
        {
            return KeyboardProjection.Valid(
                new ShortcutBindingSet(
                    repairedBinding,
                    keyboardRevision,
                    triggerMode: repairedTriggerMode));
        }

        return KeyboardProjection.Repair(
            repairedBinding,
            repairedTriggerMode,
            keyboardRevision,
            repairSectionShape: false);
    }

    /// <summary>
    /// Needs an object with a physical_modifiers array and a primary_virtual_key property that is
    /// present but may be null. Any non-string, unknown or repeated modifier fails the whole
    /// binding. The file's modifier order is kept. The assembled binding must also pass
    /// ShortcutBindingValidator.
    /// </summary>
    private static bool TryParseBinding(JsonNode? node, out ShortcutBinding? binding)
    {
        binding = null;
        if (node is not JsonObject bindingObject
            || bindingObject[PhysicalModifiersPropertyName] is not JsonArray modifierArray
            || !bindingObject.TryGetPropertyValue(PrimaryVirtualKeyPropertyName,out JsonNode? primaryNode))
        {
            return false;
        }

        List<PhysicalModifier> modifiers = new(modifierArray.Count);
        HashSet<PhysicalModifier> uniqueModifiers = new();
        foreach (JsonNode? element in modifierArray)
        {
            if (element is not JsonValue modifierValue
                || !modifierValue.TryGetValue<string>(out string? rawModifier)
                || !TryParseModifier(rawModifier,out PhysicalModifier modifier)
                || !uniqueModifiers.Add(modifier))
            {
                return false;
            }

            modifiers.Add(modifier);
        }

        VirtualKeyCode? primaryKey;
        // A JSON null is read as "no primary key". This matches what WriteBinding writes for a
        // binding without one.
        if (primaryNode is null)
        {
            primaryKey = null;
        }
        else if (TryGetInteger(primaryNode,out long primaryValue)
            && primaryValue >= int.MinValue
            && primaryValue <= int.MaxValue)
        {
            primaryKey = new VirtualKeyCode((int)primaryValue);
        }
        else
        {
            return false;
        }

        ShortcutBinding candidate = new(modifiers, primaryKey);
        if (!ShortcutBindingValidator.Validate(candidate).IsValid)
        {
            return false;
        }

        binding = candidate;
        return true;
    }

    /// <summary>
    /// Uses RepairedBindingSet, which every projection factory sets to a non-null value.
    /// </summary>
    private static void WriteRepair(JsonObject document, KeyboardProjection projection)
    {
        JsonObject keyboard = new()
        {
            [SchemaVersionPropertyName] = CurrentKeyboardSchemaVersion,
            [RevisionPropertyName] = projection.RepairedBindingSet!.KeyboardRevision,
            [TriggerModePropertyName] = SerializeTriggerMode(projection.RepairedBindingSet.TriggerMode),
        };
        WriteBinding(keyboard, BindingPropertyName, projection.RepairedBindingSet.Binding);

        // Replacing the whole object drops unknown keys, so the next parse sees the canonical
        // four-key shape.
        document[KeyboardPropertyName] = keyboard;
    }

    /// <summary>
    /// Same layout as WriteRepair, built from an explicit binding set.
    /// </summary>
    private static void WriteKeyboardSection(JsonObject document, ShortcutBindingSet bindingSet)
    {
        JsonObject keyboard = new()
        {
            [SchemaVersionPropertyName] = CurrentKeyboardSchemaVersion,
            [RevisionPropertyName] = bindingSet.KeyboardRevision,
            [TriggerModePropertyName] = SerializeTriggerMode(bindingSet.TriggerMode),
        };
        WriteBinding(keyboard, BindingPropertyName, bindingSet.Binding);

        document[KeyboardPropertyName] = keyboard;
    }

    private static void WriteBinding(
        JsonObject keyboard,
        string propertyName,
        ShortcutBinding binding)
    {
        JsonObject bindingObject = new();
        JsonArray modifierArray = new();
        foreach (PhysicalModifier modifier in binding.PhysicalModifiers)
        {
            modifierArray.Add(SerializeModifier(modifier));
        }
        bindingObject[PhysicalModifiersPropertyName] = modifierArray;
        // A missing primary key is written as JSON null, which keeps the property present as
        // TryParseBinding requires.
        bindingObject[PrimaryVirtualKeyPropertyName] = binding.PrimaryVirtualKey?.Value;
        keyboard[propertyName] = bindingObject;
    }

    /// <summary>
    /// Ignores keyboard revision and warnings.
    /// </summary>
    private static bool BindingsEqual(ShortcutBindingSet left, ShortcutBindingSet right) =>
        left.TriggerMode == right.TriggerMode && left.Binding.Equals(right.Binding);

    private static bool HasCanonicalKeyboardShape(JsonObject keyboard)
    {
        // Exactly four keys. Any extra property makes the section need repair even if every field
        // parses.
        return keyboard.Count == 4
            && keyboard.ContainsKey(SchemaVersionPropertyName)
            && keyboard.ContainsKey(RevisionPropertyName)
            && keyboard.ContainsKey(TriggerModePropertyName)
            && keyboard.ContainsKey(BindingPropertyName);
    }

    private static bool HasCanonicalBindingShape(JsonObject binding)
    {
        return binding.Count == 2
            && binding.ContainsKey(PhysicalModifiersPropertyName)
            && binding.ContainsKey(PrimaryVirtualKeyPropertyName);
    }

    /// <summary>
    /// Accepts only the exact strings "press_toggle" and "hold_to_talk". Anything else, including
    /// non-strings, yields PressToggle with false, so callers fall back and flag a repair.
    /// </summary>
    private static bool TryParseTriggerMode(JsonNode? node, out VoiceShortcutTriggerMode mode)
    {
        if (node is JsonValue value && value.TryGetValue<string>(out string? rawMode))
        {
            mode = rawMode switch
            {
                "press_toggle" => VoiceShortcutTriggerMode.PressToggle,
                "hold_to_talk" => VoiceShortcutTriggerMode.HoldToTalk,
                _ => VoiceShortcutTriggerMode.PressToggle,
            };
            return rawMode is "press_toggle" or "hold_to_talk";
        }

        mode = VoiceShortcutTriggerMode.PressToggle;
        return false;
    }

    /// <summary>
    /// Unlisted enum values throw instead of writing an unknown name.
    /// </summary>
    private static string SerializeTriggerMode(VoiceShortcutTriggerMode mode) => mode switch
    {
        VoiceShortcutTriggerMode.PressToggle => "press_toggle",
        VoiceShortcutTriggerMode.HoldToTalk => "hold_to_talk",
        _ => throw new ArgumentOutOfRangeException(nameof(mode)),
    };

    /// <summary>
    /// Names are matched exactly and case-sensitively. They are the inverse of SerializeModifier.
    /// </summary>
    private static bool TryParseModifier(string text, out PhysicalModifier modifier)
    {
        switch (text)
        {
            case "left_ctrl":
                modifier = PhysicalModifier.LeftCtrl;
                return true;

            case "right_ctrl":
                modifier = PhysicalModifier.RightCtrl;
                return true;

            case "left_alt":
                modifier = PhysicalModifier.LeftAlt;
                return true;

            case "right_alt":
                modifier = PhysicalModifier.RightAlt;
                return true;

            case "left_shift":
                modifier = PhysicalModifier.LeftShift;
                return true;

            case "right_shift":
                modifier = PhysicalModifier.RightShift;
                return true;

            default:
                modifier = default;
                return false;
        }
    }

    private static string SerializeModifier(PhysicalModifier modifier) => modifier switch
    {
        PhysicalModifier.LeftCtrl => "left_ctrl",
        PhysicalModifier.RightCtrl => "right_ctrl",
        PhysicalModifier.LeftAlt => "left_alt",
        PhysicalModifier.RightAlt => "right_alt",
        PhysicalModifier.LeftShift => "left_shift",
        PhysicalModifier.RightShift => "right_shift",
        _ => throw new ArgumentOutOfRangeException(nameof(modifier)),
    };

    private static bool TryGetNonNegativeInteger(JsonNode? node, out long value) =>
        TryGetInteger(node, out value) && value >= 0;

    /// <summary>
    /// Excluding long.MaxValue guarantees that the checked +1 done later on any parsed revision
    /// never overflows. Example: a stored revision of long.MaxValue is treated as missing, so it
    /// becomes 0.
    /// </summary>
    private static bool TryGetIncrementableRevision(JsonNode? node, out long value) =>
        TryGetNonNegativeInteger(node, out value) && value < long.MaxValue;

    /// <summary>
    /// A first attempt as long, then a second attempt as int, which accepts nodes holding an int,
    /// such as the schema_version written from the int constant.
    /// </summary>
    private static bool TryGetInteger(JsonNode? node, out long value)
    {
        value = 0;
        if (node is not JsonValue jsonValue)
        {
            return false;
        }

        if (jsonValue.TryGetValue<long>(out value))
        {
            return true;
        }

        if (jsonValue.TryGetValue<int>(out int intValue))
        {
            value = intValue;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Null or unmapped store codes become Unknown.
    /// </summary>
    private static SettingsWriteFailureCode MapFailure(SettingsWriteFailureCode? failure) => failure switch
    {
        SettingsWriteFailureCode.LockUnavailable => SettingsWriteFailureCode.LockUnavailable,
        SettingsWriteFailureCode.SerializationFailed => SettingsWriteFailureCode.SerializationFailed,
        SettingsWriteFailureCode.TemporaryWriteFailed => SettingsWriteFailureCode.TemporaryWriteFailed,
        SettingsWriteFailureCode.FlushFailed => SettingsWriteFailureCode.FlushFailed,
        SettingsWriteFailureCode.AtomicReplaceFailed => SettingsWriteFailureCode.AtomicReplaceFailed,
        SettingsWriteFailureCode.BackupFailed => SettingsWriteFailureCode.BackupFailed,
        SettingsWriteFailureCode.StorageUnavailable => SettingsWriteFailureCode.StorageUnavailable,
        SettingsWriteFailureCode.UnsupportedDocumentSchema => SettingsWriteFailureCode.UnsupportedDocumentSchema,
        _ => SettingsWriteFailureCode.Unknown,
    };

    private enum KeyboardProjectionKind
    {
        Missing,
        Valid,
        NeedsRepair,
        FutureSchema,
    }

    /// <summary>
    /// SafeBindingSet is what callers are shown while the stored section stays as it is.
    /// RepairedBindingSet is what a repair writes. SourceKeyboardRevision is the revision read from
    /// the file, or 0.
    /// </summary>
    private sealed class KeyboardProjection
    {
        private KeyboardProjection(
            KeyboardProjectionKind kind,
            ShortcutBindingSet safeBindingSet,
            ShortcutBindingSet? repairedBindingSet,
            long sourceKeyboardRevision)
        {
            Kind=kind;
            SafeBindingSet=safeBindingSet;
            RepairedBindingSet=repairedBindingSet;
            SourceKeyboardRevision=sourceKeyboardRevision;
        }

        public KeyboardProjectionKind Kind { get; }
        public ShortcutBindingSet SafeBindingSet { get; }
        public ShortcutBindingSet? RepairedBindingSet { get; }
        public long SourceKeyboardRevision { get; }
        /// <summary>
        /// Missing sections count as needing repair, so loading writes a full default section.
        /// </summary>
        public bool RequiresRepair => Kind is KeyboardProjectionKind.Missing or KeyboardProjectionKind.NeedsRepair;

        public static KeyboardProjection Missing() => new(
            KeyboardProjectionKind.Missing,
            ShortcutBindingSet.Default,
            ShortcutBindingSet.Default,
            0);

        public static KeyboardProjection Valid(ShortcutBindingSet bindingSet) => new(
            KeyboardProjectionKind.Valid,
            bindingSet,
            bindingSet,
            bindingSet.KeyboardRevision);

        /// <summary>
        /// The safe set keeps the source revision. The repaired set adds one, except for
        /// shape-repair, which keeps it. Example: source 4 gives safe 4 and repaired 5.
        /// </summary>
        public static KeyboardProjection Repair(
            ShortcutBinding binding,
            VoiceShortcutTriggerMode triggerMode,
            long sourceKeyboardRevision,
            bool repairSectionShape)
        {
            ShortcutBindingSet safe = new(binding, sourceKeyboardRevision, triggerMode: triggerMode);
            ShortcutBindingSet repaired = new(
                binding,
                repairSectionShape ? sourceKeyboardRevision : checked(sourceKeyboardRevision + 1),
                triggerMode: triggerMode);
            return new KeyboardProjection(
                KeyboardProjectionKind.NeedsRepair,
                safe,
                repaired,
                sourceKeyboardRevision);
        }

        /// <summary>
        /// The default sets here are placeholders only, since callers turn this kind into
        /// ResetRequired.
        /// </summary>
        public static KeyboardProjection Future(long sourceKeyboardRevision) => new(
            KeyboardProjectionKind.FutureSchema,
            ShortcutBindingSet.Default,
            ShortcutBindingSet.Default,
            sourceKeyboardRevision);
    }
}
