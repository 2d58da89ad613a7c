/*
 * Frames keyboard helper messages on a stream as a four-byte little-endian length followed by a
 * UTF-8 JSON body. WriteAsync serializes, bounds-checks the length, then writes header, body and a
 * flush. ReadAsync reverses those steps and checks the envelope: protocol version, a defined Type
 * and a non-null Payload. The payload stays untyped until DeserializePayload converts it to a
 * concrete type and runs the per-type range checks in ValidatePayload. Create stamps the current
 * protocol version so that ReadAsync on the other end accepts the message.
 */
using System.Text.Json;
using Mivatro.Domain.Keyboard;

namespace Mivatro.Windows.KeyboardProtocol;

public static class KeyboardHelperProtocolCodec
{
    /// <summary>
    /// Every serialize and deserialize call here shares these options, so both ends use the same
    /// web defaults: camelCase names and case-insensitive property matching. Unindented output
    /// keeps frames small.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web)
        {
            WriteIndented = false
        };

    public static async ValueTask WriteAsync(
        Stream stream,
        KeyboardHelperMessage message,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(message);
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions);
        // The bound is checked before any byte is written, so a message that is too large leaves
        // the stream untouched. It is the same bound ReadAsync enforces, so a frame that passes
        // here also passes the reader's length check.
        if (payload.Length is <= 0 or > KeyboardHelperProtocolVersion.MaxMessageLength)
        {
            throw new InvalidDataException("Keyboard helper message length is invalid.");
        }
        // Example: a 300-byte body (0x012C) gives the header bytes 2C 01 00 00.
        byte[] header = new byte[sizeof(int)];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(
            header,
            payload.Length);
        // The header has to go out before the body. The flush pushes buffered bytes so the peer
        // receives the whole frame without waiting for later writes.
        await WriteAllAsync(stream, header, cancellationToken).ConfigureAwait(false);
        await WriteAllAsync(stream, payload, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null only when the stream ends exactly at a frame boundary, before any header byte.
    /// A header cut off partway throws EndOfStreamException from ReadExactAsync.
    /// </summary>
    public static async ValueTask<KeyboardHelperMessage?> ReadAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        byte[] header = new byte[sizeof(int)];
        if (!await ReadExactAsync(stream, header, cancellationToken)
                .ConfigureAwait(false))
        {
            return null;
        }

        int length = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header);
        // A header with its high bit set reads as negative, for example FF FF FF FF gives -1. The
        // <= 0 test rejects such values together with zero and oversized lengths.
        if (length is <= 0 or > KeyboardHelperProtocolVersion.MaxMessageLength)
        {
            throw new InvalidDataException("Keyboard helper message length is invalid.");
        }
        // The buffer is allocated only after the bounds check, so a corrupt header cannot request
        // more than MaxMessageLength bytes.
        byte[] payload = new byte[length];
        // False here means the stream ended right after the header with no body bytes. A body that
        // stops partway throws from inside ReadExactAsync instead.
        if (!await ReadExactAsync(stream, payload, cancellationToken).ConfigureAwait(false))
        {
            throw new EndOfStreamException("Keyboard helper message was truncated.");
        }

        KeyboardHelperMessage? message =
            JsonSerializer.Deserialize<KeyboardHelperMessage>(payload, JsonOptions);
        // A literal JSON null, a version mismatch, a Type value outside the enum and a missing
        // payload all reject the frame with the same exception.
        if (message is null ||
            message.ProtocolVersion != KeyboardHelperProtocolVersion.Current ||
            !Enum.IsDefined(message.Type) ||
            message.Payload is null)
        {
            throw new InvalidDataException("Keyboard helper protocol version is unsupported.");
        }
        return message;
    }

    /// <summary>
    /// Converts the untyped Payload to T by serializing it back to JSON and parsing it as T. The
    /// code does not check that T matches message.Type, so the caller must pick the right type. A
    /// JSON null result throws, and the result is then checked by ValidatePayload.
    /// </summary>
    public static T DeserializePayload<T>(KeyboardHelperMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (message.Payload is null)
        {
            throw new InvalidDataException("Keyboard helper message payload is missing.");
        }
        byte[] payloadBytes = JsonSerializer.SerializeToUtf8Bytes(
            message.Payload,
            JsonOptions);
        T payload = JsonSerializer.Deserialize<T>(payloadBytes, JsonOptions) is { } value
            ? value
            : throw new InvalidDataException("Keyboard helper message payload is malformed.");
        // Only the types listed in ValidatePayload are range-checked. Any other T is returned as
        // parsed.
        ValidatePayload(payload);
        return payload;
    }

    public static KeyboardHelperMessage Create(
        KeyboardHelperMessageType type,
        object payload) =>
        new(KeyboardHelperProtocolVersion.Current, type, payload);

    /// <summary>
    /// Loops because Stream.ReadAsync may return fewer bytes than asked for. Example: for a 4-byte
    /// header, a read of 2 bytes followed by a read of 0 leaves offset at 2, which throws. A read
    /// of 0 before any byte arrives returns false.
    /// </summary>
    private static async ValueTask<bool> ReadExactAsync(
        Stream stream,
        Memory<byte> destination,
        CancellationToken cancellationToken)
    {
        int offset = 0;
        while (offset < destination.Length)
        {
            int read = await stream.ReadAsync(
                    destination[offset..],
                    cancellationToken)
                .ConfigureAwait(false);
            if (read == 0)
            {
                return offset == 0
                    ? false
                    : throw new EndOfStreamException(
                        "Keyboard helper message header was truncated.");
            }
            offset += read;
        }
        return true;
    }

    /// <summary>
    /// Stream.WriteAsync writes the whole buffer, so no loop is needed. An empty source skips the
    /// call.
    /// </summary>
    private static async ValueTask WriteAllAsync(
        Stream stream,
        ReadOnlyMemory<byte> source,
        CancellationToken cancellationToken)
    {
        if (source.IsEmpty)
        {
            return;
        }
        await stream.WriteAsync(source, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// For each message type, a guarded case that returns when every condition holds is followed by
    /// an unguarded case that throws. The guarded case must come first, or the throwing case would
    /// match every instance. Types with no case fall out of the switch without any check.
    /// </summary>
    private static void ValidatePayload<T>(T payload)
    {
        switch (payload)
        {
            case KeyboardHelperHello hello when
                hello.ProcessId > 0 &&
                !string.IsNullOrWhiteSpace(hello.ParentProcessId) &&
                !string.IsNullOrWhiteSpace(hello.Nonce) &&
                hello.HelperInstanceGeneration > 0:
                return;
            case KeyboardHelperHello:
                throw new InvalidDataException("Keyboard helper hello payload is invalid.");
            case KeyboardHelperHelloAck acknowledgement when
                acknowledgement.ProcessId > 0 &&
                !string.IsNullOrWhiteSpace(acknowledgement.Nonce) &&
                acknowledgement.EngineEpoch > 0 &&
                acknowledgement.ControlRevision > 0:
                return;
            case KeyboardHelperHelloAck:
                throw new InvalidDataException("Keyboard helper hello acknowledgement is invalid.");
            case KeyboardHelperPing ping when
                ping.RequestId > 0 &&
                ping.HelperInstanceGeneration > 0 &&
                ping.EngineEpoch > 0:
                return;
            case KeyboardHelperPing:
                throw new InvalidDataException("Keyboard helper ping payload is invalid.");
            case KeyboardHelperPong pong when
                pong.RequestId > 0 &&
                pong.HelperInstanceGeneration > 0 &&
                pong.EngineEpoch > 0:
                return;
            case KeyboardHelperPong:
                throw new InvalidDataException("Keyboard helper pong payload is invalid.");
            // A ConsumerGeneration of 0 allows an empty ConsumerId, but a positive generation
            // needs a non-empty one; for example, generation 3 with Guid.Empty is rejected.
            // SessionId and SessionGeneration must be both present or both absent, and the binding
            // must pass IsValidBindingPayload.
            case KeyboardHelperControlUpdate control when
                control.HelperInstanceGeneration > 0 &&
                control.EngineEpoch > 0 &&
                control.KeyboardRevision >= 0 &&
                control.ControlRevision > 0 &&
                control.ConsumerGeneration >= 0 &&
                (control.ConsumerGeneration <= 0 || control.ConsumerId != Guid.Empty) &&
                control.RuntimeRevision >= 0 &&
                Enum.IsDefined(typeof(VoiceShortcutTriggerMode), control.TriggerMode) &&
                Enum.IsDefined(typeof(KeyboardInteractionMode), control.Mode) &&
                control.SessionId.HasValue == control.SessionGeneration.HasValue &&
                IsValidBindingPayload(control.Binding):
                return;
            case KeyboardHelperControlUpdate:
                throw new InvalidDataException("Keyboard helper control update is invalid.");
            case KeyboardHelperSemanticEvent semantic when
                semantic.EngineEpoch > 0 &&
                semantic.KeyboardRevision >= 0 &&
                semantic.GestureId != Guid.Empty &&
                !string.IsNullOrWhiteSpace(semantic.Intent) &&
                semantic.ObservedAtMonotonicTicks >= 0:
                return;
            case KeyboardHelperSemanticEvent:
                throw new InvalidDataException("Keyboard helper semantic event is invalid.");
            // The Target pattern also rejects a null Target. The deadline must be strictly after
            // the observation and no further than OverlayDismissTimeout; for example, observed
            // 1000 with deadline 1000 fails.
            case KeyboardHelperOverlayDismissRequest request when
                request.RequestId != Guid.Empty &&
                request.GestureId != Guid.Empty &&
                request.Target is { RegistrationGeneration: > 0, PresentationGeneration: > 0 } &&
                request.HelperInstanceGeneration > 0 &&
                request.EngineEpoch > 0 &&
                request.KeyboardRevision >= 0 &&
                request.ConsumerId != Guid.Empty &&
                request.ConsumerGeneration > 0 &&
                request.RuntimePolicyGeneration >= 0 &&
                request.ObservedAtMonotonicTicks >= 0 &&
                request.DeadlineMonotonicTicks > request.ObservedAtMonotonicTicks &&
                request.DeadlineMonotonicTicks - request.ObservedAtMonotonicTicks <=
                    KeyboardMonotonicClock.OverlayDismissTimeout.Ticks:
                return;
            case KeyboardHelperOverlayDismissRequest:
                throw new InvalidDataException("Keyboard helper overlay dismissal is invalid.");
            // Reason must be a defined enum value other than None.
            case OverlayDismissRejection rejection when
                rejection.RequestId != Guid.Empty &&
                rejection.GestureId != Guid.Empty &&
                rejection.HelperInstanceGeneration > 0 &&
                Enum.IsDefined(rejection.Reason) &&
                rejection.Reason != KeyboardRejectionReason.None:
                return;
            case OverlayDismissRejection:
                throw new InvalidDataException("Keyboard helper overlay rejection is invalid.");
            case KeyboardHelperCaptureCandidate capture when
                capture.SessionId != Guid.Empty &&
                capture.SessionGeneration > 0 &&
                capture.EngineEpoch > 0 &&
                capture.ContextId != Guid.Empty &&
                capture.ControlId != Guid.Empty &&
                capture.StartingDocumentRevision >= 0 &&
                capture.StartingKeyboardRevision >= 0 &&
                capture.Modifiers is not null &&
                capture.ObservedAtMonotonicTicks >= 0 &&
                Enum.IsDefined(typeof(KeyboardInteractionMode), capture.Mode):
                return;
            case KeyboardHelperCaptureCandidate:
                throw new InvalidDataException("Keyboard helper capture candidate is invalid.");
            // Unlike a control update, a runtime candidate always needs a positive
            // ConsumerGeneration and a non-empty ConsumerId.
            case KeyboardHelperRuntimeCandidate candidate when
                candidate.HelperInstanceGeneration > 0 &&
                candidate.EngineEpoch > 0 &&
                candidate.KeyboardRevision >= 0 &&
                candidate.ControlRevision > 0 &&
                candidate.ConsumerGeneration > 0 &&
                candidate.ConsumerId != Guid.Empty &&
                candidate.RuntimeRevision >= 0 &&
                candidate.GestureId != Guid.Empty &&
                Enum.IsDefined(typeof(KeyboardHelperGestureKind), candidate.GestureKind) &&
                candidate.ObservedAtMonotonicTicks >= 0:
                return;
            case KeyboardHelperRuntimeCandidate:
                throw new InvalidDataException("Keyboard helper runtime candidate is invalid.");
            // ProvisionalCommandId and ProvisionalCommandSequence must both be present or both
            // absent. When present, the sequence must be at least 1.
            case KeyboardHelperResyncRequest request when
                request.HelperInstanceGeneration > 0 &&
                request.ConsumerGeneration >= 0 &&
                request.LastAppliedCommandSequence >= 0 &&
                request.ProvisionalCommandId.HasValue == request.ProvisionalCommandSequence.HasValue &&
                (!request.ProvisionalCommandSequence.HasValue ||
                 request.ProvisionalCommandSequence.GetValueOrDefault() > 0):
                return;
            case KeyboardHelperResyncRequest:
                throw new InvalidDataException("Keyboard helper resync request is invalid.");
            // Because && binds tighter than ||, the last group reads as: outcome unknown, or else
            // Outcome is non-blank and parses case-sensitively to
            // RuntimeKeyboardAcknowledgementOutcome. When OutcomeKnown is false, Outcome is not
            // examined.
            case KeyboardHelperResyncSnapshot snapshot when
                snapshot.HelperInstanceGeneration > 0 &&
                snapshot.EngineEpoch > 0 &&
                snapshot.KeyboardRevision >= 0 &&
                snapshot.ConsumerGeneration >= 0 &&
                snapshot.ControlRevision > 0 &&
                snapshot.RuntimeRevision >= 0 &&
                snapshot.LastAppliedCommandSequence >= 0 &&
                snapshot.ProvisionalCommandId.HasValue ==
                    snapshot.ProvisionalCommandSequence.HasValue &&
                (!snapshot.ProvisionalCommandSequence.HasValue ||
                 snapshot.ProvisionalCommandSequence.GetValueOrDefault() > 0) &&
                (!snapshot.OutcomeKnown ||
                 !string.IsNullOrWhiteSpace(snapshot.Outcome) &&
                 Enum.TryParse<RuntimeKeyboardAcknowledgementOutcome>(
                     snapshot.Outcome,
                     false,
                     out _)):
                return;
            case KeyboardHelperResyncSnapshot:
                throw new InvalidDataException("Keyboard helper resync snapshot is invalid.");
            case KeyboardHelperFault fault when
                !string.IsNullOrWhiteSpace(fault.Code) &&
                !string.IsNullOrWhiteSpace(fault.Message):
                return;
            case KeyboardHelperFault:
                throw new InvalidDataException("Keyboard helper fault is invalid.");
            // Here RuntimeRevision must be at least 1, where other messages allow 0. The deadline
            // must also be strictly later than EmittedAtMonotonicTicks.
            case KeyboardHelperRuntimeCommand command when
                command.HelperInstanceGeneration > 0 &&
                command.EngineEpoch > 0 &&
                command.KeyboardRevision >= 0 &&
                command.ControlRevision > 0 &&
                command.ConsumerId != Guid.Empty &&
                command.ConsumerGeneration > 0 &&
                command.RuntimeRevision > 0 &&
                command.CommandId != Guid.Empty &&
                command.CommandSequence > 0 &&
                command.GestureId != Guid.Empty &&
                command.DeadlineMonotonicTicks > command.EmittedAtMonotonicTicks &&
                Enum.IsDefined(command.GestureKind) &&
                Enum.IsDefined(command.Action) &&
                command.ProvisionalCommandId.HasValue == command.ProvisionalCommandSequence.HasValue &&
                (!command.ProvisionalCommandSequence.HasValue ||
                 command.ProvisionalCommandSequence.GetValueOrDefault() > 0):
                return;
            case KeyboardHelperRuntimeCommand:
                throw new InvalidDataException("Keyboard helper runtime command is invalid.");
            // Outcome must parse case-sensitively to RuntimeKeyboardAcknowledgementOutcome. The
            // IsNullOrWhiteSpace test runs first, so blank values are rejected before parsing.
            case KeyboardHelperRuntimeAcknowledgement acknowledgement when
                acknowledgement.CommandId != Guid.Empty &&
                acknowledgement.CommandSequence > 0 &&
                acknowledgement.ConsumerGeneration > 0 &&
                acknowledgement.RuntimeRevision >= 0 &&
                !string.IsNullOrWhiteSpace(acknowledgement.Outcome) &&
                acknowledgement.LastAppliedCommandSequence >= 0 &&
                acknowledgement.HelperInstanceGeneration > 0 &&
                acknowledgement.EngineEpoch > 0 &&
                acknowledgement.KeyboardRevision >= 0 &&
                acknowledgement.ControlRevision > 0 &&
                acknowledgement.GestureId != Guid.Empty &&
                Enum.TryParse<RuntimeKeyboardAcknowledgementOutcome>(
                    acknowledgement.Outcome,
                    false,
                    out _):
                return;
            case KeyboardHelperRuntimeAcknowledgement:
                throw new InvalidDataException("Keyboard helper runtime acknowledgement is invalid.");
            case KeyboardHelperControlAppliedAcknowledgement control when
                control.HelperInstanceGeneration > 0 &&
                control.ControlRevision > 0 &&
                control.EngineEpoch > 0 &&
                control.KeyboardRevision >= 0 &&
                control.ConsumerGeneration >= 0 &&
                control.RuntimeRevision >= 0 &&
                control.LastAppliedCommandSequence >= 0 &&
                !string.IsNullOrWhiteSpace(control.PhysicalStateDigest) &&
                control.CleanupBarrier >= 0:
                return;
            case KeyboardHelperControlAppliedAcknowledgement:
                throw new InvalidDataException("Keyboard helper control acknowledgement is invalid.");
            // This type uses the reverse pattern: one guarded case throws when any field is out of
            // range, and a valid snapshot falls out of the switch. DownVirtualKeys must be
            // non-null, but its contents are not checked.
            case KeyboardHelperPhysicalStateSnapshot snapshot when
                snapshot.HelperInstanceGeneration <= 0 ||
                snapshot.ControlRevision <= 0 ||
                snapshot.EngineEpoch <= 0 ||
                snapshot.KeyboardRevision < 0 ||
                snapshot.ConsumerGeneration < 0 ||
                snapshot.RuntimeRevision < 0 ||
                snapshot.LastAppliedCommandSequence < 0 ||
                string.IsNullOrWhiteSpace(snapshot.PhysicalStateDigest) ||
                snapshot.DownVirtualKeys is null ||
                snapshot.CleanupBarrier < 0:
                throw new InvalidDataException(
                    "Keyboard helper physical state payload is invalid.");
        }
    }

    /// <summary>
    /// A null payload or null Modifiers gives false. Otherwise each modifier value is cast to
    /// PhysicalModifier, the optional primary key is wrapped in VirtualKeyCode, and
    /// ShortcutBindingValidator decides. The Select is lazy, so the casts run inside the try as
    /// well.
    /// </summary>
    private static bool IsValidBindingPayload(KeyboardHelperBindingPayload? payload)
    {
        if (payload?.Modifiers is null)
        {
            return false;
        }
        try
        {
            IEnumerable<PhysicalModifier> modifiers =
                payload.Modifiers.Select(static value => (PhysicalModifier)value);
            VirtualKeyCode? primary = payload.PrimaryVirtualKey is { } key
                ? new VirtualKeyCode(key)
                : null;
            return ShortcutBindingValidator.Validate(new ShortcutBinding(
                modifiers,
                primary)).IsValid;
        }
        catch
        {
            return false;
        }
    }
}
