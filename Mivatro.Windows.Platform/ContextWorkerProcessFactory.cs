using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using Mivatro.Application;

namespace Mivatro.Windows.Platform;

/// <summary>
/// Starts the context worker: this app's own executable run with ContextWorkerHost.Argument, a
/// private pipe name and the worker generation.
/// </summary>
internal sealed class ContextWorkerProcessFactory : IContextWorkerProcessFactory
{
    public IContextWorkerProcess Create(long generation) => new ContextWorkerProcess(generation);
}

/// <summary>
/// One worker process. It answers on the pipe with Ready carrying its process id and a nonce it
/// minted; every later message in either direction carries that nonce and the generation.
/// </summary>
internal sealed class ContextWorkerProcess(long generation) : IContextWorkerProcess
{
    private readonly string _pipeName = $"Mivatro.Context.{Environment.ProcessId}.{Guid.NewGuid():N}";
    private readonly SemaphoreSlim _write = new(1, 1);
    private readonly CancellationTokenSource _stopping = new();
    private NamedPipeServerStream? _pipe;
    private Process? _process;
    private Guid _nonce;
    private Task? _reader;

    public event Action<ContextIpcMessage>? MessageReceived;
    public event Action<ContextWorkerStopReason>? Faulted;

    public int? ExitCode => _process is { HasExited: true } process ? process.ExitCode : null;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        var start = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("No executable path."))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        start.ArgumentList.Add(ContextWorkerHost.Argument);
        start.ArgumentList.Add(_pipeName);
        start.ArgumentList.Add(generation.ToString(CultureInfo.InvariantCulture));
        _process = Process.Start(start) ?? throw new Win32Exception("The context worker did not start.");
        await _pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
        var ready = await ContextIpcCodec.ReadAsync(_pipe, cancellationToken).ConfigureAwait(false);
        // Ready must come from the process just started, for this generation.
        if (ready is not { Kind: ContextIpcKind.Ready } || ready.WorkerGeneration != generation ||
            ready.ProcessId != _process.Id || ready.Nonce == Guid.Empty)
            throw new InvalidDataException("The context worker did not report ready.");
        _nonce = ready.Nonce;
        _reader = Task.Run(ReadLoopAsync);
    }

    public async Task SendAsync(ContextIpcMessage message, CancellationToken cancellationToken)
    {
        var pipe = _pipe ?? throw new InvalidOperationException("The context worker is not started.");
        await _write.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await ContextIpcCodec.WriteAsync(pipe, message with { Nonce = _nonce, ProcessId = Environment.ProcessId }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _write.Release();
        }
    }

    public void Terminate()
    {
        _stopping.Cancel();
        try
        {
            if (_process is { HasExited: false } process) process.Kill();
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
        }
    }

    public Task WaitForExitAsync() => _process?.WaitForExitAsync() ?? Task.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        _stopping.Cancel();
        if (_pipe is not null) await _pipe.DisposeAsync().ConfigureAwait(false);
        if (_reader is not null) await _reader.ConfigureAwait(false);
        _process?.Dispose();
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            while (await ContextIpcCodec.ReadAsync(_pipe!, _stopping.Token).ConfigureAwait(false) is { } message)
            {
                if (message.Nonce != _nonce || message.ProcessId != _process!.Id)
                {
                    Faulted?.Invoke(ContextWorkerStopReason.Protocol);
                    return;
                }
                MessageReceived?.Invoke(message);
            }
            if (!_stopping.IsCancellationRequested) Faulted?.Invoke(ContextWorkerStopReason.Crash);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            if (!_stopping.IsCancellationRequested) Faulted?.Invoke(ContextWorkerStopReason.Crash);
        }
        catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException)
        {
            Faulted?.Invoke(ContextWorkerStopReason.Protocol);
        }
    }
}
