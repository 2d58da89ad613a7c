/*
 * Exception categories; None is 0 and Cryptography comes last at 10.
 */
namespace Mivatro.Application;

public enum DiagnosticExceptionKind
{
    None,
    Cancelled,
    Timeout,
    PermissionDenied,
    Storage,
    InvalidOperation,
    Argument,
    Json,
    Network,
    Other,
    Cryptography
}
