/*
 * Persists one boolean flag under the community_welcome_shown key of the settings document. All
 * reads and writes pass through a one-slot semaphore, one at a time. Reads load a snapshot copy
 * and treat a missing or non-boolean value as false. Writes run a mutation callback through the
 * settings store's UpdateAsync and throw unless the result is Committed.
 */
using System.Text.Json.Nodes;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

public sealed class JsonCommunityWelcomeStateStore(ISettingsStore settingsStore) : ICommunityWelcomeStateStore
{
    private const string WelcomeShownPropertyName = "community_welcome_shown";

    private readonly ISettingsStore _settingsStore = settingsStore
        ?? throw new ArgumentNullException(nameof(settingsStore));
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<bool> IsShownAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var snapshot = await _settingsStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            var document = snapshot.CreateDocumentCopy();
            // A missing key yields null, so TryGetBoolean fails and the result is false; a stored
            // JSON false also gives false.
            return TryGetBoolean(document[WelcomeShownPropertyName], out var isShown) && isShown;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SetShownAsync(bool isShown, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var result = await _settingsStore.UpdateAsync(
                    expectedDocumentRevision: null,
                    section: SettingsSection.Settings,
                    mutate: document =>
                    {
                        var hadWelcomeState = document.TryGetPropertyValue(WelcomeShownPropertyName, out var existingValue);
                        // When the stored boolean already equals isShown, the callback returns
                        // false before touching the document.
                        if (TryGetBoolean(existingValue, out var currentIsShown) && currentIsShown == isShown)
                            return false;

                        document[WelcomeShownPropertyName] = JsonValue.Create(isShown);
                        // existingValue still holds the old node here. The result is true only
                        // when the key existed with a non-boolean value, such as a string, that
                        // this assignment replaced; a newly added key gives false.
                        return hadWelcomeState && !TryGetBoolean(existingValue, out _);
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            if (result.Kind is not SettingsWriteResultKind.Committed)
                throw new InvalidOperationException($"Unable to persist the community welcome state: {result.Kind}.");
        }
        finally
        {
            _gate.Release();
        }
    }

    private static bool TryGetBoolean(JsonNode node, out bool value)
    {
        value = false;
        // value is set to false first, so callers get false when node is null, not a JsonValue, or
        // holds a number or string.
        return node is JsonValue jsonValue && jsonValue.TryGetValue(out value);
    }
}
