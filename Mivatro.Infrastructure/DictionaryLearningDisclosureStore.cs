using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

/// <summary>
/// Each account's answer to the dictionary-learning disclosure, for the disclosure revision it
/// answered, kept in the settings document under a hash of the user id.
/// </summary>
public sealed class DictionaryLearningDisclosureStore(ISettingsStore settingsStore) : IDictionaryLearningDisclosureStore
{
    private const string DisclosuresPropertyName = "dictionary_learning_disclosures";

    private readonly ISettingsStore _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));

    public async Task<DictionaryLearningDisclosureStatus> GetAsync(
        AuthenticationAccountBinding account, string revision, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(account);
        // Works on a copy, so lookups leave the loaded document untouched.
        var document = (await _settingsStore.LoadAsync(cancellationToken).ConfigureAwait(false)).CreateDocumentCopy();
        // An answer counts only for the asked revision; an older revision, a non-string revision
        // or an unknown decision reads as unanswered, with a null revision.
        if (document[DisclosuresPropertyName]?[AccountKey(account)] is JsonObject entry
            && entry["revision"]?.GetValueKind() == System.Text.Json.JsonValueKind.String
            && (string?)entry["revision"] == revision
            && entry["decision"] is JsonValue decision
            && decision.TryGetValue(out string? name)
            && Enum.TryParse<DictionaryLearningDisclosureDecision>(name, out var stored))
            return new DictionaryLearningDisclosureStatus(
                stored == DictionaryLearningDisclosureDecision.Confirmed, stored == DictionaryLearningDisclosureDecision.Later, revision);
        return new DictionaryLearningDisclosureStatus(false, false, null);
    }

    public async Task<bool> SaveDecisionAsync(
        AuthenticationAccountBinding account, string revision, DictionaryLearningDisclosureDecision decision,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentException.ThrowIfNullOrWhiteSpace(revision);
        var result = await _settingsStore.UpdateAsync(null, SettingsSection.Settings, document =>
        {
            var disclosures = document[DisclosuresPropertyName] as JsonObject;
            // True only when a non-object value sits under the key and is replaced here; that flag
            // is what the callback returns.
            var repair = disclosures is null && document[DisclosuresPropertyName] is not null;
            if (disclosures is null) document[DisclosuresPropertyName] = disclosures = new JsonObject();
            // A new answer replaces the account's earlier one, whatever revision it was for.
            disclosures[AccountKey(account)] = new JsonObject { ["revision"] = revision, ["decision"] = decision.ToString() };
            return repair;
        }, cancellationToken).ConfigureAwait(false);
        // Any result other than Committed reports false.
        return result.Kind == SettingsWriteResultKind.Committed;
    }

    /// <summary>
    /// The key is 64 lowercase hex characters of SHA-256 over the UTF-8 user id, so the raw id is
    /// never written.
    /// </summary>
    private static string AccountKey(AuthenticationAccountBinding account) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account.UserId))).ToLowerInvariant();
}
