using System.Collections.ObjectModel;

namespace Mivatro.Application;

/// <summary>
/// Diagnostic note codes of one attempt; each added note is also handed to Record.
/// </summary>
internal sealed class DiagnosticNotes : Collection<string>
{
    internal Action<string>? Record { get; set; }

    protected override void InsertItem(int index, string item)
    {
        base.InsertItem(index, item);
        Record?.Invoke(item);
    }
}
