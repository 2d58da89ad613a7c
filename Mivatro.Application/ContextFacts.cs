/*
 * Trims captured text to character and estimated-token budgets, then gathers staged context (app,
 * cursor, window title, page, control name) into a session that other code reads as snapshots.
 * ContextSession does all its work under one lock. It accepts stage results only while tracking is
 * open and keeps the first valid value per key within a stage. Each change increments a version
 * and raises PublicationChanged. EndStage moves the session from C1 to C2 and then to Settled.
 * Freeze, Suppress and Cancel close collection in different ways.
 */
namespace Mivatro.Application;

using System.Text;
using System.Text.Json;
/// <summary>
/// Null text or text failing the Unicode check becomes ReadFailed. If the text is over 5000
/// estimated tokens, it keeps a head and a tail joined by "...", splitting the remaining budget
/// between them. Any unpaired surrogates are then dropped. The Read limit of 30003 leaves room for
/// the three-character ellipsis. Passing more=true marks the value truncated even when nothing was
/// cut.
/// </summary>
public static class ContextSelectionTrimmer{private const int MaximumCharacters=30000,MaximumEstimatedTokens=5000;public static ContextValue Trim(string raw,ContextSourceOrigin origin,bool more=false){if(raw is null||!ContextStageRules.Unicode(raw))return ContextValue.Missing(ContextSourceFailure.ReadFailed);var truncated=more||raw.Length>MaximumCharacters;var v=raw[..Math.Min(MaximumCharacters,raw.Length)];if(Estimate(v)>MaximumEstimatedTokens){var remaining=MaximumEstimatedTokens-Estimate("...");v=Search(v,(remaining+1)/2,false)+"..."+Search(v,remaining/2,true);truncated=true;}var b=new StringBuilder(v.Length);for(var i=0;i<v.Length;i++){if(char.IsHighSurrogate(v[i])){if(i+1<v.Length&&char.IsLowSurrogate(v[i+1])){b.Append(v[i]);b.Append(v[++i]);}}else if(!char.IsLowSurrogate(v[i]))b.Append(v[i]);}return ContextValue.Read(b.ToString(),MaximumCharacters+3,origin,truncated:truncated);}
/// <summary>
/// Text is treated as CJK-heavy when over 30% of its characters are in U+4E00–U+9FFF, and then the
/// estimate is length/1.3. Otherwise the estimate is the larger of words×1.3 and length/4, rounded
/// up. For example, "hello world" has 2 words and length 11, so max(2.6, 2.75) rounds up to 3.
/// </summary>
public static int Estimate(string value){if(value.Length==0)return 0;int cjk=0,words=0;var word=false;foreach(var c in value){if(c is >= (char)0x4E00 and <= (char)0x9FFF)cjk++;var space=c is >= '\t' and <= '\r' or ' ' or '\u00A0' or '\u1680'||c is >= '\u2000' and <= '\u200A' or '\u2028' or '\u2029' or '\u202F' or '\u205F' or '\u3000' or '\uFEFF';if(!space&&!word)words++;word=!space;}return(int)Math.Ceiling(cjk/(double)value.Length>.3?value.Length/1.3:Math.Max(words*1.3,value.Length/4.0));}
/// <summary>
/// Binary-searches for the longest prefix, or suffix when tail is set, that fits the budget. The
/// search covers ±20% around a proportional guess and runs at most 10 steps. For example, length
/// 400, estimate 100 and budget 50 give a guess of 200 and a range of 160–240. If no candidate
/// fits, the result is empty.
/// </summary>
static string Search(string text,int budget,bool tail){if(budget<=0)return"";if(Estimate(text)<=budget)return text;var estimated=(int)Math.Floor(text.Length*(budget/(double)Estimate(text)));var target=tail?text.Length-estimated:estimated;int low=Math.Max(0,(int)Math.Floor(target*.8)),high=Math.Min(text.Length,(int)Math.Ceiling(target*1.2)),best=tail?text.Length:0;for(var step=0;low<=high&&step<10;step++){var middle=(low+high)/2;var candidate=tail?text[middle..]:text[..middle];if(Estimate(candidate)<=budget){best=middle;if(tail)high=middle-1;else low=middle+1;}else if(tail)low=middle+1;else high=middle-1;}return tail?text[best..]:text[..best];}}
public sealed partial class ContextSession:IContextPublicationSource,IDisposable{private readonly object _sync;private readonly TimeProvider _time;private readonly long _started;private readonly ILocalDiagnostics _diagnostics;private readonly HashSet<string> _accepted=new(StringComparer.Ordinal);private ContextCaptureStage? _completed;private long _version;private long? _frozen;private bool _clear,_released;private ContextMaterialSnapshot _material=ContextMaterialSnapshot.Empty;private ContextCaptureStage _stage=ContextCaptureStage.C1;public ContextSession(ContextOwner owner,TimeProvider? timeProvider=null,object? ownerSync=null,ILocalDiagnostics? diagnostics=null,long? admissionTimestamp=null){Owner=owner;_sync=ownerSync??new();_time=timeProvider??TimeProvider.System;_started=admissionTimestamp??_time.GetTimestamp();_diagnostics=diagnostics??NullLocalDiagnostics.Instance;State=ContextSessionState.CollectingC1;}
/// <summary>
/// Elapsed time is measured from the admission timestamp and clamped so it is never negative.
/// </summary>
public ContextOwner Owner{get;}public ContextSessionState State{get;private set;}public long ElapsedMilliseconds=>Math.Max(0,(long)_time.GetElapsedTime(_started).TotalMilliseconds);
/// <summary>
/// Tracking closes on release, suppression or freeze, once C2 has completed, or 7800 ms after
/// admission.
/// </summary>
public bool TrackingOpen{get{lock(_sync){return!_released&&!_clear&&_frozen is null&&_completed!=ContextCaptureStage.C2&&ElapsedMilliseconds<7800;}}}
/// <summary>
/// PublicationChanged is raised while the lock is held, so handlers run inside it.
/// </summary>
public ContextCaptureStage Stage{get{lock(_sync)return _stage;}}public event Action? PublicationChanged;
/// <summary>
/// The callback receives the projection inside the lock, so no update can slip in between the read
/// and the callback starting.
/// </summary>
public ContextPublication Publication{get{lock(_sync)return Project();}}public void AtPublicationBoundary(Action<ContextPublication> start){lock(_sync)start(Project());}
/// <summary>
/// Results are rejected if they are for a stage other than the current one, or if their capture
/// time is negative or later than now. A cursor failure is recorded only while no cursor has been
/// accepted.
/// </summary>
public bool Accept(ContextStageResult result){lock(_sync){var elapsed=ElapsedMilliseconds;if(!TrackingOpen||result.Stage!=_stage||result.CapturedElapsedMilliseconds<0||result.CapturedElapsedMilliseconds>elapsed)return false;var v=_material;if(v.Cursor is null&&result.CursorFailure is{} cf){v=v with{CursorFailure=cf};}
bool Open(string key){return!_accepted.Contains(key);}
// The first valid value per key wins for the stage. An invalid value replaces the previous one
// only when the previous one is unreliable. If the invalid value claims to be reliable,
// Missing/Inconsistent is stored instead.
ContextValue Value(string key,ContextValue previous,ContextValue?value,int limit){if(value is null||!Open(key))return previous;if(ContextStageRules.Valid(value,limit,result.Stage,result.CapturedElapsedMilliseconds,elapsed)){_accepted.Add(key);return value;}if(!previous.Reliable)return value.Reliable?ContextValue.Missing(ContextSourceFailure.Inconsistent):value;return previous;}
// A cursor part must pass validation and share the cursor's origin, or it becomes Missing with its
// own reason.
ContextValue Reliable(ContextValue value,int limit,ContextSourceOrigin origin){return ContextStageRules.Valid(value,limit,result.Stage,result.CapturedElapsedMilliseconds,elapsed)&&value.Origin==origin?value:ContextValue.Missing(value.Reason??ContextSourceFailure.Inconsistent);}
// An app name must be 1–256 characters and valid Unicode. Otherwise it is ignored and the key
// stays open for a later result.
if(Open("app")&&result.App is{}app&&ContextStageRules.OriginValid(app.Origin,result.Stage,result.CapturedElapsedMilliseconds,elapsed)){var name=app.Value.ProcessName;if(name is null||name.Length is>256 or 0||!ContextStageRules.Unicode(name))name=null;if(name is not null){v=v with{App=new(new(ContextSlotStatus.Available,null,name),app.Origin)};_accepted.Add("app");}}
// The cursor is taken at most once per session. A selection state that contradicts the selected
// slot becomes Unknown, which discards the selection as Inconsistent. The whole cursor is stored
// only if it is reliable.
if(v.Cursor is null&&Open("cursor")&&result.Cursor is{}rc&&ContextStageRules.OriginValid(rc.Origin,result.Stage,result.CapturedElapsedMilliseconds,elapsed)){var before=Reliable(rc.Before,ContextBudgets.NativeBeforeUnits,rc.Origin);var after=Reliable(rc.After,ContextBudgets.NativeAfterUnits,rc.Origin);var selected=Reliable(rc.Selected,30003,rc.Origin);var state=rc.SelectionState;if(state==ContextSelectionState.Empty&&selected.Status!=ContextSlotStatus.Empty||(state==ContextSelectionState.Nonempty&&selected.Status==ContextSlotStatus.Empty)||(state==ContextSelectionState.Unknown&&selected.Reliable))state=ContextSelectionState.Unknown;if(state==ContextSelectionState.Unknown)selected=ContextValue.Missing(ContextSourceFailure.Inconsistent);var cursor=new ContextCursorMaterial(rc.Origin,before,after,state,selected);if(cursor.Reliable){v=v with{Cursor=cursor};_accepted.Add("cursor");}}
// Per-slot limits are 2048 for window and page titles, 253 for the domain and 512 for the control
// name.
var page=v.Page;v=v with{WindowTitle=Value("window",v.WindowTitle,result.WindowTitle,2048)};
v=v with{Page=new(Value("page_title",page.Title,result.Page?.Title,2048),Value("domain",page.Domain,result.Page?.Domain,253))};
v=v with{ControlName=Value("name",v.ControlName,result.ControlName,512)};
// Record equality skips no-op updates. A real change increments the version, logs the serialized
// snapshot and notifies listeners.
if(v==_material)return false;_material=v;_version++;ContextDiagnostics.RecordContent(_diagnostics,Owner.Operation,new ContextDiagnosticContent(ContextContentStage.Filling,null,null,null,JsonSerializer.SerializeToElement(_material)),new ContextDiagnosticDetails(State,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,result.Stage,result.CursorFailure,null,null,null,null),DiagnosticKind.Observed,DiagnosticFeature.Voice,null);PublicationChanged?.Invoke();return true;}}
/// <summary>
/// Completing C1 opens C2. Completing C2 settles the session, and that closes TrackingOpen. In both
/// cases the accepted keys are cleared.
/// </summary>
public bool EndStage(ContextCaptureStage stage){lock(_sync){if(!TrackingOpen||stage!=_stage)return false;_completed=stage;_accepted.Clear();if(stage==ContextCaptureStage.C1){_stage=ContextCaptureStage.C2;State=ContextSessionState.CollectingC2;}else State=ContextSessionState.Settled;PublicationChanged?.Invoke();return true;}}
/// <summary>
/// The freeze time is recorded once. A session that was already suppressed stays in the Suppressed
/// state.
/// </summary>
public void Freeze(){lock(_sync){if(_released||_frozen is not null)return;_frozen=ElapsedMilliseconds;State=_clear?ContextSessionState.Suppressed:ContextSessionState.Frozen;var changed=PublicationChanged;if(changed is not null)changed();}}
/// <summary>
/// Suppress clears material and can still run after a freeze, but not after release.
/// </summary>
public void Suppress(){lock(_sync){if(_released)return;_clear=true;_material=ContextMaterialSnapshot.Empty;_version++;State=ContextSessionState.Suppressed;var changed=PublicationChanged;if(changed is not null)changed();}}
private ContextPublication Project()=>new(_version,_completed,_material,_frozen is not null,_clear,_released);
/// <summary>
/// Each call releases the session, clears material and increments the version, even when repeated.
/// ReleaseCollection only freezes, while Dispose cancels.
/// </summary>
public void Cancel(){lock(_sync){_released=true;_material=ContextMaterialSnapshot.Empty;_accepted.Clear();_version++;State=ContextSessionState.Released;var changed=PublicationChanged;if(changed is not null)changed();}}public void ReleaseCollection()=>Freeze();public void Dispose()=>Cancel();}
public sealed record ContextSourceOrigin(ContextCaptureStage CaptureStage,long CapturedElapsedMilliseconds);
/// <summary>
/// Text is cut to the limit from the start, or from the end when tail is set. A leading low
/// surrogate and a trailing high surrogate are removed. Empty results get Empty status and are
/// never marked truncated.
/// </summary>
public sealed record ContextValue(ContextSlotStatus Status,string? Text=null,bool Truncated=false,ContextSourceOrigin? Origin=null,ContextSourceFailure? Reason=null){public bool Reliable=>Status is ContextSlotStatus.Available or ContextSlotStatus.Empty;public static ContextValue Missing(ContextSourceFailure reason=ContextSourceFailure.NotAttempted)=>new(ContextSlotStatus.Unavailable,Reason:reason);public static ContextValue Read(string? text,int limit,ContextSourceOrigin origin,bool tail=false,bool truncated=false){if(text is null||!ContextStageRules.Unicode(text))return Missing(ContextSourceFailure.ReadFailed);var cut=text.Length>limit;if(cut)text=tail?text[^limit..]:text[..limit];if(text.Length>0&&char.IsLowSurrogate(text[0]))text=text[1..];if(text.Length>0&&char.IsHighSurrogate(text[^1]))text=text[..^1];return new(text.Length==0?ContextSlotStatus.Empty:ContextSlotStatus.Available,text,text.Length>0&&(cut||truncated),origin);}}
public sealed record ContextApplicationMaterial(ContextAppSlot Value,ContextSourceOrigin Origin);
public sealed record ContextPageMaterial(ContextValue Title,ContextValue Domain);
