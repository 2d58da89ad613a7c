namespace Mivatro.Infrastructure;

public sealed partial record LocalDiagnosticRecord
{
    /// <summary>Schema written by this build; context content needs v9.</summary>
    public const int CurrentSchema = 9;
}
