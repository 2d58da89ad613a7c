/*
 * Keeps at most one current voice context attempt and routes the worker supervisor's results,
 * request ends and unavailability to it. Application reads run on a single background loop that
 * keeps only the most recently queued read. Quiesce blocks new attempts, cancels the current one
 * and drops any pending read; DisposeAsync then disposes the worker through one shared task.
 */
using Mivatro.Application;

namespace Mivatro.Windows.Platform;

public sealed partial class WindowsVoiceContextService : IVoiceContextService, IAsyncDisposable
{
    private readonly ContextWorkerSupervisor _worker;
    private readonly TimeProvider _time;
    private readonly ILocalDiagnostics _diagnostics;
    private readonly Action<ContextCaptureStage, Func<long>, Action<ContextStageResult>> _readApplication;
    private Action? _pendingApp;
    private bool _appRunning;
    private Attempt? _current;
    private int _disposed;
    private Task? _cleanup;
    private readonly object _appSync=new(), _shutdown=new();
    public WindowsVoiceContextService(TimeProvider? timeProvider=null,ILocalDiagnostics? diagnostics=null):this(new(null,timeProvider,diagnostics),timeProvider??TimeProvider.System,diagnostics,null){}
    /// <summary>
    /// Each worker event reads _current with Volatile.Read, so it reaches whichever attempt is
    /// current at that moment, or goes nowhere.
    /// </summary>
    internal WindowsVoiceContextService(ContextWorkerSupervisor worker,TimeProvider time,ILocalDiagnostics? diagnostics=null,Action<ContextCaptureStage,Func<long>,Action<ContextStageResult>>? readApplication=null){_worker=worker;_time=time;_diagnostics=diagnostics??NullLocalDiagnostics.Instance;_readApplication=readApplication??ReadApplication;worker.ResultReceived+=result=>Volatile.Read(ref _current)?.Result(result);worker.RequestEnded+=(id,reason)=>Volatile.Read(ref _current)?.Ended(id,reason);worker.WorkerUnavailable+=generation=>Volatile.Read(ref _current)?.WorkerUnavailable(generation);}
    public IVoiceContextAttempt Begin(VoiceOperationIdentity identity,long runtimeGeneration,object ownerSync){
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed)!=0,this);
        // The exchange happens before Start so that worker events raised during Start reach the
        // new attempt; the old attempt's clear-if-current step then leaves the slot alone.
        Attempt attempt=new(this,new(identity,runtimeGeneration),ownerSync);Interlocked.Exchange(ref _current,attempt)?.Cancel();attempt.Start();return attempt;
    }

    internal static void ReadApplication(ContextCaptureStage stage,Func<long> elapsed,Action<ContextStageResult> publish){
        ContextTargetIdentity? activation=WindowsContextApplicationReader.CaptureCurrent();
        // A null activation publishes nothing, and the caller's finally block still ends the app
        // half.
        if(activation==null)return;
        ContextAppSlot slot=new WindowsContextApplicationReader().Read(activation);
        ContextSourceOrigin origin=new(stage,elapsed());
        // The slot and the title are published separately, each with a fresh elapsed time, so a
        // title that arrives after the deadline is dropped while the slot is kept.
        publish(new ContextStageResult(stage,origin.CapturedElapsedMilliseconds,new ContextApplicationMaterial(slot,origin),null,null,null,null,null,null,null));
        string? title=WindowsContextApplicationReader.WindowTitle(activation);
        origin=new ContextSourceOrigin(stage,elapsed());
        publish(new ContextStageResult(stage,origin.CapturedElapsedMilliseconds,null,ContextValue.Read(title,2_048,origin),null,null,null,null,null,null));
    }

    private void QueueApp(Action read){
        // A new read replaces any pending one: if two reads are queued while one runs, only the
        // later one runs next, and the dropped read's stage ends through its timer.
        lock(_appSync){if(_disposed!=0)return;_pendingApp=read;if(_appRunning)return;_appRunning=true;
        // Exceptions are swallowed so the loop keeps draining the queue; ReadApp's finally block
        // has already ended the app half.
        System.Threading.Tasks.Task.Run(()=>{for(;;){Action? next;lock(_appSync){next=_pendingApp;_pendingApp=null;if(next==null){_appRunning=false;return;}}try{next();}catch(Exception){}}});}
    }

    /// <summary>
    /// The Interlocked exchange makes Quiesce run only once; a read that is already running is not
    /// stopped, and the loop exits once nothing is pending.
    /// </summary>
    public void Quiesce(){if(Interlocked.Exchange(ref _disposed,1)!=0)return;Interlocked.Exchange(ref _current,null)?.Cancel();lock(_appSync)_pendingApp=null;}
    /// <summary>
    /// The ??= under _shutdown makes repeated calls share one disposal task, so the worker is
    /// disposed only once.
    /// </summary>
    public ValueTask DisposeAsync(){Quiesce();lock(_shutdown)return new(_cleanup??=_worker.DisposeAsync().AsTask());}
}
