/*
 * Drives a live level preview for the microphone picker. While active, a background loop polls the
 * latest capture-device snapshot every 50 ms, samples the selected device through a meter bank and
 * posts each frame to the constructing thread's dispatcher. SetSelection and SetActive restart
 * that loop, and DisposeAsync stops it and waits for it to end.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;

using Microsoft.Extensions.Logging;

using Mivatro.Application;
using Mivatro.Desktop.Localization.Generated;

namespace Mivatro.Desktop;

internal sealed class SettingsMicrophonePreview(
	IMicrophoneLevelMeterFactory factory,
	IEnvironmentReadinessStateSource readiness,
	IVoiceAttemptStateSource voice,
	ILogger<SettingsMicrophonePreview> logger)
	: IAsyncDisposable
{
	/// <summary>
	/// Captured at construction, and ApplyFrame frames are marshalled back to this thread.
	/// </summary>
	private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
	private CancellationTokenSource? _cancellation;
	private Task _run = Task.CompletedTask;
	private bool _disposed;
	private string _selectedOptionId = null!;

	public ObservableCollection<MicrophonePickerOption> Options { get; } = [];
	public event EventHandler? OptionsUpdated;

	public void SetSelection(
		string optionId)
	{
		if (_disposed || _selectedOptionId == optionId)
			return;

		// The loop copies the id when it starts, so an active preview is restarted to pick up the
		// new selection.
		var active = _cancellation is not null;
		SetActive(false);
		_selectedOptionId = optionId;
		if (active)
			SetActive(true);
	}

	public void SetActive(
		bool active)
	{
		if (_disposed || active == (_cancellation is not null))
			return;

		_cancellation?.Cancel();
		_cancellation?.Dispose();
		_cancellation = null;
		foreach (var option in Options)
			option.SetLevel(0);

		if (!active)
			return;

		var cancellation = new CancellationTokenSource();
		var token = cancellation.Token;
		_cancellation = cancellation;
		// Chaining on the previous run makes the old loop, and its meter bank, finish before a new
		// bank is opened.
		var previous = _run;
		var selectedOptionId = _selectedOptionId;
		_run = Task.Run(async () =>
		{
			try
			{
				await previous.ConfigureAwait(false);
				using var meters = new MicrophoneMeterBank(factory);
				while (!token.IsCancellationRequested)
				{
					var environment = readiness.Current;
					// While a refresh is running or has failed, the last good snapshot keeps
					// devices listed; other states give none.
					var snapshot = environment switch
					{
						EnvironmentReadinessState.ReadyState ready => ready.Snapshot,
						EnvironmentReadinessState.CheckingState checking => checking.PreviousSnapshot,
						EnvironmentReadinessState.RefreshFailedState failed => failed.PreviousSnapshot,
						_ => null
					};
					var devices = snapshot?.CaptureDevices;
					var voiceAttempt = voice.CurrentAttempt;
					var attemptActive = voiceAttempt is not null && !voiceAttempt.CleanupCompleted;
					// With system default id D, selecting "system" meters D; any other option id
					// is used directly as the endpoint.
					var endpointId = selectedOptionId == "system"
						? devices?.SystemDefaultId
						: selectedOptionId;
					var selectedDevices = devices?.ActiveDevices
						.Where(device => device.Id == endpointId)
						.ToArray() ?? [];
					var selected = CaptureDevicesStatus.Available(
						selectedDevices,
						devices?.SystemDefaultId);
					var levels = meters.Sample(selected, attemptActive);
					await _dispatcher.InvokeAsync(
						() =>
						{
							// Cancellation can land between posting and running, so a stopped
							// preview never paints a late frame.
							if (!token.IsCancellationRequested)
								ApplyFrame(devices!, levels);
						},
						DispatcherPriority.Background,
						token);
					await Task.Delay(50, token).ConfigureAwait(false);
				}
			}
			catch (OperationCanceledException) when (token.IsCancellationRequested)
			{
			}
			catch (Exception exception)
			{
				logger.LogWarning(exception, "Microphone picker preview stopped.");
			}
		});
	}

	internal void ApplyFrame(
		CaptureDevicesStatus devices,
		IReadOnlyDictionary<string, double> levels)
	{
		var system = devices?.ActiveDevices.FirstOrDefault(
			device => device.Id == devices.SystemDefaultId)?.DisplayName;
		SettingsOption[] desired =
		[
			new("system", system is null
				? MivatroStrings.App.Desktop.Settings.SystemDefault
				: MivatroStrings.App.Desktop.Settings.AutoDetectMicrophone(system)),
			.. devices?.ActiveDevices.Select(device => new SettingsOption(
				device.Id,
				device.DisplayName)) ?? []
		];
		// Rows are rebuilt only when the options differ in value, so unchanged frames keep their
		// rows and raise no OptionsUpdated.
		if (!Options.Select(row => row.Option).SequenceEqual(desired))
		{
			Options.Clear();
			foreach (var option in desired)
				Options.Add(new(option));
			OptionsUpdated?.Invoke(this, EventArgs.Empty);
		}

		// Only the selected row shows a level, which is 0 when the sample has none for it.
		foreach (var option in Options)
			option.SetLevel(option.Id == _selectedOptionId
				? levels.GetValueOrDefault(option.Id)
				: 0);
	}

	public async ValueTask DisposeAsync()
	{
		// Runs before _disposed is set because SetActive ignores calls once disposed; awaiting
		// _run then waits for the loop to exit.
		SetActive(false);
		_disposed = true;
		await _run.ConfigureAwait(false);
	}
}
