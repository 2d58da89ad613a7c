/*
 * Runs one context-capture attempt as two stages in sequence, Background and then Enrichment. In
 * each stage an in-process application read runs alongside a worker observation request. A stage
 * closes only when both halves are done and Session.EndStage accepts it, and a closed Background
 * stage then starts Enrichment. All mutable state is guarded by the caller-supplied sync lock,
 * which the session also receives. Cancel runs at most once, tears down collection and detaches
 * the attempt from the service.
 */
namespace Mivatro.Windows.Platform;

using Mivatro.Application;

public sealed partial class WindowsVoiceContextService
{
    private sealed class Attempt:IVoiceContextAttempt,IContextPublicationSource,IDisposable
    {
        private readonly WindowsVoiceContextService service;
        private readonly object sync;
        private ContextRequestIdentity? _active;
        private ContextCaptureStage _stage;
        private bool _nativeDone, _appDone, _closed;
        private long _appDeadline;private ITimer? _appTimer;
        private CancellationTokenRegistration _account;
        /// <summary>
        /// Cancel is registered on the account lifetime token, so when the account is cancelled the
        /// attempt closes; a token that is already cancelled runs Cancel at once.
        /// </summary>
        public Attempt(WindowsVoiceContextService service,ContextOwner owner,object sync){this.service=service;this.sync=sync;Session=new(owner,service._time,sync,service._diagnostics);_account=owner.Operation.AccountBinding.LifetimeCancellation.Register(Cancel);}
        public ContextSession Session{get;}
        public event Action PublicationChanged{add=>Session.PublicationChanged+=value;remove=>Session.PublicationChanged-=value;}
        public ContextPublication Publication=>Session.Publication;
        public void AtPublicationBoundary(Action<ContextPublication> start)=>Session.AtPublicationBoundary(start);

        internal void Start(){lock(sync)StartStage(ContextCaptureStage.Background);}
        private void StartStage(ContextCaptureStage stage){
            if(_closed||!Session.TrackingOpen)return;
            _stage=stage;_nativeDone=_appDone=false;long started=Session.ElapsedMilliseconds;const long appStart=500;
            // The app deadline is 500 ms after the stage start, capped at 7,800: a start at 200
            // gives 700, and a start at 7,600 gives 7,800.
            _appDeadline=Math.Min(7_800,started+appStart);_appTimer?.Dispose();
            // The timer delay has a floor of 1 ms: a start at 7,900 gives a deadline of 7,800 and
            // a delay of max(1, -100) = 1, so the app half still ends.
            _appTimer=service._time.CreateTimer(_=>AppEnded(stage),null,TimeSpan.FromMilliseconds(Math.Max(1,_appDeadline-started)),Timeout.InfiniteTimeSpan);
            // After the service is disposed, the app half is marked done at once instead of being
            // queued; sync is already held, and Monitor re-entry lets AppEnded take it again.
            lock(service._appSync){if(service._disposed!=0)AppEnded(stage);else service.QueueApp(()=>ReadApp(stage));}

            // The identity records the worker generation, which lets WorkerUnavailable match only
            // failures of the worker that owns this request.
            _active=new ContextRequestIdentity(Session.Owner,Guid.NewGuid(),(int)stage,service._worker.Generation,stage==ContextCaptureStage.Background?ContextRequestPurpose.SecondStrokeBackground:ContextRequestPurpose.SecondStrokeEnrich);
            int soft=stage==ContextCaptureStage.Background?3_700:3_700;
            ContextObservationRequest request=new(_active,started,Math.Min(7_800,started+soft));
            // If the worker refuses the request, the native half is marked done here so the stage
            // can still complete.
            if(!service._worker.Submit(request,started)){_nativeDone=true;CompleteIfReady();}
        }
        /// <summary>
        /// The read runs outside sync, so the owner's lock is not held while it works. If the stage
        /// is no longer open on entry, the method returns without calling AppEnded, and the timer
        /// ends the app half instead.
        /// </summary>
        private void ReadApp(ContextCaptureStage stage){lock(sync)if(!AppOpen(stage))return;try{
            // Each published result is accepted only while the stage is still open and before its
            // deadline; the finally block always ends the app half, even when the read throws.
            service._readApplication(stage,()=>Session.ElapsedMilliseconds,result=>{lock(sync)if(AppOpen(stage))Session.Accept(result);});}finally{AppEnded(stage);}}
        private bool AppOpen(ContextCaptureStage stage)=>!_closed&&!_appDone&&stage==_stage&&Session.TrackingOpen&&Session.ElapsedMilliseconds<_appDeadline;
        /// <summary>
        /// Calls for an earlier stage or after close are ignored; both the timer and ReadApp may
        /// end the same stage.
        /// </summary>
        private void AppEnded(ContextCaptureStage stage){lock(sync){if(stage!=_stage||_closed)return;_appDone=true;_appTimer?.Dispose();_appTimer=null;CompleteIfReady();}}
        /// <summary>
        /// Only results that match the active request identity are accepted; the native half stays
        /// open until Ended arrives.
        /// </summary>
        internal void Result(ContextObservationResult result){lock(sync){if(_closed||result.Identity!=_active||result.Materials==null)return;
        bool any=Session.Accept(result.Materials);service._diagnostics.TryRecord(new(DiagnosticFeature.ContextHost,DiagnosticStage.WorkerResult,DiagnosticKind.ContextObservation,new(Session.Owner.Operation.AttemptId.Value),Reason:DiagnosticReason.Unknown,Code:DiagnosticCode.ContextWorkerResult,Level:LocalDiagnosticLevel.Information,ContextDetails:new(CaptureStage:result.Materials.Stage,SourceFailure:result.Materials.CursorFailure,CursorRead:result.Materials.CursorRead,PageRead:result.Materials.PageRead,OriginActivity:any?ContextOriginActivity.Accepted:ContextOriginActivity.Ignored)));}}
        internal void Ended(ContextRequestIdentity id,ContextReason reason){lock(sync){if(id!=_active||_closed)return;_nativeDone=true;CompleteIfReady();}}
        /// <summary>
        /// When no request is active, the null-lifted comparison is true and the method returns
        /// early.
        /// </summary>
        internal void WorkerUnavailable(long generation){lock(sync){if(_active?.WorkerGeneration!=generation||_closed)return;_nativeDone=true;CompleteIfReady();}}
        /// <summary>
        /// The stage advances only when both halves are done, tracking is open and EndStage returns
        /// true; only Background chains into a new stage.
        /// </summary>
        private void CompleteIfReady(){if(!_nativeDone||!_appDone||!Session.TrackingOpen)return;ContextCaptureStage stage=_stage;if(!Session.EndStage(stage))return;_active=null;
        if(stage==ContextCaptureStage.Background)StartStage(ContextCaptureStage.Enrichment);}
        private void StopCollection(){_appTimer?.Dispose();_appTimer=null;service._worker.CancelOwner(Session.Owner);}
        public void Freeze(){lock(sync){Session.Freeze();StopCollection();}}
        public void Suppress(){lock(sync){Session.Suppress();StopCollection();}}
        public void ReleaseCollection(){lock(sync){Session.ReleaseCollection();StopCollection();}}
        /// <summary>
        /// CompareExchange clears the service slot only while it still points to this attempt, so a
        /// newer attempt stays current.
        /// </summary>
        public void Cancel(){lock(sync){if(_closed)return;_closed=true;Session.Cancel();StopCollection();_account.Unregister();Interlocked.CompareExchange(ref service._current,null,this);}}
        public void Dispose()=>Cancel();
    }
}
