namespace Mivatro.Application;
/// <summary>Owns correlation, timing, and local terminal state for one runtime operation or stage.</summary>
public sealed class LocalDiagnosticOperation:IDisposable{
    /// <summary>
    /// _finished is 0 until a terminal event is claimed and 1 afterwards; it is an int so
    /// Interlocked can swap it.
    /// </summary>
    readonly ILocalDiagnostics _diagnostics; readonly TimeProvider _time; readonly long _start; readonly DiagnosticFeature _feature; readonly DiagnosticStage _stage; int _finished;
    /// <summary>Correlation context propagated into internal helpers.</summary>
    public DiagnosticContext Context{get;}
    /// <summary>Starts one root or child correlation context with bounded dimensions.</summary>
    public LocalDiagnosticOperation(ILocalDiagnostics diagnostics,DiagnosticFeature feature,DiagnosticStage stage,Guid? parent=null,TimeProvider? time=null,DiagnosticAction action=DiagnosticAction.Unspecified,SettingsPreference? setting=null,OnboardingStep? onboardingStep=null){
        // A null recorder falls back to the null instance so every later Record call can run
        // without a null check.
        _diagnostics=diagnostics ?? NullLocalDiagnostics.Instance; _feature=feature; _stage=stage; _time=time ?? TimeProvider.System; _start=_time.GetTimestamp();
        Context=new DiagnosticContext(Guid.NewGuid(),parent,EntryStage:stage,Action:action,Setting:setting,OnboardingStep:onboardingStep);
        // Operation is started first and the named stage only when it differs, so an
        // Operation-stage instance emits a single start event instead of a duplicate.
        Record(DiagnosticStage.Operation,DiagnosticKind.Started); if(stage!=DiagnosticStage.Operation)Record(stage,DiagnosticKind.Started);
    }
    /// <summary>Records a domain stage without exposing forbidden session, input, clipboard, or identity values.</summary>
    public void Record(DiagnosticStage stage,DiagnosticKind kind,DiagnosticReason reason=DiagnosticReason.None,long? count=null,int? status=null,DiagnosticCode code=DiagnosticCode.None,DiagnosticExceptionKind exceptionKind=DiagnosticExceptionKind.None,MembershipFailure? membershipFailure=null)
        => _diagnostics.TryRecord(new LocalDiagnosticEvent(_feature,stage,kind,Context,reason,Math.Max(0,(long)_time.GetElapsedTime(_start).TotalMilliseconds),count,status,code,ExceptionKind:exceptionKind,MembershipFailure:membershipFailure));
    /// <summary>Adds a causal relationship to another root/component context.</summary>
    public void LinkTo(Guid parent)=>_diagnostics.TryRecord(new(_feature,_stage,DiagnosticKind.Linked,Context with{ParentOperationId=parent}));
    /// <summary>Tracks disposal timing for an injected native/session/timer resource adapter.</summary>
    public IAsyncDisposable TrackResource(IAsyncDisposable resource,DiagnosticCode code)
    { Record(DiagnosticStage.ResourceTracking,DiagnosticKind.Linked,code:code); return new DiagnosticResource(resource,this,code); }
    /// <summary>
    /// The wrapper adds no ownership of its own; disposing it disposes the wrapped resource exactly
    /// once per call.
    /// </summary>
    sealed class DiagnosticResource(IAsyncDisposable resource,LocalDiagnosticOperation operation,DiagnosticCode code):IAsyncDisposable
    {
        /// <summary>
        /// Disposal failures are recorded and then rethrown unchanged, so diagnostics never swallow
        /// a resource error.
        /// </summary>
        public async ValueTask DisposeAsync(){
            operation.Record(DiagnosticStage.ResourceDisposal,DiagnosticKind.Started,code:code);
            // Completed is recorded only after the resource's own disposal returns, so the elapsed
            // time covers the real release.
            try{ await resource.DisposeAsync().ConfigureAwait(false); operation.Record(DiagnosticStage.ResourceDisposal,DiagnosticKind.Completed,code:code); }
            catch(Exception exception){ operation.Record(DiagnosticStage.ResourceDisposal,DiagnosticKind.Failed,DiagnosticReasons.FromException(exception),code:code); throw; }
        }
    }
    /// <summary>Emits one terminal event; later terminal calls are ignored to protect one-frame guarantees.</summary>
    public void Finish(DiagnosticKind kind=DiagnosticKind.Completed,DiagnosticReason reason=DiagnosticReason.None,DiagnosticExceptionKind exceptionKind=DiagnosticExceptionKind.None){
        // The exchange makes the first caller win, so concurrent or repeated Finish, Fail and
        // Dispose calls yield exactly one terminal pair; a later Finish with a different kind is
        // dropped.
        if(Interlocked.Exchange(ref _finished,1)!=0)return;
        // The named stage closes before the Operation frame, mirroring the constructor's start
        // order so the outer frame always encloses the stage.
        if(_stage!=DiagnosticStage.Operation)Record(_stage,kind,reason,exceptionKind:exceptionKind);
        Record(DiagnosticStage.Operation,kind,reason,exceptionKind:exceptionKind);
    }
    /// <summary>Finishes from an exception without retaining its text, path, stack trace, or selected values.</summary>
    public void Fail(Exception exception)=>Finish(exception is OperationCanceledException?DiagnosticKind.Cancelled:exception is TimeoutException?DiagnosticKind.TimedOut:DiagnosticKind.Failed,DiagnosticReasons.FromException(exception),DiagnosticReasons.ExceptionKind(exception.GetType().FullName));
    /// <summary>Observes one bounded functional slice while preserving the operation exception contract.</summary>
    public async Task<T> StepAsync<T>(DiagnosticStage stage,Func<Task<T>> action,Func<T,(DiagnosticKind,DiagnosticReason)>? classify=null,DiagnosticCode code=DiagnosticCode.None)
    {
        Record(stage,DiagnosticKind.Started,code:code);
        // Without a classifier a returned value counts as Completed; a classifier can turn a
        // normal return into a Rejected or Skipped outcome while the value is still returned.
        try{ var value=await action().ConfigureAwait(false); var outcome=classify?.Invoke(value)??(DiagnosticKind.Completed,DiagnosticReason.None); Record(stage,outcome.Item1,outcome.Item2,code:code); return value; }
        catch(Exception exception){ Record(stage,exception is OperationCanceledException?DiagnosticKind.Cancelled:exception is TimeoutException?DiagnosticKind.TimedOut:DiagnosticKind.Failed,DiagnosticReasons.FromException(exception),code:code,exceptionKind:DiagnosticReasons.ExceptionKind(exception.GetType().FullName)); throw; }
    }
    /// <summary>Observes a unit-of-work stage.</summary>
    public Task StepAsync(DiagnosticStage stage,Func<Task> action)=>StepAsync(stage,async()=>{ await action().ConfigureAwait(false); return true; });
    /// <summary>Emits an observed protocol event with an unknown reason unless a prior terminal result exists, without observing caller data.</summary>
    public void Dispose(){ if(Interlocked.Exchange(ref _finished,1)==0)Record(DiagnosticStage.Protocol,DiagnosticKind.Observed,DiagnosticReason.Unknown); }
}
