using System.IO.Pipes;
using Mivatro.Windows.KeyboardHelper;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Tests.KeyboardHelper;

public sealed class KeyboardHelperHostTests
{
    [Fact]
    public async Task HelloReachesTheAppAndAHookThatCannotStartEndsInAFatalFault()
    {
        // A fresh pipe name per run keeps parallel or leftover test pipes from colliding.
        var pipeName = "Mivatro.Keyboard.Test." + Guid.NewGuid().ToString("N");
        using var app = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var arguments = new HelperArguments(pipeName, Environment.ProcessId, "nonce-1", 7, 0x4D49);
        var run = Task.Run(() => new KeyboardHelperHost(arguments).RunAsync());
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await app.WaitForConnectionAsync(timeout.Token);

        var hello = await KeyboardHelperProtocolCodec.ReadAsync(app, timeout.Token);
        Assert.Equal(KeyboardHelperMessageType.Hello, hello!.Type);
        // The helper's Hello echoes the app process id as a number and as a string, plus the nonce
        // and the 7 from its arguments.
        Assert.Equal(new KeyboardHelperHello(Environment.ProcessId, Environment.ProcessId.ToString(), "nonce-1", 7),
            KeyboardHelperProtocolCodec.DeserializePayload<KeyboardHelperHello>(hello));

        await KeyboardHelperProtocolCodec.WriteAsync(app, KeyboardHelperProtocolCodec.Create(KeyboardHelperMessageType.HelloAck,
            new KeyboardHelperHelloAck(Environment.ProcessId, "nonce-1", 1, 1)), timeout.Token);
        // After the ack, a control update with a Right Ctrl binding asks the helper to start its
        // hook.
        await KeyboardHelperProtocolCodec.WriteAsync(app, KeyboardHelperProtocolCodec.Create(KeyboardHelperMessageType.ControlUpdate,
            new KeyboardHelperControlUpdate(7, 1, 0, 1, 0, Guid.Empty, 0, true, true, true, false, false, false, null, false, false,
                new KeyboardHelperBindingPayload(null, [(int)Domain.Keyboard.PhysicalModifier.RightCtrl]), 0, 0,
                null, null, null, null, 0, 0)), timeout.Token);

        var fault = await KeyboardHelperProtocolCodec.ReadAsync(app, timeout.Token);
        Assert.Equal(KeyboardHelperMessageType.Fault, fault!.Type);
        // A hook that cannot start in the test host is reported as a fatal fault before the helper
        // stops.
        Assert.True(KeyboardHelperProtocolCodec.DeserializePayload<KeyboardHelperFault>(fault).Fatal);
        // After the fatal fault, RunAsync ends by throwing rather than returning.
        await Assert.ThrowsAnyAsync<Exception>(() => run.WaitAsync(timeout.Token));
    }

    [Fact]
    public async Task ABadArgumentListEndsMainWithItsErrorCode()
    {
        // Too few arguments, and a five-item list with values Main refuses, both return
        // ExitBadArguments.
        Assert.Equal(Program.ExitBadArguments, await Program.Main(["pipe-only"]));
        Assert.Equal(Program.ExitBadArguments, await Program.Main(["pipe", "12", "nonce", "0", "1"]));
    }
}
