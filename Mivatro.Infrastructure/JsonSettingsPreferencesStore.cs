/*
 * Maps the typed "settings" section of a shared JSON settings document to validated preference
 * snapshots and back, working only through the injected settings store's UpdateAsync callback.
 * LoadAsync and UpdateAsync pass Parse and Write as that callback. The callback's boolean reports
 * whether the document was changed. Parse turns the section into a Projection: preferences with
 * per-field defaults, a repair flag for missing or invalid values, and a future-schema flag. Write
 * sets every known key while keeping unknown sibling keys. Neither method touches the document
 * when the section declares a newer schema, so settings written by a newer version are not
 * downgraded.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

/// <summary>Result of updating portable settings preferences.</summary>
/// <param name="Succeeded">Whether the settings document was validated and committed.</param>
/// <param name="Preferences">Committed preferences when successful, otherwise the last valid snapshot.</param>
/// <param name="DocumentRevision">Portable settings document revision.</param>
/// <param name="FailureCode">Safe internal reason when the write did not commit.</param>
public sealed record SettingsPreferencesWriteResult(
    bool Succeeded,
    SettingsPreferences Preferences,
    long DocumentRevision,
    SettingsWriteFailureCode? FailureCode = null);

/// <summary>Stores application settings preferences inside the portable settings document.</summary>
/// <remarks>Owns only the typed <c>settings</c> section. Unknown sections and unknown settings
/// keys are preserved by the document store update boundary; removed legacy keys are
/// intentionally not written back.</remarks>
public sealed class JsonSettingsPreferencesStore : ISettingsPreferencesStore
{
    /// <summary>
    /// Parse flags a stored schema_version below this value as needing repair and treats one above
    /// it as a future schema; Write always stamps this value.
    /// </summary>
    private const int CurrentSchemaVersion = 1;
    private const string SettingsPropertyName = "settings";
    private const string SchemaVersionPropertyName = "schema_version";
    private const string InterfaceLanguagePropertyName = "interface_language";
    private const string SpokenLanguagePropertyName = "spoken_language";
    private const string LanguageVariantsPropertyName = "language_variants";
    private const string InteractionSoundsPropertyName = "interaction_sounds_enabled";
    private const string MuteDuringVoiceInputPropertyName = "mute_during_voice_input";
    private const string LaunchAtLoginPropertyName = "launch_at_login";
    private const string LaunchAtLoginInitializedPropertyName = "launch_at_login_initialized";
    private const string ShowInTaskbarPropertyName = "show_in_taskbar";
    private const string RecordingIndicatorPositionPropertyName = "recording_indicator_position";
    private const string DevelopmentVoiceShortcutListeningPropertyName = "development_voice_shortcut_listening_enabled";
    private const string DevelopmentVoiceShortcutListeningInitializedPropertyName = "development_voice_shortcut_listening_initialized";
    private const string DiagnosticsUnlockedPropertyName = "diagnostics_unlocked";

    /// <summary>
    /// Ordinal comparison makes matching case-sensitive, so "EN-us" is rejected and repaired to the
    /// default rather than accepted.
    /// </summary>
    private static readonly HashSet<string> InterfaceLanguages = new(StringComparer.Ordinal)
    {
        "system",
        "en-US",
        "zh-CN",
        "de-DE",
        "ja-JP",
        "ar-SA"
    };

    /// <summary>
    /// Built once from the language catalog, so the accepted spoken-language ids follow the catalog
    /// plus the extra "auto" entry.
    /// </summary>
    private static readonly HashSet<string> SpokenLanguages = CreateSpokenLanguages();

    /// <summary>
    /// Maps each selectable language id to its allowed variant locales; ToDictionary throws if the
    /// catalog repeats an id. Parse and IsValid both use it, so a language id missing here can
    /// neither be read nor be written.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, HashSet<string>> SupportedVariants =
        VoiceInputLanguageCatalog.SelectableInputLanguages.ToDictionary(
            language => language.Id,
            language => new HashSet<string>(language.SupportedVariantLocales, StringComparer.Ordinal),
            StringComparer.Ordinal);

    private readonly ISettingsStore _settingsStore;

    /// <summary>Initializes preferences storage over the shared portable document.</summary>
    /// <param name="settingsStore">Schema-aware settings document store.</param>
    public JsonSettingsPreferencesStore(ISettingsStore settingsStore)
    {
        // Rejects a null store at construction, so the load and update paths can use the field
        // without checks.
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
    }

    private static HashSet<string> CreateSpokenLanguages()
    {
        // "auto" is seeded first because it does not come from the catalog.
        var spokenLanguages = new HashSet<string>(StringComparer.Ordinal)
        {
            "auto"
        };
        foreach (var language in VoiceInputLanguageCatalog.SelectableInputLanguages)
        {
            spokenLanguages.Add(language.Id);
        }

        return spokenLanguages;
    }

    /// <summary>Loads validated preferences from the portable settings document.</summary>
    /// <param name="cancellationToken">Token that cancels the operation.</param>
    /// <returns>Validated preferences, including safe defaults for missing or malformed values.</returns>
    public async Task<SettingsPreferencesLoadResult> LoadAsync(CancellationToken cancellationToken)
    {
        // Captured by the callback so the parse done under the store's update can be reused after
        // it returns instead of parsing again.
        Projection? previewProjection = null;
        var result = await _settingsStore.UpdateAsync(
            expectedDocumentRevision: null,
            SettingsSection.Settings,
            document =>
            {
                var projection = Parse(document);
                previewProjection = projection;
                // Writes only when something needs repair and the schema is understood; a future
                // schema is left as stored, and a clean document returns false so no write occurs.
                if (!projection.RequiresRepair || projection.IsFutureSchema)
                {
                    return false;
                }

                Write(document, projection.Preferences);
                return true;
            },
            cancellationToken).ConfigureAwait(false);
        var snapshot = result.Snapshot ?? throw new InvalidOperationException("The settings store did not return a snapshot.");
        // If the callback did not run, the result is rebuilt from a copy of the returned snapshot,
        // so the snapshot itself is not changed.
        previewProjection ??= Parse(snapshot.CreateDocumentCopy());
        // An unsupported or future schema reports defaults instead of the parsed values, because
        // Parse does not read fields it cannot interpret.
        if (result.Kind == SettingsWriteResultKind.UnsupportedDocumentSchema || previewProjection.IsFutureSchema)
        {
            return new SettingsPreferencesLoadResult(
                SettingsPreferences.Default,
                snapshot.DocumentRevision,
                SettingsPreferencesLoadKind.UnsupportedSchema,
                result.FailureCode);
        }

        // A failed store write still returns the parsed, repaired-in-memory preferences, but marks
        // the load RepairPending because the document on disk still holds the invalid values.
        if (result.Kind == SettingsWriteResultKind.Failed)
        {
            return new SettingsPreferencesLoadResult(
                previewProjection.Preferences,
                snapshot.DocumentRevision,
                SettingsPreferencesLoadKind.RepairPending,
                result.FailureCode);
        }

        // Repaired is reported only when a repair was needed and the store says the document
        // changed; otherwise the preferences count as Usable.
        return new SettingsPreferencesLoadResult(
            previewProjection.Preferences,
            snapshot.DocumentRevision,
            previewProjection.RequiresRepair && result.Changed ? SettingsPreferencesLoadKind.Repaired : SettingsPreferencesLoadKind.Usable);
    }

    /// <summary>Validates and persists one complete preferences snapshot.</summary>
    /// <param name="update">Pure function that produces the next snapshot from validated current preferences.</param>
    /// <param name="cancellationToken">Token that cancels the operation.</param>
    /// <returns>Committed preferences when the portable document write succeeds.</returns>
    public async Task<SettingsPreferencesWriteResult> UpdateAsync(
        Func<SettingsPreferences, SettingsPreferences> update,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(update);

        // These locals are set inside the store callback and read after it returns to decide the
        // outcome.
        Projection? current = null;
        SettingsPreferences? persisted = null;
        var invalid = false;
        var result = await _settingsStore.UpdateAsync(
            expectedDocumentRevision: null,
            SettingsSection.Settings,
            document =>
            {
                current = Parse(document);
                // A future schema blocks the update entirely; the caller's function is never
                // invoked.
                if (current.IsFutureSchema)
                {
                    return false;
                }

                var candidate = update(current.Preferences);
                // An invalid candidate is not written; the flag lets the result be reported as a
                // failure rather than a no-op success.
                if (!IsValid(candidate))
                {
                    invalid = true;
                    return false;
                }

                persisted = candidate;
                // Skips the write when the candidate equals what was read and no repair is
                // pending. For example, toggling a flag to its current value returns false and the
                // store reports no change, yet the call still succeeds below.
                if (!current.RequiresRepair && PreferencesEqual(candidate, current.Preferences))
                {
                    return false;
                }

                Write(document, candidate);
                return true;
            },
            cancellationToken).ConfigureAwait(false);
        var snapshot = result.Snapshot ?? throw new InvalidOperationException("The settings store did not return a snapshot.");
        current ??= Parse(snapshot.CreateDocumentCopy());
        // persisted is null when the callback never accepted a candidate, so the last parsed
        // preferences are used instead.
        var resultPreferences = persisted ?? current.Preferences;
        // Each failure path returns the last valid parsed preferences, not the rejected candidate,
        // matching the write result's contract.
        if (invalid || result.Kind is SettingsWriteResultKind.ValidationFailed or SettingsWriteResultKind.UnsupportedDocumentSchema || current.IsFutureSchema)
        {
            return new SettingsPreferencesWriteResult(false, current.Preferences, snapshot.DocumentRevision, result.FailureCode);
        }

        if (result.Kind == SettingsWriteResultKind.Failed)
        {
            return new SettingsPreferencesWriteResult(false, current.Preferences, snapshot.DocumentRevision, result.FailureCode);
        }

        // Success carries the candidate even when the write was skipped as unchanged, since it
        // equals the stored values.
        return new SettingsPreferencesWriteResult(true, resultPreferences, snapshot.DocumentRevision);
    }

    /// <summary>Reads only known settings fields and preserves unmodeled sibling settings.</summary>
    private static Projection Parse(JsonObject document)
    {
        // A document without a settings section is treated as fresh: defaults, no repair, so
        // loading does not create the section.
        if (!document.TryGetPropertyValue(SettingsPropertyName, out var settingsNode))
        {
            return new Projection(SettingsPreferences.Default, RequiresRepair: false, IsFutureSchema: false);
        }

        // A settings value that is not an object (for example a string or array) cannot be read
        // field by field, so everything falls back to defaults and Write replaces it.
        if (settingsNode is not JsonObject settings)
        {
            return new Projection(SettingsPreferences.Default, RequiresRepair: true, IsFutureSchema: false);
        }

        // A newer schema is reported before any field is read, so no repair flag can trigger a
        // downgrade write.
        if (TryGetInteger(settings[SchemaVersionPropertyName], out var schemaVersion) && schemaVersion > CurrentSchemaVersion)
        {
            return new Projection(SettingsPreferences.Default, RequiresRepair: false, IsFutureSchema: true);
        }

        var defaults = SettingsPreferences.Default;
        // Missing, non-integer, or older schema versions all mark the section for repair; Write
        // then stamps the current version.
        var repair = !TryGetInteger(settings[SchemaVersionPropertyName], out schemaVersion) || schemaVersion != CurrentSchemaVersion;
        var interfaceLanguage = ReadKnownString(
            settings[InterfaceLanguagePropertyName],
            InterfaceLanguages,
            defaults.InterfaceLanguageId,
            ref repair);
        var spokenLanguage = ReadKnownString(
            settings[SpokenLanguagePropertyName],
            SpokenLanguages,
            defaults.SpokenLanguageId,
            ref repair);

        // Starts from the default variants so a language missing from the stored object keeps its
        // default variant instead of being dropped.
        var variants = new Dictionary<string, string>(defaults.LanguageVariants, StringComparer.Ordinal);
        if (settings[LanguageVariantsPropertyName] is JsonObject currentVariants)
        {
            foreach (var (languageId, variantNode) in currentVariants)
            {
                // Language ids outside the catalog are skipped without forcing a repair; Write
                // reuses the existing variants object, so those entries remain in the file.
                if (!SupportedVariants.TryGetValue(languageId, out var supported))
                {
                    continue;
                }

                if (variantNode is JsonValue value
                    && value.TryGetValue<string>(out var variant)
                    && variant is not null
                    && supported.Contains(variant))
                {
                    variants[languageId] = variant;
                }
                else
                {
                    // A known language with a non-string or unsupported variant keeps its default
                    // and schedules a repair to overwrite the bad value.
                    repair = true;
                }
            }
        }
        else
        {
            // A missing or non-object variants value forces a repair so Write creates the object
            // with all default variants.
            repair = true;
        }

        // Each ReadBoolean falls back to its default and sets the repair flag when the key is
        // missing or does not hold a JSON boolean.
        var interactionSounds = ReadBoolean(settings[InteractionSoundsPropertyName], defaults.InteractionSoundsEnabled, ref repair);
        var muteDuringVoiceInput = ReadBoolean(settings[MuteDuringVoiceInputPropertyName], defaults.MuteDuringVoiceInput, ref repair);
        var launchAtLogin = ReadBoolean(settings[LaunchAtLoginPropertyName], defaults.LaunchAtLogin, ref repair);
        var launchAtLoginInitialized = ReadBoolean(settings[LaunchAtLoginInitializedPropertyName], defaults.LaunchAtLoginInitialized, ref repair);
        var showInTaskbar = ReadBoolean(settings[ShowInTaskbarPropertyName], defaults.ShowInTaskbar, ref repair);
        var recordingIndicatorPosition = ReadPosition(
            settings[RecordingIndicatorPositionPropertyName],
            defaults.RecordingIndicatorPosition,
            ref repair);
        // These two flags are read with TryReadBoolean instead of ReadBoolean because their repair
        // rules differ from the other booleans.
        var developmentVoiceShortcutInitializedPresent = TryReadBoolean(
            settings[DevelopmentVoiceShortcutListeningInitializedPropertyName],
            out var developmentVoiceShortcutInitialized);
        var developmentVoiceShortcutPresent = TryReadBoolean(
            settings[DevelopmentVoiceShortcutListeningPropertyName],
            out var developmentVoiceShortcutListening);
        // A missing initialized flag, or one stored as false, forces a repair; the stored flag is
        // not passed to the result, which receives the constant true declared below.
        if (!developmentVoiceShortcutInitializedPresent || !developmentVoiceShortcutInitialized)
        {
            repair = true;
        }

        // A missing listening flag takes the default and schedules a repair so the key gets
        // written.
        if (!developmentVoiceShortcutPresent)
        {
            developmentVoiceShortcutListening = defaults.DevelopmentVoiceShortcutListeningEnabled;
            repair = true;
        }

        const bool developmentVoiceShortcutsNowAvailable = true;
        var diagnosticsUnlocked = defaults.DiagnosticsUnlocked;
        // An absent diagnostics key keeps the default without repair, unlike the other booleans;
        // only a present value that is not a boolean is reset and repaired.
        if (settings.ContainsKey(DiagnosticsUnlockedPropertyName)
            && !TryReadBoolean(settings[DiagnosticsUnlockedPropertyName], out diagnosticsUnlocked))
        {
            diagnosticsUnlocked = defaults.DiagnosticsUnlocked;
            repair = true;
        }

        // Repair only locally understood obsolete fields. Unknown keys under
        // context remain untouched for forward-compatible settings evolution.
        if (settings["context"] is JsonObject contextSettings)
        {
            // Only the two known obsolete subfields trigger a repair; any other key under context
            // leaves the repair flag as it was.
            repair |= contextSettings.ContainsKey("enabled")
                || contextSettings.ContainsKey("disabled_applications");
        }
        else if (settings.ContainsKey("context"))
        {
            // A context value that is not an object is also repaired; Write then removes it.
            repair = true;
        }

        // The constant true is passed in the position after the listening flag, whatever was
        // stored; future schema is always false here because that case returned earlier.
        return new Projection(
            new SettingsPreferences(
                interfaceLanguage,
                spokenLanguage,
                new ReadOnlyDictionary<string, string>(variants),
                interactionSounds,
                muteDuringVoiceInput,
                launchAtLogin,
                showInTaskbar,
                recordingIndicatorPosition,
                developmentVoiceShortcutListening,
                developmentVoiceShortcutsNowAvailable,
                launchAtLoginInitialized,
                diagnosticsUnlocked),
            repair,
            false);
    }

    /// <summary>Writes one complete validated snapshot into the typed settings section.</summary>
    private static void Write(JsonObject document, SettingsPreferences preferences)
    {
        // The typed settings section is owned by this implementation.
        // Preserve unknown sibling keys inside settings. A retained context
        // object keeps its unknown siblings without the removed subfields.
        var settings = document[SettingsPropertyName] as JsonObject;
        // A missing settings value, or one that is not an object, becomes a fresh object, which
        // discards a malformed value.
        if (settings is null)
        {
            settings = new JsonObject();
        }
        settings[SchemaVersionPropertyName] = CurrentSchemaVersion;
        settings[InterfaceLanguagePropertyName] = preferences.InterfaceLanguageId;
        settings[SpokenLanguagePropertyName] = preferences.SpokenLanguageId;

        // Existing entries are overwritten key by key instead of replacing the object, so variants
        // for languages outside the catalog survive a write.
        var variants = settings[LanguageVariantsPropertyName] as JsonObject;
        if (variants is null)
        {
            variants = new JsonObject();
        }
        foreach (var (languageId, variant) in preferences.LanguageVariants)
        {
            variants[languageId] = variant;
        }

        settings[LanguageVariantsPropertyName] = variants;
        settings[InteractionSoundsPropertyName] = preferences.InteractionSoundsEnabled;
        settings[MuteDuringVoiceInputPropertyName] = preferences.MuteDuringVoiceInput;
        settings[LaunchAtLoginPropertyName] = preferences.LaunchAtLogin;
        settings[LaunchAtLoginInitializedPropertyName] = preferences.LaunchAtLoginInitialized;
        settings[ShowInTaskbarPropertyName] = preferences.ShowInTaskbar;
        // Stored as the enum member name; ReadPosition parses it back case-insensitively.
        settings[RecordingIndicatorPositionPropertyName] = preferences.RecordingIndicatorPosition.ToString();
        settings[DevelopmentVoiceShortcutListeningPropertyName] = preferences.DevelopmentVoiceShortcutListeningEnabled;
        settings[DevelopmentVoiceShortcutListeningInitializedPropertyName] = preferences.DevelopmentVoiceShortcutListeningInitialized;
        settings[DiagnosticsUnlockedPropertyName] = preferences.DiagnosticsUnlocked;
        // Removes only the two obsolete subfields, and drops context when nothing else is left, so
        // an empty object is not written back.
        if (settings["context"] is JsonObject contextSettings)
        {
            contextSettings.Remove("enabled");
            contextSettings.Remove("disabled_applications");
            if (contextSettings.Count == 0)
            {
                settings.Remove("context");
            }
        }
        else
        {
            // A context key that is not an object, or is absent, is removed.
            settings.Remove("context");
        }

        // Reassigning attaches a newly created settings object; for an existing object it sets the
        // same node again.
        document[SettingsPropertyName] = settings;
    }

    /// <summary>
    /// Applies the same allowed sets as Parse, so any candidate accepted here parses back without
    /// forcing a repair. Every variant key must be a catalog language and every value one of its
    /// locales.
    /// </summary>
    private static bool IsValid(SettingsPreferences? preferences)
    {
        return preferences is not null
            && InterfaceLanguages.Contains(preferences.InterfaceLanguageId)
            && SpokenLanguages.Contains(preferences.SpokenLanguageId)
            && Enum.IsDefined(preferences.RecordingIndicatorPosition)
            && preferences.LanguageVariants.All(pair =>
                SupportedVariants.TryGetValue(pair.Key, out var supported)
                && supported.Contains(pair.Value));
    }

    /// <summary>Returns whether two validated preference snapshots are semantically identical.</summary>
    private static bool PreferencesEqual(SettingsPreferences left, SettingsPreferences right)
    {
        // The count check plus the key-by-key lookup makes variant comparison independent of
        // dictionary order, since equal counts mean every key of right appears in left.
        return left.InterfaceLanguageId == right.InterfaceLanguageId
            && left.SpokenLanguageId == right.SpokenLanguageId
            && left.InteractionSoundsEnabled == right.InteractionSoundsEnabled
            && left.MuteDuringVoiceInput == right.MuteDuringVoiceInput
            && left.LaunchAtLogin == right.LaunchAtLogin
            && left.LaunchAtLoginInitialized == right.LaunchAtLoginInitialized
            && left.ShowInTaskbar == right.ShowInTaskbar
            && left.RecordingIndicatorPosition == right.RecordingIndicatorPosition
            && left.DevelopmentVoiceShortcutListeningEnabled == right.DevelopmentVoiceShortcutListeningEnabled
            && left.DevelopmentVoiceShortcutListeningInitialized == right.DevelopmentVoiceShortcutListeningInitialized
            && left.DiagnosticsUnlocked == right.DiagnosticsUnlocked
            && left.LanguageVariants.Count == right.LanguageVariants.Count
            && left.LanguageVariants.All(pair =>
                right.LanguageVariants.TryGetValue(pair.Key, out var value)
                && value == pair.Value);
    }

    private static string ReadKnownString(
        JsonNode? node,
        ISet<string> allowed,
        string fallback,
        ref bool requiresRepair)
    {
        // Accepts only a JSON string that exactly matches an allowed entry; numbers, null, objects
        // and unknown strings all fall through to the fallback.
        if (node is JsonValue value
            && value.TryGetValue<string>(out var raw)
            && raw is not null
            && allowed.Contains(raw))
        {
            return raw;
        }

        // Every fallback marks the section for repair, so the default is written back on the next
        // repair write.
        requiresRepair = true;
        return fallback;
    }

    private static bool ReadBoolean(JsonNode? node, bool fallback, ref bool requiresRepair)
    {
        // For example, a stored "true" string is not a JSON boolean, so it yields the fallback and
        // a repair.
        if (TryReadBoolean(node, out var value))
        {
            return value;
        }

        requiresRepair = true;
        return fallback;
    }

    private static bool TryReadBoolean(JsonNode? node, out bool value)
    {
        if (node is JsonValue jsonValue && jsonValue.TryGetValue<bool>(out value))
        {
            return true;
        }

        // Zeroes the out value on failure so callers that ignore the return still see a defined
        // false.
        value = false;
        return false;
    }

    private static RecordingIndicatorPosition ReadPosition(
        JsonNode? node,
        RecordingIndicatorPosition fallback,
        ref bool requiresRepair)
    {
        // Enum.TryParse also accepts numeric strings, so IsDefined is needed: "7" parses when no
        // member has value 7 and is rejected here, falling back with a repair.
        if (node is JsonValue value
            && value.TryGetValue<string>(out var raw)
            && Enum.TryParse<RecordingIndicatorPosition>(raw, ignoreCase: true, out var parsed)
            && Enum.IsDefined(parsed))
        {
            return parsed;
        }

        requiresRepair = true;
        return fallback;
    }

    private static bool TryGetInteger(JsonNode? node, out long value)
    {
        // Zero is preset so every false return leaves a defined value.
        value = 0;
        if (node is not JsonValue jsonValue)
        {
            return false;
        }

        // Tried as long first, then as int, which covers a value that converts only as int.
        if (jsonValue.TryGetValue<long>(out value))
        {
            return true;
        }

        if (jsonValue.TryGetValue<int>(out var intValue))
        {
            value = intValue;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Pairs the parsed preferences with the repair and future-schema flags that LoadAsync and
    /// UpdateAsync use to decide whether to write and what to report.
    /// </summary>
    private sealed record Projection(
        SettingsPreferences Preferences,
        bool RequiresRepair,
        bool IsFutureSchema);
}
