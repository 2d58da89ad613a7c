using System.Globalization;
using System.IO.Pipes;
using Mivatro.Application;

namespace Mivatro.Windows.Platform;

/// <summary>
/// The context worker's own start. The app's entry point hands its arguments here first; when they
/// name the worker (ContextWorkerHost.Argument, pipe name, generation) this process becomes the
/// worker: it connects to the app's pipe, reports Ready, and answers each Read by running
/// WindowsContextStageReader on an MTA thread, sending every published result, then StageEnded and
/// ReadEnded. Exit, or the app closing the pipe, ends it.
/// </summary>
public static class ContextWorkerHost
{
    public const string Argument = "--mivatro-context-worker";

    public static bool TryRun(IReadOnlyList<string> arguments, out int exitCode)
    {
        exitCode = 0;
        if (arguments.Count == 0 || arguments[0] != Argument) return false;
        if (arguments.Count != 3 || !long.TryParse(arguments[2], NumberStyles.None, CultureInfo.InvariantCulture, out var generation))
        {
            exitCode = 2;
            return true;
        }
        var failed = false;
        var thread = new Thread(() =>
        {
            try { Run(arguments[1], generation); }
            catch (Exception) { failed = true; }
        });
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
        thread.Join();
        exitCode = failed ? 1 : 0;
        return true;
    }

    private static void Run(string pipeName, long generation)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        pipe.Connect(ContextBudgets.WorkerStartupMilliseconds);
        var nonce = Guid.NewGuid();
        void Send(ContextIpcMessage message) => ContextIpcCodec.WriteAsync(pipe,
            message with { Nonce = nonce, ProcessId = Environment.ProcessId }, CancellationToken.None).GetAwaiter().GetResult();
        Send(new ContextIpcMessage(ContextIpcKind.Ready, generation));
        using var reader = new WindowsContextStageReader();
        while (ContextIpcCodec.ReadAsync(pipe, CancellationToken.None).GetAwaiter().GetResult() is { } message)
        {
            if (message.Nonce != nonce || message.WorkerGeneration != generation) throw new InvalidDataException();
            if (message.Kind == ContextIpcKind.Exit) return;
            // A cancel that arrives between reads has nothing left to stop.
            if (message.Kind == ContextIpcKind.CancelRead) continue;
            if (message.Kind != ContextIpcKind.Read || message.Request is not { } request) throw new InvalidDataException();
            var sequence = 0;
            reader.Read(request, result =>
            {
                if (sequence >= ContextBudgets.MaxResultsPerRequest) return;
                Send(new ContextIpcMessage(ContextIpcKind.Result, generation, Identity: request.Identity,
                    Result: new ContextIpcResult(request.Identity, ++sequence, result.CapturedElapsedMilliseconds, result)));
            });
            Send(new ContextIpcMessage(ContextIpcKind.StageEnded, generation, Identity: request.Identity));
            Send(new ContextIpcMessage(ContextIpcKind.ReadEnded, generation, Identity: request.Identity,
                Reason: request.Expired ? ContextReason.Deadline : ContextReason.Completed));
        }
    }
}
