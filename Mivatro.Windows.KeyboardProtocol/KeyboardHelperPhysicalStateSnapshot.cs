/*
 * Defines two immutable data records with no behaviour of their own: a snapshot of a keyboard
 * helper's physical state and a fault report.
 */
using System.Diagnostics.Tracing;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using Mivatro.Domain;

namespace Mivatro.Windows.KeyboardProtocol;

/// <summary>
/// Record equality compares DownVirtualKeys by array reference, so two snapshots with the same key
/// values are unequal unless they share one array instance.
/// </summary>
public sealed record KeyboardHelperPhysicalStateSnapshot(
    long HelperInstanceGeneration,
    long ControlRevision,
    long EngineEpoch,
    long KeyboardRevision,
    long ConsumerGeneration,
    long RuntimeRevision,
    long LastAppliedCommandSequence,
    string PhysicalStateDigest,
    int[] DownVirtualKeys,
    long CleanupBarrier,
    bool BaselineOnly);

public sealed record KeyboardHelperFault(
    string Code,
    string Message,
    bool Fatal);
