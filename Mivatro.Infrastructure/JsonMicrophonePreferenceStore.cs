/*
 * Stores a microphone choice, either the system default or one endpoint id, as a "microphone"
 * object inside a JSON settings document reached through ISettingsStore. Loading and saving both
 * run inside the store's UpdateAsync callback, which edits the document and returns a flag. Both
 * check stored data with TryParseSelection. LoadAsync falls back to the system default and
 * rewrites unreadable data. SaveAsync overwrites the object and maps store results to preference
 * failure codes.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

public sealed class JsonMicrophonePreferenceStore : IMicrophonePreferenceStore
{
    /// <summary>
    /// Stored shape: "microphone" holds "selection_kind" ("system_default" or "endpoint") and
    /// "endpoint_id" (JSON null, or a non-blank string for endpoints).
    /// </summary>
    private const string MicrophonePropertyName = "microphone";
    private const string SelectionKindPropertyName = "selection_kind";
    private const string EndpointIdPropertyName = "endpoint_id";
    private const string SystemDefaultSelection = "system_default";
    private const string EndpointSelection = "endpoint";

    private readonly ISettingsStore _settingsStore;

    public JsonMicrophonePreferenceStore()
        : this(new JsonSettingsStore())
    {
    }

    public JsonMicrophonePreferenceStore(string settingsFilePath)
        : this(new JsonSettingsStore(settingsFilePath))
    {
    }

    public JsonMicrophonePreferenceStore(ISettingsStore settingsStore)
    {
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
    }

    public async Task<MicrophoneSelection> LoadAsync(CancellationToken cancellationToken)
    {
        // The callback assigns this captured variable, and it is read only after UpdateAsync
        // completes.
        var selection = MicrophoneSelection.SystemDefault();

        await _settingsStore.UpdateAsync(
                expectedDocumentRevision: null,
                SettingsSection.Microphone,
                document =>
                {
                    // A missing property is not written back; the default is returned and the
                    // callback reports no change.
                    if (!document.TryGetPropertyValue(MicrophonePropertyName, out var node))
                    {
                        selection = MicrophoneSelection.SystemDefault();
                        return false;
                    }

                    // On success TryParseSelection has already set selection, so the stored value
                    // is left as is.
                    if (TryParseSelection(node, out selection))
                    {
                        return false;
                    }

                    selection = MicrophoneSelection.SystemDefault();
                    // An existing object is reused, so its other properties survive; a node that
                    // is not an object is replaced. For example,
                    // {"selection_kind":"endpoint","endpoint_id":" "} becomes system_default with
                    // a null endpoint_id.
                    var repairedNode = node as JsonObject ?? new JsonObject();
                    repairedNode[SelectionKindPropertyName] = SystemDefaultSelection;
                    // Written as explicit JSON null because TryParseSelection rejects an object
                    // with no endpoint_id property.
                    repairedNode[EndpointIdPropertyName] = null;
                    document[MicrophonePropertyName] = repairedNode;
                    return true;
                },
                cancellationToken)
            .ConfigureAwait(false);

        return selection;
    }

    public async Task<MicrophonePreferenceWriteResult> SaveAsync(
        MicrophoneSelection selection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(selection);

        // Inconsistent selections are rejected here, before the settings store is touched.
        if (!TryGetSerializedSelection(selection, out var selectionKind, out var endpointId))
        {
            return MicrophonePreferenceWriteResult.Failed(PreferenceWriteFailureCode.SerializationFailed);
        }

        var result = await _settingsStore.UpdateAsync(
                expectedDocumentRevision: null,
                SettingsSection.Microphone,
                document =>
                {
                    // True only when a "microphone" property existed but failed to parse; a
                    // missing or valid node gives false, although the node is overwritten in every
                    // case.
                    var repairedCorruptData = document.TryGetPropertyValue(MicrophonePropertyName, out var node)
                        && !TryParseSelection(node, out _);
                    var selectionNode = node as JsonObject ?? new JsonObject();
                    selectionNode[SelectionKindPropertyName] = selectionKind;
                    selectionNode[EndpointIdPropertyName] = endpointId;
                    document[MicrophonePropertyName] = selectionNode;
                    return repairedCorruptData;
                },
                cancellationToken)
            .ConfigureAwait(false);

        // Any result kind other than Committed is reported as a failure.
        return result.Kind == SettingsWriteResultKind.Committed
            ? MicrophonePreferenceWriteResult.Written()
            : MicrophonePreferenceWriteResult.Failed(MapFailure(result));
    }

    private static bool TryParseSelection(JsonNode? node, out MicrophoneSelection selection)
    {
        selection = MicrophoneSelection.SystemDefault();
        // Parsing needs an object with a string selection_kind and an endpoint_id property
        // present, even if its value is null.
        if (node is not JsonObject selectionObject
            || selectionObject[SelectionKindPropertyName] is not JsonValue selectionKindValue
            || !selectionKindValue.TryGetValue<string>(out var selectionKind)
            || !selectionObject.TryGetPropertyValue(EndpointIdPropertyName, out var endpointIdNode))
        {
            return false;
        }

        switch (selectionKind)
        {
            case SystemDefaultSelection:
                // TryGetPropertyValue yields null for a JSON null value, so system_default accepts
                // only a null endpoint_id.
                if (endpointIdNode is not null)
                {
                    return false;
                }

                selection = MicrophoneSelection.SystemDefault();
                return true;
            case EndpointSelection:
                // A blank or whitespace-only id such as "  " is treated as corrupt.
                if (endpointIdNode is not JsonValue endpointIdValue
                    || !endpointIdValue.TryGetValue<string>(out var endpointId)
                    || string.IsNullOrWhiteSpace(endpointId))
                {
                    return false;
                }

                selection = MicrophoneSelection.Endpoint(endpointId);
                return true;
            default:
                return false;
        }
    }

    private static bool TryGetSerializedSelection(
        MicrophoneSelection selection,
        out string selectionKind,
        out string? endpointId)
    {
        switch (selection.Kind)
        {
            // The when guards send a SystemDefault carrying an id, or an Endpoint with a blank id,
            // to the failing default branch.
            case MicrophoneSelectionKind.SystemDefault when selection.EndpointId is null:
                selectionKind = SystemDefaultSelection;
                endpointId = null;
                return true;
            case MicrophoneSelectionKind.Endpoint when !string.IsNullOrWhiteSpace(selection.EndpointId):
                selectionKind = EndpointSelection;
                endpointId = selection.EndpointId;
                return true;
            default:
                selectionKind = string.Empty;
                endpointId = null;
                return false;
        }
    }

    private static PreferenceWriteFailureCode MapFailure(SettingsWriteResult result)
    {
        // Store failure codes not listed here map to Unknown.
        return result.FailureCode switch
        {
            SettingsWriteFailureCode.SerializationFailed => PreferenceWriteFailureCode.SerializationFailed,
            SettingsWriteFailureCode.AtomicReplaceFailed => PreferenceWriteFailureCode.AtomicReplaceFailed,
            SettingsWriteFailureCode.UnexpectedStorageFailure => PreferenceWriteFailureCode.UnexpectedStorageFailure,
            _ => PreferenceWriteFailureCode.Unknown,
        };
    }
}
