/*
 * A fixed list of temporary UI mock service types, each recorded with the capability it covers,
 * the pages that use it, and stage labels for its replacement and deletion.
 */
using Mivatro.Application;

namespace Mivatro.Desktop;

/// <summary>
/// Pages holds display names of UI areas, and the two stage fields are free-text labels, not values
/// checked by code.
/// </summary>
internal sealed record UiMockRegistration(
    Type MockType,
    string Capability,
    IReadOnlyList<string> Pages,
    string ReplacementStage,
    bool ReleaseTemporarilyAllowed,
    string DeletionStage);

/// <summary>
/// All is built once by the static initializer as a read-only list of four registrations, and each
/// one currently allows temporary release.
/// </summary>
internal static class UiMockRegistry
{
    /// <summary>
    /// Owns temporary UI mock lifetime notes. New mock types must be added here together with
    /// their page/action list, replacement stage, release limit, and removal stage.
    /// </summary>
    internal static IReadOnlyList<UiMockRegistration> All { get; } =
    [
        new(
            typeof(MockHistoryService),
            "History pages, search, retry, copy/download intents, deletion, and retention",
            ["History"],
            ReplacementStage: "Stage 8",
            ReleaseTemporarilyAllowed: true,
            DeletionStage: "Stage 8"),
        new(
            typeof(MockDictionaryService),
            "Dictionary source pages, search, pagination, and Add/Edit/Delete results",
            ["Dictionary"],
            ReplacementStage: "Stage 9",
            ReleaseTemporarilyAllowed: true,
            DeletionStage: "Stage 9"),
        new(
            typeof(MockMembershipService),
            "Account, membership, redeem, invite, and hosted checkout intents",
            ["Sidebar", "Account", "Redeem", "Upgrade"],
            ReplacementStage: "Stage 11",
            ReleaseTemporarilyAllowed: true,
            DeletionStage: "Stage 11"),
        new(
            typeof(MockExternalNavigationService),
            "Mobile store link intents",
            ["Mobile Download"],
            ReplacementStage: "Stage 11",
            ReleaseTemporarilyAllowed: true,
            DeletionStage: "Stage 11")
    ];
}
