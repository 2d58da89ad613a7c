/*
 * Two immutable records with value equality: a command carrying identity, generation, revision,
 * sequence and tick counters plus a gesture and action, and an acknowledgement repeating most of
 * those fields with a text outcome.
 */
using System;
using System.Text.Json.Serialization;

namespace Mivatro.Windows.KeyboardProtocol;

/// <summary>
/// Under System.Text.Json, JSON missing GestureKind or Action fails to deserialize rather than
/// defaulting the enum.
/// </summary>
public sealed record KeyboardHelperRuntimeCommand(
    long HelperInstanceGeneration,
    long EngineEpoch,
    long KeyboardRevision,
    long ControlRevision,
    Guid ConsumerId,
    long ConsumerGeneration,
    long RuntimeRevision,
    Guid CommandId,
    long CommandSequence,
    Guid GestureId,
    [property: JsonRequired] KeyboardHelperGestureKind GestureKind,
    [property: JsonRequired] KeyboardHelperRuntimeAction Action,
    long EmittedAtMonotonicTicks,
    long DeadlineMonotonicTicks,
    long LastAppliedCommandSequence,
    Guid? ProvisionalCommandId,
    long? ProvisionalCommandSequence);

/// <summary>
/// Outcome is a plain string, so this type enforces no fixed set of values.
/// </summary>
public sealed record KeyboardHelperRuntimeAcknowledgement(
    Guid CommandId,
    long CommandSequence,
    string Outcome,
    long ConsumerGeneration,
    long RuntimeRevision,
    long LastAppliedCommandSequence,
    long HelperInstanceGeneration,
    long EngineEpoch,
    long KeyboardRevision,
    long ControlRevision,
    Guid GestureId);
