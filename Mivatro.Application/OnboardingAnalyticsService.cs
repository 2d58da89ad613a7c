/*
 * Records onboarding telemetry on a caller's thread and forwards it to the analytics client from a
 * single background loop. Capture freezes context and time, then tries to put the record on a
 * bounded queue of 1024 items; RunAsync reads the queue in order and maps each record before
 * sending it on. The loop alone keeps state between records: the cached installation id, the
 * checkpoint for the open page, and the settings-return counters. DisposeAsync stops new records
 * and waits for the loop to work through what is already queued.
 */
using System.Text.Json;
using System.Threading.Channels;

namespace Mivatro.Application;

/// <summary>
/// Owns the onboarding telemetry write path off the interactive thread. Submission is
/// synchronous and never blocks; records that the bounded queue cannot admit are counted
/// and dropped, so native UI and event marshaling remain non-blocking.
/// </summary>
public sealed class OnboardingAnalyticsService : IOnboardingAnalytics, IAsyncDisposable
{
	private readonly IAnalyticsClient _analyticsClient;
	private readonly IInstallationIdentityStore _identityStore;
	private readonly IDeviceOnboardingCompletionStore? _completionStore;
	private readonly Channel<PendingRecord> _queue;
	private readonly Task _worker;
	private int _disposed;
	/// <summary>
	/// Count of records lost to a full queue, a mapping rejection or a worker exception; it is read
	/// and updated with Interlocked because Capture and the worker change it from different
	/// threads.
	/// </summary>
	private long _dropped;
	private bool _pageRecoveryChecked;
	/// <summary>
	/// The fields from here down are touched only by the single-reader worker, so they need no
	/// locking.
	/// </summary>
	private string? _activePageId;
	private OnboardingFactAnalytics? _lastReturnCheck;
	private Guid? _activeSettingsOpen;
	private long _returnCheckAttempts;

	public long DroppedCount => Interlocked.Read(ref _dropped);

	private void Drop(string code)
	{
		Interlocked.Increment(ref _dropped);
		(_analyticsClient as IAnalyticsLocalDiagnostics)?.Observe(code);
	}

	public OnboardingAnalyticsService(
		IAnalyticsClient analyticsClient,
		IInstallationIdentityStore identityStore,
		IDeviceOnboardingCompletionStore? completionStore = null)
	{
		_analyticsClient = analyticsClient ?? throw new ArgumentNullException(nameof(analyticsClient));
		_identityStore = identityStore ?? throw new ArgumentNullException(nameof(identityStore));
		_completionStore = completionStore;

		// With Wait mode, TryWrite returns false instead of waiting when the queue is full, so
		// Capture never blocks and excess records are dropped.
		_queue = Channel.CreateBounded<PendingRecord>(new BoundedChannelOptions(1024)
		{
			SingleReader = true,
			SingleWriter = false,
			AllowSynchronousContinuations = false,
			FullMode = BoundedChannelFullMode.Wait
		});

		// The worker starts at construction and ends only when the writer is completed in
		// DisposeAsync.
		_worker = RunAsync();
	}

	public void Capture(OnboardingAnalyticsRecord analyticsRecord)
	{
		ArgumentNullException.ThrowIfNull(analyticsRecord);
		if (Volatile.Read(ref _disposed) != 0)
			return;
		// Context and instant are taken at submission rather than when the record is dequeued, so
		// delay in the queue does not shift the recorded time or identity.
		var snapshot = AnalyticsTelemetry.Freeze(_analyticsClient);

		var pending = new PendingRecord(
			analyticsRecord,
			analyticsRecord.Context is null ? snapshot.Context : analyticsRecord.Context,
			snapshot.Instant,
			Guid.NewGuid().ToString("D"));

		if (!_queue.Writer.TryWrite(pending))
			Drop("onboarding_queue_full");
	}

	public AnalyticsContext FreezeContext()
		=> AnalyticsTelemetry.Freeze(_analyticsClient).Context;

	public async ValueTask DisposeAsync()
	{
		// The exchange makes the first caller the only one that completes the writer; every caller
		// still awaits the worker, so records already queued are processed before disposal
		// returns.
		if (Interlocked.Exchange(ref _disposed, 1) == 0)
			_queue.Writer.TryComplete();

		await _worker.ConfigureAwait(false);
	}

	private async Task RunAsync()
	{
		// The id is cached only after a fetch succeeds. If the fetch throws, the outer catch drops
		// that record and the next record tries again.
		string? analyticsId = null;
		await foreach (var pending in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
		{
			try
			{
				var id = analyticsId;
				if (id is null)
				{
					id = await _identityStore
						.GetOrCreateAppInstanceIdAsync(CancellationToken.None)
						.ConfigureAwait(false);
					analyticsId = id;
				}
				if (!_pageRecoveryChecked &&
					pending.Record is OnboardingFactAnalytics firstPage &&
					firstPage.Name == "mivatro.onboarding.page_shown")
				{
					// The flag is set before the attempt, so a failed read or deserialize is not
					// retried on later pages.
					_pageRecoveryChecked = true;
					try
					{
						var interrupted = ((_analyticsClient as IAnalyticsLocalState)?
							.ReadLocalState("onboarding_active_page"));
						var old = interrupted is null
							? null
							: JsonSerializer.Deserialize<PageCheckpoint>(interrupted);
						// A checkpoint left by an earlier run with the same id becomes a synthetic
						// abandoned page_finished. Its once key matches the one a normal
						// page_finished for that page session would carry, and it consumes the
						// stored checkpoint.
						if (old is not null && old.OnboardingId == id &&
							OnboardingAnalyticsMapper.TryCreate(id, new OnboardingFactAnalytics(
								old.Step,
								"mivatro.onboarding.page_finished",
								AnalyticsProperties.Strings(new[]
								{
									("page_session_id", old.PageId),
									("end_reason", "abandoned_recovered")
								}).Set("interrupted", AnalyticsValue.Boolean(true)))
							{ AuthPage = old.AuthPage }, out var recovered) && recovered is not null)
						{
							_analyticsClient.Capture(recovered with
							{
								Context = old.Context,
								Timestamp = pending.Instant.Utc,
								OnceKey = "onboarding_page_end:" + old.PageId,
								ConsumeLocalMetadataKey = "onboarding_active_page"
							});
						}
					}
					catch
					{
						Drop("onboarding_page_recovery_unknown");
					}
				}
				if (pending.Record is OnboardingExternalStepOpenedAnalytics opened && opened.Accepted)
				{
					// An accepted settings open starts a new tracking window and discards counts
					// and results from any earlier window.
					_activeSettingsOpen = opened.ExternalStepId;
					_returnCheckAttempts = 0;
					_lastReturnCheck = null;
				}
				if (pending.Record is OnboardingFactAnalytics attempt &&
					attempt.Name == "mivatro.onboarding.permission_check_started" &&
					attempt.Fields.Values.GetValueOrDefault("trigger") is var attemptTrigger &&
					attemptTrigger.ToString() == "settings_return" &&
					_activeSettingsOpen is not null)
					_returnCheckAttempts++;
				if (pending.Record is OnboardingFactAnalytics recovery &&
					recovery.Name == "mivatro.onboarding.permission_check_finished" &&
					recovery.Fields.Values.GetValueOrDefault("trigger") is var recoveryTrigger &&
					recoveryTrigger.ToString() == "settings_return")
					_lastReturnCheck = recovery with { Context = pending.Context };
				if (pending.Record is OnboardingFactAnalytics authPage &&
					authPage.AuthPage &&
					authPage.Name == "mivatro.onboarding.page_shown" &&
					_completionStore is not null)
				{
					// This is only true after the durable incomplete first-run
					// device record has been admitted. Stepwise failures cannot
					// impersonate a completed auth/device setup.
					try
					{
						await _completionStore.LoadAsync(CancellationToken.None).ConfigureAwait(false);
						// A started event is created only for a first-run snapshot that is not yet
						// completed. It uses the same once key as the regular started event and is
						// tagged with stage auth.
						if (_completionStore.Current is DeviceOnboardingCompletionState.AvailableState available &&
							available.Snapshot is not null &&
							available.Snapshot.EntryKind == DeviceOnboardingEntryKind.FirstRun &&
							!available.Snapshot.IsCompleted &&
							OnboardingAnalyticsMapper.TryCreate(id,
								new OnboardingStartedAnalytics(
									OnboardingStep.Permissions,
									OnboardingEntrypoint.Startup,
									OnboardingResumeKind.FirstRun,
									IsFirstRun: true),
								out var origin) && origin is not null)
						{
							_analyticsClient.Capture(origin with
							{
								Context = pending.Context,
								Timestamp = pending.Instant.Utc,
								TypedProperties = origin.TypedProperties.Set(
									"stage", AnalyticsValue.Text("auth")),
								OnceKey = "onboarding_started:" + id
							});
						}
					}
					catch
					{
						Drop("onboarding_journey_origin_unknown");
					}
				}

				if (OnboardingAnalyticsMapper.TryCreate(id, pending.Record, out var analytics) && analytics is not null)
				{
					// Started records for non-first-run sessions are mapped but never sent, and
					// they skip every later step for this record.
					if (pending.Record is OnboardingStartedAnalytics { IsFirstRun: false })
						continue;
					string? onceKey = pending.Record switch
					{
						OnboardingStartedAnalytics => "onboarding_started:" + id,
						OnboardingSetupCompletedAnalytics => "onboarding_setup:" + id,
						_ => null
					};
					if (pending.Record is OnboardingFactAnalytics page)
					{
						if (page.Name == "mivatro.onboarding.page_shown")
						{
							// The indexer requires page_session_id; if the key is missing, the
							// exception drops the record through the outer catch.
							_activePageId = page.Fields.Values["page_session_id"].ToString();
							analytics = analytics with
							{
								LocalMetadataKey = "onboarding_active_page",
								LocalMetadataValue = JsonSerializer.Serialize(new PageCheckpoint(
									id,
									page.Stage,
									page.AuthPage,
									_activePageId,
									pending.Context))
							};
						}
						if (page.Name == "mivatro.onboarding.page_finished")
						{
							var endId = page.Fields.Values["page_session_id"].ToString();
							onceKey = "onboarding_page_end:" + endId;
							// The stored checkpoint is consumed only when the finished page is the
							// one being tracked, so a late finish for an older page does not clear
							// the checkpoint of the current page.
							if (endId == _activePageId)
							{
								analytics = analytics with { ConsumeLocalMetadataKey = "onboarding_active_page" };
								_activePageId = null;
							}
						}
					}
					if (pending.Record is OnboardingExternalStepReturnedAnalytics returned &&
						returned.ExternalStepId == _activeSettingsOpen &&
						_lastReturnCheck is { } recoveryFacts &&
						recoveryFacts.Context?.Identity.IdentityEpoch == pending.Context.Identity.IdentityEpoch)
					{
						var properties = analytics.TypedProperties
							.Set("check_id", recoveryFacts.Fields.Values["check_id"])
							.Set("recheck_trigger", AnalyticsValue.Text("settings_return"))
							.Set("probe_reason", recoveryFacts.Fields.Values["probe_reason"]);
						if (_returnCheckAttempts > 0)
							properties = properties.Set("recheck_attempt_count", AnalyticsValue.Integer(_returnCheckAttempts));
						if (recoveryFacts.Fields.Values.TryGetValue("duration_ms", out var elapsed))
							properties = properties.Set("recheck_elapsed_ms", elapsed);
						if (recoveryFacts.Fields.Values.TryGetValue("permission_state", out var state))
							properties = properties.Set("permission_state", state);
						// Any probe_reason other than published marks the return result as
						// state_unknown.
						if (recoveryFacts.Fields.Values["probe_reason"].ToString() != "published")
							properties = properties.Set("return_result", AnalyticsValue.Text("state_unknown"));
						analytics = analytics with { TypedProperties = properties };
						_lastReturnCheck = null;
					}
					// Every returned record ends the tracking window, whether or not it was
					// enriched.
					if (pending.Record is OnboardingExternalStepReturnedAnalytics)
					{
						_activeSettingsOpen = null;
						_lastReturnCheck = null;
						_returnCheckAttempts = 0;
					}
					// The frozen submission values are applied last, so they override any context
					// or timestamp set by the mapper or by the enrichment above.
					_analyticsClient.Capture(analytics with
					{
						Context = pending.Context,
						Timestamp = pending.Instant.Utc,
						Occurred = pending.Instant,
						EventId = pending.EventId,
						OnceKey = onceKey
					});
				}
				else
				{
					Drop("onboarding_mapping_rejected");
				}
			}
			catch (Exception)
			{
				// The drain worker must never be poisoned by malformed or
				// hostile telemetry. The event was explicitly dropped; UI and
				// other sessions keep running.
				Drop("onboarding_worker_failed");
			}
		}
	}
	/// <summary>
	/// Carries a record together with the context, instant and event id frozen when Capture was
	/// called.
	/// </summary>
	private sealed record PendingRecord(
		OnboardingAnalyticsRecord Record,
		AnalyticsContext Context,
		AnalyticsInstant Instant,
		string EventId);

	/// <summary>
	/// Serialized into local metadata when a page is shown, so a later run can report that page as
	/// abandoned if it never finished.
	/// </summary>
	private sealed record PageCheckpoint(
		string OnboardingId,
		OnboardingStep Step,
		bool AuthPage,
		string PageId,
		AnalyticsContext Context);
}
