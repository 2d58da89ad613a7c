namespace Mivatro.Application;
/// <summary>Applies the bounded child-stage and terminal lifecycle contract to one functional flow.</summary>
public static class LocalDiagnosticRunner
{
    /// <summary>Runs a flow observer and preserves its original outcome and exception.</summary>
    public static async Task<T> ObserveAsync<T>(ILocalDiagnostics diagnostics,DiagnosticFeature feature,DiagnosticStage entry,DiagnosticAction action,Func<LocalDiagnosticOperation,Task<T>> execute,Func<T,(DiagnosticKind,DiagnosticReason)>? classify=null,Guid? parent=null)
    { using var operation=new LocalDiagnosticOperation(diagnostics,feature,entry,parent,action:action); try{ var value=await execute(operation).ConfigureAwait(false); var r=classify?.Invoke(value)??(DiagnosticKind.Completed,DiagnosticReason.None); operation.Finish(r.Item1,r.Item2); return value; } catch(Exception exception){ operation.Fail(exception); throw; } }
    /// <summary>Returns the terminal kind for an internal application outcome.</summary>
    public static DiagnosticKind Kind(string outcome)=>outcome is "success" or "completed" or "recovered_success" ? DiagnosticKind.Completed:outcome=="cancelled"?DiagnosticKind.Cancelled:outcome=="rejected"?DiagnosticKind.Rejected:outcome=="skipped"?DiagnosticKind.Skipped:outcome=="timeout"?DiagnosticKind.TimedOut:DiagnosticKind.Failed;
    /// <summary>Maps closed history operation text to a local stage without reading values.</summary>
    public static DiagnosticStage Stage(string operation)=>operation is "load" or "load_more" or "search" or "detail"?DiagnosticStage.Read:operation=="delete"?DiagnosticStage.Delete:operation is "retry" or "storage_retry"?DiagnosticStage.Retry:operation=="copy"?DiagnosticStage.Delivery:operation=="export_audio"?DiagnosticStage.Export:operation=="retention_change"?DiagnosticStage.Retention:operation=="auto_capture"?DiagnosticStage.Write:operation=="import"?DiagnosticStage.Import:DiagnosticStage.Write;
    /// <summary>Runs a value-returning flow observer and preserves its original outcome and exception.</summary>
    public static async Task<T> RunAsync<T>(ILocalDiagnostics diagnostics,DiagnosticFeature feature,DiagnosticStage stage,Func<Task<T>> action,Func<T,(DiagnosticKind,DiagnosticReason)>? classify=null,Guid? parent=null,DiagnosticAction diagnosticAction=DiagnosticAction.Unspecified)
    { using var operation=new LocalDiagnosticOperation(diagnostics,feature,stage,parent,action:diagnosticAction); try{ var value=await action().ConfigureAwait(false); var outcome=classify?.Invoke(value)??(DiagnosticKind.Completed,DiagnosticReason.None); operation.Finish(outcome.Item1,outcome.Item2); return value; } catch(Exception exception){ operation.Fail(exception); throw; } }
    /// <summary>Runs an operation-only flow observer and preserves its original outcome and exception.</summary>
    public static Task RunAsync(ILocalDiagnostics diagnostics,DiagnosticFeature feature,DiagnosticStage stage,Func<Task> action,Guid? parent=null,DiagnosticAction diagnosticAction=DiagnosticAction.Unspecified)=>RunAsync(diagnostics,feature,stage,async()=>{ await action().ConfigureAwait(false); return true; },parent:parent,diagnosticAction:diagnosticAction);
}
