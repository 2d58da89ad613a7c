/*
 * Three records capture one operation's history at successive points, each keyed by a
 * VoiceOperationIdentity: admission with creation time and language preference, terminal with
 * outcome and time, and closure with cleanup completion time. Every constructor converts its
 * timestamp to offset zero, and each explicit Deconstruct returns exactly the constructor
 * parameters.
 */
namespace Mivatro.Application;

public sealed record VoiceAttemptHistoryAdmission
{
    public VoiceAttemptHistoryAdmission(
        VoiceOperationIdentity Operation,
        DateTimeOffset CreatedAtUtc,
        VoiceLanguagePreferenceSnapshot LanguagePreference)
    {
        this.Operation = Operation;
        // The instant is kept but the offset is rewritten, so 10:00+02:00 is stored as
        // 08:00+00:00; assigning CreatedAtUtc through its init accessor, as in a with expression,
        // does not apply this conversion.
        this.CreatedAtUtc = CreatedAtUtc.ToUniversalTime();
        this.LanguagePreference = LanguagePreference
            ?? throw new ArgumentNullException(nameof(LanguagePreference));
    }

    public VoiceOperationIdentity Operation { get; init; }

    /// <summary>
    /// Set only through an initializer because it is not a constructor parameter, so Deconstruct
    /// leaves it out and it stays null unless assigned.
    /// </summary>
    public string? SessionId { get; init; }

    public DateTimeOffset CreatedAtUtc { get; init; }

    public VoiceLanguagePreferenceSnapshot LanguagePreference { get; init; }

    public void Deconstruct(
        out VoiceOperationIdentity Operation,
        out DateTimeOffset CreatedAtUtc,
        out VoiceLanguagePreferenceSnapshot LanguagePreference)
    {
        Operation = this.Operation;
        CreatedAtUtc = this.CreatedAtUtc;
        LanguagePreference = this.LanguagePreference;
    }
}

public sealed record VoiceAttemptHistoryTerminal
{
    public VoiceAttemptHistoryTerminal(
        VoiceOperationIdentity Operation,
        VoiceAttemptOutcome Outcome,
        DateTimeOffset TerminalAtUtc)
    {
        this.Operation = Operation;
        // A null outcome makes the constructor throw ArgumentNullException.
        this.Outcome = Outcome ?? throw new ArgumentNullException(nameof(Outcome));
        this.TerminalAtUtc = TerminalAtUtc.ToUniversalTime();
    }

    public VoiceOperationIdentity Operation { get; init; }

    public VoiceAttemptOutcome Outcome { get; init; }

    public DateTimeOffset TerminalAtUtc { get; init; }

    public void Deconstruct(
        out VoiceOperationIdentity Operation,
        out VoiceAttemptOutcome Outcome,
        out DateTimeOffset TerminalAtUtc)
    {
        Operation = this.Operation;
        Outcome = this.Outcome;
        TerminalAtUtc = this.TerminalAtUtc;
    }
}

public sealed record VoiceAttemptHistoryClosure
{
    public VoiceAttemptHistoryClosure(VoiceOperationIdentity Operation, DateTimeOffset CleanupCompletedAtUtc)
    {
        this.Operation = Operation;
        this.CleanupCompletedAtUtc = CleanupCompletedAtUtc.ToUniversalTime();
    }

    public VoiceOperationIdentity Operation { get; init; }

    public DateTimeOffset CleanupCompletedAtUtc { get; init; }

    public void Deconstruct(out VoiceOperationIdentity Operation, out DateTimeOffset CleanupCompletedAtUtc)
    {
        Operation = this.Operation;
        CleanupCompletedAtUtc = this.CleanupCompletedAtUtc;
    }
}
