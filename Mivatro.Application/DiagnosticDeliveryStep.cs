/*
 * Names the delivery step a diagnostic refers to, with Unknown as the default 0. Members take
 * implicit values in declaration order, so inserting one renumbers every later member.
 */
namespace Mivatro.Application;

public enum DiagnosticDeliveryStep
{
    Unknown,
    Accepted,
    Completed,
    PublishAdmission,
    TargetCapture,
    PasteRevalidate,
    PastePostTarget,
    PasteValidation,
    PasteInput,
    PasteInputSend,
    PasteGate,
    PasteInputPrecheck,
    PasteInputCheck,
    ClipboardWorker,
    ClipboardPrepare,
    ClipboardRestore,
    ClipboardCopy,
    CopyFallback,
    CopyPlatform,
    CopyRecovery,
    OperationTimeout,
    Platform,
    LearningBaseline
}
