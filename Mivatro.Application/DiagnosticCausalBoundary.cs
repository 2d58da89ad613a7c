/*
 * Two boundary kinds; Completion is 0 and so the default value.
 */
namespace Mivatro.Application;

public enum DiagnosticCausalBoundary
{
    Completion,
    EntryOrSuccess
}
