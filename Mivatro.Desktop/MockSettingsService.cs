/*
 * Keeps one settings record that GetAsync returns and UpdateAsync swaps for a modified copy, with
 * switches that make loads throw or updates report failure. UpdateAsync records the call, then
 * checks FailUpdates, and only then applies the change. The recording indicator position has its
 * own validated branch that can fail. The other preferences go through a switch: text preferences
 * need Value, toggles need IsEnabled, and a language variant also needs ScopeId. Each change
 * builds a new record with a with-expression, so a record already handed out keeps its old values.
 */
using System.Threading.Tasks;
using Mivatro.Application;

namespace Mivatro.Desktop;

/// <summary>
/// Settings store holding one immutable snapshot that each successful update replaces. Every call
/// is counted and the last one kept.
/// </summary>
internal sealed class MockSettingsService : ISettingsService
{
    /// <summary>
    /// Built by CreateSnapshot when the mock is created, so each instance starts from the same
    /// defaults and changes independently of other instances.
    /// </summary>
    private SettingsSnapshot _snapshot = CreateSnapshot();

    /// <summary>
    /// FailLoads makes GetAsync throw, whereas FailUpdates makes UpdateAsync return a failure
    /// result without throwing.
    /// </summary>
    internal bool FailLoads { get; set; }
    internal bool FailUpdates { get; set; }
    internal SettingsUpdate? LastUpdate { get; private set; }
    internal int UpdateCount { get; private set; }
    /// <summary>
    /// Reads the current field, so after a successful update it is the same record that GetAsync
    /// would return.
    /// </summary>
    internal SettingsSnapshot Snapshot => _snapshot;

    public Task<SettingsSnapshot> GetAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (FailLoads)
        {
            throw new InvalidOperationException("settings_load_failed");
        }

        // No copy is made, so two calls with no update in between return the same instance.
        return Task.FromResult(_snapshot);
    }

    public Task<SettingsUpdateResult> UpdateAsync(SettingsUpdate update, CancellationToken cancellationToken)
    {
        // The null check runs before the cancellation check, so a null update throws
        // ArgumentNullException even when the token is already cancelled.
        ArgumentNullException.ThrowIfNull(update);
        cancellationToken.ThrowIfCancellationRequested();
        // The update is recorded before the failure check, so rejected calls still show up in
        // LastUpdate and UpdateCount.
        LastUpdate = update;
        UpdateCount++;
        if (FailUpdates)
        {
            return Task.FromResult(SettingsUpdateResult.Failure("settings_update_failed"));
        }

        // The indicator position needs a name or number that parses to a defined member.
        // Enum.TryParse alone also accepts numbers outside the enum, so IsDefined rejects those.
        if (update.Preference == SettingsPreference.RecordingIndicatorPosition)
        {
            // The true argument makes name matching ignore case, so "bottom" selects Bottom.
            if (update.Value is null
                || !Enum.TryParse(update.Value, true, out RecordingIndicatorPosition position)
                || !Enum.IsDefined(position))
            {
                return Task.FromResult(SettingsUpdateResult.Failure("settings_invalid_recording_indicator_position"));
            }

            // Returns here, so a position update never reaches the general switch below.
            _snapshot = _snapshot with { RecordingIndicatorPosition = position };
            return Task.FromResult(SettingsUpdateResult.Success());
        }

        // An update with the wrong payload kind, such as a null value or missing IsEnabled, leaves
        // the snapshot unchanged yet still reports success.
        _snapshot = update.Preference switch
        {
            SettingsPreference.InterfaceLanguage when update.Value is not null
                => _snapshot with { InterfaceLanguageId = update.Value },
            SettingsPreference.SpokenLanguage when update.Value is not null
                => _snapshot with { SpokenLanguageId = update.Value },
            SettingsPreference.LanguageVariant when update.Value is not null && update.ScopeId is not null
                => _snapshot with { LanguageVariants = _snapshot.LanguageVariants.Select(group =>
                    group.LanguageId == update.ScopeId
                        ? group with { SelectedVariantId = update.Value }
                        : group).ToArray() },
            SettingsPreference.Microphone when update.Value is not null
                => _snapshot with { MicrophoneId = update.Value },
            SettingsPreference.InteractionSounds when update.IsEnabled is { } enabled
                => _snapshot with { InteractionSoundsEnabled = enabled },
            SettingsPreference.MuteDuringVoiceInput when update.IsEnabled is { } enabled
                => _snapshot with { MuteDuringVoiceInput = enabled },
            SettingsPreference.LaunchAtLogin when update.IsEnabled is { } enabled
                => _snapshot with { LaunchAtLogin = enabled },
            SettingsPreference.ShowInTaskbar when update.IsEnabled is { } enabled
                => _snapshot with { ShowInTaskbar = enabled },
            SettingsPreference.DevelopmentVoiceShortcutListening when update.IsEnabled is { } enabled
                => _snapshot with
                {
                    IsDevelopmentVoiceShortcutListeningEnabled = enabled
                },
            _ => _snapshot
        };

        // The switch has set a result by now. For example, ScopeId "pt" with Value "pt-BR" changes
        // only the pt group's selection from pt-PT to pt-BR. The value is not checked against that
        // group's options. A ScopeId that matches no group leaves every group unchanged, yet the
        // call still reports success.
        return Task.FromResult(SettingsUpdateResult.Success());
    }

    private static SettingsSnapshot CreateSnapshot()
    {
        var interfaceLanguages = new[]
        {
            new SettingsOption("system", "Follow System"),
            new SettingsOption("en-US", "English (United States)"),
            new SettingsOption("zh-CN", "Simplified Chinese (Mainland China)"),
            new SettingsOption("de-DE", "Deutsch (Deutschland)"),
            new SettingsOption("ja-JP", "日本語 (日本)"),
            new SettingsOption("ar-SA", "العربية (المملكة العربية السعودية)")
        };
        // Chosen from the interface options above. GetAsync reports this as the starting selection
        // until an update replaces it.
        string interfaceLanguageId = "zh-CN";
        var spokenLanguages = new List<SettingsOption> { new("auto", "Auto Detect") };
        // "auto" is always listed first, ahead of the catalog's selectable languages.
        spokenLanguages.AddRange(VoiceInputLanguageCatalog.SelectableInputLanguages
            .Select(language => new SettingsOption(language.Id, language.EnglishName)));
        // Matches the "auto" option added to the list just above.
        string spokenLanguageId = "auto";
        var microphones = new[]
        {
            new SettingsOption("system", "System Default"),
            new SettingsOption("built-in", "Built-in Microphone"),
            new SettingsOption("usb", "USB Microphone")
        };
        // Matches the first microphone option, "system".
        string microphoneId = "system";
        // Each group's selected Id appears among its own options, though not always first: Spanish
        // selects es-MX and Portuguese selects pt-PT, which is listed second.
        LanguageVariantGroup[] variants =
        [
            Variant("en", "English", "en-US", ("en-US", "English (United States)"), ("en-GB", "English (United Kingdom)"), ("en-AU", "English (Australia)"), ("en-CA", "English (Canada)")),
            Variant("zh", "Chinese", "zh-CN", ("zh-CN", "Simplified Chinese (Mainland China)"), ("zh-HK", "Traditional Chinese (Hong Kong)"), ("zh-TW", "Traditional Chinese (Taiwan)")),
            Variant("es", "Spanish", "es-MX", ("es-MX", "Spanish (Mexico)"), ("es-ES", "Spanish (Spain)")),
            Variant("pt", "Portuguese", "pt-PT", ("pt-BR", "Portuguese (Brazil)"), ("pt-PT", "Portuguese (Portugal)")),
            Variant("fr", "French", "fr-FR", ("fr-FR", "French (France)"), ("fr-CA", "French (Canada)")),
            Variant("de", "German", "de-DE", ("de-DE", "German (Germany)"), ("de-AT", "German (Austria)"), ("de-CH", "German (Switzerland)")),
            Variant("ar", "Arabic", "ar-SA", ("ar-SA", "Arabic (Saudi Arabia)"), ("ar-EG", "Arabic (Egypt)"), ("ar-AE", "Arabic (United Arab Emirates)"))
        ];

        // The positional arguments must follow the SettingsSnapshot constructor order. The four
        // trues in a row are easy to misassign.
        RecordingIndicatorPosition position = RecordingIndicatorPosition.Bottom;
        // The indicator starts at Bottom. After that it can change only through the validated
        // branch in UpdateAsync, whereas the boolean preferences change through the switch.
        return new SettingsSnapshot(
            interfaceLanguages,
            interfaceLanguageId,
            spokenLanguages,
            spokenLanguageId,
            variants,
            microphones,
            microphoneId,
            true,
            true,
            true,
            true,
            position,
            new SettingsCapabilities(true, true, true, true, true, true, true),
            DevelopmentVoiceShortcutListeningSettings.IsAvailable,
            false,
            4);
    }

    /// <summary>
    /// The selected Id is passed in as given and is not checked against the options.
    /// </summary>
    private static LanguageVariantGroup Variant(
        string languageId,
        string languageName,
        string selectedVariantId,
        params (string Id, string Name)[] variants)
    {
        // The options keep the order of the tuples as passed, so their listing order does not
        // depend on which Id is selected.
        return new LanguageVariantGroup(
            languageId,
            languageName,
            variants.Select(variant => new SettingsOption(variant.Id, variant.Name)).ToArray(),
            selectedVariantId);
    }
}
