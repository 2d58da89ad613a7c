using System;

namespace Mivatro.Windows.KeyboardProtocol;

/// <summary>Exact helper-to-core acknowledgement correlating one 014 control observation.</summary>
public sealed record KeyboardHelperControlAppliedAcknowledgement(
    long HelperInstanceGeneration,
    long ControlRevision,
    long EngineEpoch,
    long KeyboardRevision,
    long ConsumerGeneration,
    long RuntimeRevision,
    long LastAppliedCommandSequence,
    string PhysicalStateDigest,
    long CleanupBarrier);

/// <summary>Fresh helper-instance resynchronization request/response values.</summary>
public sealed record KeyboardHelperResyncRequest(
    long HelperInstanceGeneration,
    long ConsumerGeneration,
    Guid? ProvisionalCommandId,
    long? ProvisionalCommandSequence,
    long LastAppliedCommandSequence);

/// <summary>Bounded helper-owned snapshot returned after fresh helper resynchronization.</summary>
public sealed record KeyboardHelperResyncSnapshot(
    long HelperInstanceGeneration,
    long EngineEpoch,
    long KeyboardRevision,
    long ConsumerGeneration,
    long ControlRevision,
    long RuntimeRevision,
    long LastAppliedCommandSequence,
    Guid? ProvisionalCommandId,
    long? ProvisionalCommandSequence,
    string Outcome,
    bool OutcomeKnown,
    bool GenerationValid);
