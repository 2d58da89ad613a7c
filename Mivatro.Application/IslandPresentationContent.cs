/*
 * Immutable data records for a date-ranged usage-count response and for the content an island view
 * presents. Each island content record fixes its mode through the base constructor, so a consumer
 * can switch on Mode or on the concrete type.
 */
using System.Collections.Immutable;

namespace Mivatro.Application;

public sealed record HomeUsageRecord(string Date, long UsageCount);

public sealed record HomeUsageRecordsResponse(
    string From,
    string To,
    HomeUsageRecordsSummary Summary,
    IReadOnlyList<HomeUsageRecord> Records
);

/// <summary>
/// Every derived record below passes a fixed mode, so Mode cannot disagree with the concrete type.
/// </summary>
public abstract record IslandPresentationContent(IslandPresentationMode Mode);

/// <summary>
/// ShowsFinishControl defaults to false when omitted.
/// </summary>
public sealed record IslandListeningContent(
    double NormalizedVoiceLevel,
    bool ShowsFinishControl = false)
    : IslandPresentationContent(IslandPresentationMode.Listening);

public sealed record IslandRecordingTranscriptContent(
    string PreviewText,
    double NormalizedVoiceLevel,
    bool ShowsFinishControl = false)
    : IslandPresentationContent(IslandPresentationMode.RecordingTranscript);

/// <summary>
/// With no argument, Stage is Rewriting.
/// </summary>
public sealed record IslandProcessingContent(
    IslandProcessingStage Stage = IslandProcessingStage.Rewriting)
    : IslandPresentationContent(IslandPresentationMode.Processing);

public sealed record IslandCompletedContent()
    : IslandPresentationContent(IslandPresentationMode.Completed);

public sealed record IslandCancellationRecoveryContent(
    string PreviewText)
    : IslandPresentationContent(IslandPresentationMode.CancellationRecovery);
