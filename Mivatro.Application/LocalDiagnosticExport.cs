/*
 * Declares an export result that carries only a LocalDiagnosticExportStatus, and a static catalog
 * holding a fixed, read-only set of structured log message templates whose named placeholders
 * appear in braces, such as "{ExceptionType}" or "{EngineEpoch}". The catalog's set is built once,
 * when the static class is first initialized, and cannot change afterwards, so membership depends
 * entirely on the literal list below. Lookups match strings exactly and ordinally. Neither type
 * refers to the other within this file.
 */
using System;
using System.Collections.Frozen;
using System.Text.Json;

namespace Mivatro.Application;

/// <summary>
/// Holds only a status value. Any further export detail would need new members added to this
/// record.
/// </summary>
public sealed record LocalDiagnosticExportResult(
    LocalDiagnosticExportStatus Status);

/// <summary>
/// Static holder for the template set, with no instance state and no methods, so its only behaviour
/// is the membership rule of the frozen set. The entries span host startup and shutdown, the
/// keyboard helper and listener, onboarding, settings shortcut capture, updates and voice attempts.
/// Because the set is assigned in a static property initializer, it is built during type
/// initialization, before the first read of Templates returns. An exception thrown while building
/// it would reach callers as a TypeInitializationException.
/// </summary>
public static class LocalDiagnosticLegacyCatalog
{
    /// <summary>
    /// Getter-only, so every read returns the same frozen instance, and entries can be added or
    /// removed only by editing this list. StringComparer.Ordinal compares character by character,
    /// with no case folding or culture rules. For example, "Application host started." is a member,
    /// but "Application host started" without the period and "application host started." are not.
    /// Entries are unformatted templates, so a rendered line such as "Keyboard helper process
    /// exited. ExitCode: 3" is not a member, whereas "Keyboard helper process exited. ExitCode:
    /// {ExitCode}" is. The placeholder name inside the braces must match even where it differs from
    /// the label before it, as in "ElapsedMs: {ElapsedMilliseconds}" or "CapabilityEngine:
    /// {Engine}". Repeated literals collapse into one entry, so the set's Count can be lower than
    /// the number of strings listed.
    /// </summary>
    public static FrozenSet<string> Templates { get; } =
        FrozenSet.ToFrozenSet(
            [
        "A dispatcher exception was not handled. ExceptionType: {ExceptionType}",
        "An environment readiness refresh failed unexpectedly.",
        "Analytics diagnostic {Code} event {EventId}",
        "Analytics installation identity is unavailable; using the isolated outbox identity.",
        "Analytics shutdown accepted {Accepted}, persisted {Persisted}, HTTP accepted {HttpAccepted}, pending {Pending}, dropped {Dropped}",
        "Analytics shutdown was not confirmed within the existing shutdown budget.",
        "Analytics upstream drain was not confirmed before shutdown.",
        "Application activation readiness refresh failed unexpectedly.",
        "Application host disposal exceeded the shutdown deadline.",
        "Application host disposal failed. ExceptionType: {ExceptionType}",
        "Application host failed to start. ExceptionType: {ExceptionType}",
        "Application host shutdown deadline was exceeded.",
        "Application host started.",
        "Application host stop failed. ExceptionType: {ExceptionType}",
        "Application host stopped without confirmed shutdown. IngressStopped: {IngressStopped}; Quiesced: {Quiesced}; CleanupCompleted: {CleanupCompleted}",
        "Application host stopped.",
        "Application shutdown ingress stop failed. ExceptionType: {ExceptionType}",
        "Applying onboarding keyboard test begin result. Result: {Result}; Root: {Root}; Activation: {Activation}",
        "Authenticated root preparation failed; continuing with the authoritative root state.",
        "Environment readiness change monitoring stopped unexpectedly.",
        "Host shutdown participant failed. Participant: {Participant}; Phase: {Phase}; ExceptionType: {ExceptionType}",
        "Keyboard helper control acknowledgement rejected. AckGeneration: {AckGeneration}; ExpectedGeneration: {ExpectedGeneration}; AckControlRevision: {AckControlRevision}; KnownRevision: {KnownRevision}; AckEngineEpoch: {AckEngineEpoch}; ExpectedEngineEpoch: {ExpectedEngineEpoch}; AckKeyboardRevision: {AckKeyboardRevision}; ExpectedKeyboardRevision: {ExpectedKeyboardRevision}; AckConsumerGeneration: {AckConsumerGeneration}; ExpectedConsumerGeneration: {ExpectedConsumerGeneration}; AckRuntimeRevision: {AckRuntimeRevision}; ExpectedRuntimeRevision: {ExpectedRuntimeRevision}; AckCommandSequence: {AckCommandSequence}; SupervisorWatermark: {SupervisorWatermark}; CleanupBarrier: {CleanupBarrier}; HasPhysicalDigest: {HasPhysicalDigest}",
        "Keyboard helper control revision was reused with a different snapshot. ControlRevision: {ControlRevision}",
        "Keyboard helper control update applied. ControlRevision: {ControlRevision}; RuntimeRevision: {RuntimeRevision}; ConsumerGeneration: {ConsumerGeneration}; CleanupBarrier: {CleanupBarrier}",
        "Keyboard helper control update did not complete. ControlRevision: {ControlRevision}; EngineEpoch: {EngineEpoch}",
        "Keyboard helper control update queued. ControlRevision: {ControlRevision}; RuntimeRevision: {RuntimeRevision}; ConsumerGeneration: {ConsumerGeneration}; CanAcceptPressToggle: {CanAcceptPressToggle}; CanStartPressToggle: {CanStartPressToggle}; CanFinishPressToggle: {CanFinishPressToggle}",
        "Keyboard helper control update was rejected before send. Started: {Started}; PipeConnected: {PipeConnected}; ExpectedEngineEpoch: {ExpectedEngineEpoch}; ActualEngineEpoch: {ActualEngineEpoch}; ControlRevision: {ControlRevision}",
        "Keyboard helper graceful stop failed. ExceptionType: {ExceptionType}; ProcessExitConfirmed: {ProcessExitConfirmed}",
        "Keyboard helper graceful stop timed out. ProcessExitConfirmed: {ProcessExitConfirmed}",
        "Keyboard helper process exit code unavailable. ExceptionType: {ExceptionType}",
        "Keyboard helper process exited. ExitCode: {ExitCode}",
        "Keyboard helper reported a fault. Code: {Code}; Fatal: {Fatal}; Message: {Message}",
        "Keyboard helper runtime command acknowledged. Sequence: {Sequence}; Outcome: {Outcome}; GateRuntimeRevision: {GateRuntimeRevision}; GateCanStartPressToggle: {GateCanStartPressToggle}; GateCanFinishPressToggle: {GateCanFinishPressToggle}; GateCanCancel: {GateCanCancel}; AckLatencyMs: {AckLatencyMs}; ControlRevision: {ControlRevision}; HelperGeneration: {HelperGeneration}",
        "Keyboard helper runtime command received. Sequence: {Sequence}; GestureKind: {GestureKind}; Action: {Action}; ControlRevision: {ControlRevision}; RuntimeRevision: {RuntimeRevision}; ConsumerGeneration: {ConsumerGeneration}",
        "Keyboard helper runtime delivery worker failed. ExceptionType: {ExceptionType}; Sequence: {Sequence}",
        "Keyboard helper runtime dispatch task drain failed. ExceptionType: {ExceptionType}",
        "Keyboard helper runtime dispatch task faulted. ExceptionType: {ExceptionType}",
        "Keyboard helper runtime dispatch tasks did not drain before cleanup timeout. Count: {Count}",
        "Keyboard helper semantic event received. Intent: {Intent}; GestureId: {GestureId}; EngineEpoch: {EngineEpoch}; KeyboardRevision: {KeyboardRevision}; SessionGeneration: {SessionGeneration}",
        "Keyboard helper stderr capture failed. ExceptionType: {ExceptionType}",
        "Keyboard helper stderr: {Error}",
        "Keyboard helper supervisor read loop failed. ExceptionType: {ExceptionType}",
        "Keyboard input desktop recovery started. LifecycleGeneration: {LifecycleGeneration}; Kind: {Kind}",
        "Keyboard input desktop recovery cancelled. LifecycleGeneration: {LifecycleGeneration}",
        "Keyboard input desktop check failed. LifecycleGeneration: {LifecycleGeneration}; Count: {Count}; ExceptionType: {ExceptionType}",
        "Keyboard input desktop checked. LifecycleGeneration: {LifecycleGeneration}; Count: {Count}; Result: {Result}",
        "Keyboard listener starting. EngineEpoch: {EngineEpoch}; Count: {Count}",
        "Keyboard listener started. EngineEpoch: {EngineEpoch}",
        "Keyboard listener start failed. EngineEpoch: {EngineEpoch}; Failure: {Failure}; Count: {Count}",
        "Keyboard listener admission accepted existing listener. EngineEpoch: {EngineEpoch}; ActiveSession: {ActiveSession}",
        "Keyboard listener admission rejected. Started: {Started}; Stopping: {Stopping}; HasDemand: {HasDemand}; Engine: {Engine}; BaseMode: {BaseMode}; EffectiveMode: {EffectiveMode}; ActiveSession: {ActiveSession}; ConfigurationTrusted: {ConfigurationTrusted}; LifecycleUnavailable: {LifecycleUnavailable}",
        "Keyboard listener admission starting listener. Engine: {Engine}; BaseMode: {BaseMode}; EffectiveMode: {EffectiveMode}; ActiveSession: {ActiveSession}",
        "Keyboard subsystem invalidated active session because keyboard revision changed. EngineEpoch: {EngineEpoch}; KeyboardRevision: {KeyboardRevision}",
        "Keyboard subsystem invalidating active session after control update failure. EngineEpoch: {EngineEpoch}",
        "Keyboard subsystem invalidating active session after signal overflow. EngineEpoch: {EngineEpoch}; LifecycleGeneration: {LifecycleGeneration}",
        "Keyboard subsystem invalidating active session because input context is unavailable. Kind: {Kind}; LifecycleGeneration: {LifecycleGeneration}",
        "Keyboard subsystem invalidating active session for engine recovery. Failure: {Failure}; EngineEpoch: {EngineEpoch}",
        "Keyboard subsystem received engine failure. Failure: {Failure}; EngineEpoch: {EngineEpoch}",
        "Keyboard subsystem received lifecycle event. Kind: {Kind}; LifecycleGeneration: {LifecycleGeneration}; EngineEpoch: {EngineEpoch}",
        "Microphone picker preview stopped.",
        "Onboarding keyboard state. Step: {Step}; Busy: {Busy}; HasPassed: {HasPassed}; SessionMode: {SessionMode}; Progress: {Progress}; Engine: {Engine}; BaseMode: {BaseMode}; EffectiveMode: {EffectiveMode}; RuntimeConsumerAttached: {RuntimeConsumerAttached}; CanStartOnboardingTest: {CanStartOnboardingTest}; Blocker: {Blocker}; VoiceTutorialPhase: {VoiceTutorialPhase}",
        "Onboarding keyboard test begin cancelled. Root: {Root}; Activation: {Activation}; ActivationCancelled: {ActivationCancelled}; BeginCancelled: {BeginCancelled}",
        "Onboarding keyboard test begin requested. Root: {Root}; Activation: {Activation}; Engine: {Engine}; BaseMode: {BaseMode}; EffectiveMode: {EffectiveMode}; CanStart: {CanStart}",
        "Onboarding keyboard test begin returned. Result: {Result}; Engine: {Engine}; BaseMode: {BaseMode}; EffectiveMode: {EffectiveMode}; CanStart: {CanStart}",
        "Onboarding keyboard test begin threw. Root: {Root}; Activation: {Activation}; Exception: {Exception}",
        "Onboarding keyboard test cancelled. Handle: {Handle}; Completion: {Completion}; CapabilityEngine: {Engine}; EffectiveMode: {EffectiveMode}",
        "Onboarding keyboard test failed. Handle: {Handle}; Failure: {Failure}; SettingsFailure: {SettingsFailure}",
        "Onboarding keyboard test invalidated. Handle: {Handle}; Reason: {Reason}; CapabilityEngine: {Engine}; EffectiveMode: {EffectiveMode}",
        "Settings voice shortcut capture could not start: {Result}.",
        "Settings voice shortcut capture failed: {Failure} (settingsFailure={SettingsFailure}).",
        "Stage 6 could not attach the Runtime keyboard consumer. RegistrationKind: {RegistrationKind}",
        "Stage 7 ignored an invalid Stage 6 phase/outcome combination. Phase: {Phase}; Outcome: {Outcome}; OwnerGeneration: {OwnerGeneration}; Revision: {Revision}",
        "Stage 7 voice snapshot consumer stopped. ExceptionType: {ExceptionType}",
        "Text delivery diagnostic. Generation: {DeliveryGeneration}; Stage: {Stage}; Result: {Result}; Reason: {Reason}; SequenceBefore: {SequenceBefore}; SequenceAfter: {SequenceAfter}; ExpectedSequence: {ExpectedSequence}; TemporarySequence: {TemporarySequence}; ElapsedMs: {ElapsedMilliseconds}",
        "Unable to load or save the first-home shortcut reminder.",
        "Unable to prepare the community welcome dialog.",
        "Update analytics persistence was not confirmed before exit.",
        "Velopack background update failed.",
        "Velopack update apply failed.",
        "Velopack update download completed without a pending update.",
        "Velopack update download did not complete. ErrorCode: {ErrorCode}",
        "Velopack update recovery failed.",
        "Voice attempt state diagnostics stopped unexpectedly.",
        "Voice attempt state. OwnerGeneration: {OwnerGeneration}; Phase: {Phase}; Outcome: {Outcome}; CanFinish: {CanFinish}; CanCancel: {CanCancel}; CanUndo: {CanUndo}; DeliveryPending: {DeliveryPending}; CleanupStarted: {CleanupStarted}; CleanupCompleted: {CleanupCompleted}; GateRevision: {GateRevision}; GateCanToggle: {GateCanToggle}; GateCanCancel: {GateCanCancel}"
            ],
            StringComparer.Ordinal);
}
