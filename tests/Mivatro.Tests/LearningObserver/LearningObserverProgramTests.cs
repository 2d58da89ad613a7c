using System.IO.Pipes;
using System.Reflection;
using Mivatro.Application;
using Mivatro.Windows.Platform;

namespace Mivatro.Tests.LearningObserver;

public sealed class LearningObserverProgramTests
{
    /// <summary>
    /// The observer's Main is reached by reflection through its assembly entry point.
    /// </summary>
    private static readonly MethodInfo Main = Assembly.Load("Mivatro.Windows.LearningObserver").EntryPoint!;

    /// <summary>
    /// Main takes the string array and returns its exit code as an int.
    /// </summary>
    private static int Run(params string[] args) => (int)Main.Invoke(null, [args])!;

    [Fact]
    public void AWrongArgumentListReturnsTwo()
    {
        var nonce = Guid.NewGuid().ToString("N");
        // Exit code 2 is returned for a missing nonce, a nonce in "D" form instead of "N", and a
        // pipe name without the "Mivatro.Learning." prefix.
        Assert.Equal(2, Run("Mivatro.Learning.x"));
        Assert.Equal(2, Run("Mivatro.Learning.x", Guid.NewGuid().ToString("D")));
        Assert.Equal(2, Run("Other.x", nonce));
    }

    [Fact]
    public async Task ObserverSaysReadyAndDropsAnOpenWithAnotherNonce()
    {
        var name = "Mivatro.Learning.Test." + Guid.NewGuid().ToString("N");
        var nonce = Guid.NewGuid();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await using var app = new DictionaryObserverPipe(server);
        var observer = Task.Run(() => Run(name, nonce.ToString("N")));
        await server.WaitForConnectionAsync(timeout.Token);

        var ready = await app.ReadAsync(timeout.Token);
        // Ready carries the nonce from the arguments and the process id, which here is the test
        // process.
        Assert.Equal(("Ready", nonce, Environment.ProcessId), (ready.Kind, ready.Nonce, ready.ProcessId));

        var identity = new DictionaryObservationIdentity(Guid.NewGuid(), 1, 1);
        var target = new DictionaryLearningTarget(Environment.ProcessId, 0, 1, "42.1", "uia-text-pattern");
        // The third argument is a fresh Guid, not the nonce the observer was started with.
        await app.SendAsync(new DictionaryObserverMessage("Open", 1, Guid.NewGuid(), Environment.ProcessId, identity, target,
            null, null, null, true), timeout.Token);
        // A mismatched Open makes the observer return 1.
        Assert.Equal(1, await observer.WaitAsync(timeout.Token));
        // After that exit the pipe is closed, so the next read hits end of stream.
        await Assert.ThrowsAsync<EndOfStreamException>(() => app.ReadAsync(timeout.Token));
    }
}
