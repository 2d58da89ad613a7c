/*
 * Helper protocol messages: a versioned envelope with a type and an untyped payload, plus hello,
 * hello-acknowledgement and ping records carrying process ids, nonces, generations and epochs.
 */
namespace Mivatro.Windows.KeyboardProtocol;

/// <summary>
/// Payload is typed as object, and the record itself does not tie its runtime type to Type.
/// </summary>
public sealed record KeyboardHelperMessage(int ProtocolVersion, KeyboardHelperMessageType Type, object Payload);

public sealed record KeyboardHelperHello(
    int ProcessId,
    string ParentProcessId,
    string Nonce,
    long HelperInstanceGeneration);

public sealed record KeyboardHelperHelloAck(
    int ProcessId,
    string Nonce,
    long EngineEpoch,
    long ControlRevision);

public sealed record KeyboardHelperPing(
    long RequestId,
    long HelperInstanceGeneration,
    long EngineEpoch);
