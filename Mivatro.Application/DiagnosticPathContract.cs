/*
 * Declares, per diagnostic feature, its allowed stages, success requirements and causal edges
 * between stages. Each edge decides through MatchesAfter whether an event satisfies its later
 * stage.
 */
namespace Mivatro.Application;

/// <summary>診断機能の必須段階、成立に要る段階、段階の因果辺。</summary>
public sealed record DiagnosticPathContract(
    DiagnosticFeature Feature,
    DiagnosticStage[] AllowedStages,
    DiagnosticStage[] SuccessRequirements,
    DiagnosticCausalEdge[] CausalEdges);

public sealed record DiagnosticCausalEdge(
    DiagnosticStage Before,
    DiagnosticStage After,
    DiagnosticCausalBoundary Boundary = DiagnosticCausalBoundary.Completion,
    bool MatchGeneration = false,
    bool ExemptFromCloseAttempt = false)
{
    /// <summary>後段の事象か。完了は常に一致し、EntryOrSuccess 境界では入口とスキップも一致とみなす。</summary>
    public bool MatchesAfter(LocalDiagnosticEvent value)
    {
        if (value.Stage != After)
        {
            return false;
        }

        // Once the stage matches, a completed event satisfies any edge; under EntryOrSuccess an
        // entered or skipped event also counts, and otherwise those kinds fail.
        if (value.Kind == DiagnosticKind.Completed)
        {
            return true;
        }

        return Boundary == DiagnosticCausalBoundary.EntryOrSuccess &&
               value.Kind is DiagnosticKind.Entered or DiagnosticKind.Skipped;
    }
}
