/*
 * Immutable value carrying an operation's identifiers, generation and sequence counters, stage and
 * action; only OperationId is required, the rest default to null or Unspecified.
 */
using System;

namespace Mivatro.Application;

/// <summary>
/// Record equality compares all thirteen parameters, so contexts differing only in Generation are
/// unequal.
/// </summary>
public sealed record DiagnosticContext(
	Guid OperationId,
	Guid? ParentOperationId = null,
	Guid? GestureId = null,
	Guid? CommandId = null,
	long? OwnerGeneration = null,
	long? Generation = null,
	long? CommandSequence = null,
	DiagnosticStage? EntryStage = null,
	DiagnosticAction Action = DiagnosticAction.Unspecified,
	SettingsPreference? Setting = null,
	OnboardingStep? OnboardingStep = null,
	long? HelperInstanceGeneration = null,
	DiagnosticStage? EffectiveTopic = null);
