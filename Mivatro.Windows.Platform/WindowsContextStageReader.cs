/*
 * Reads, through Windows UI Automation, what the focused element shows for one stage request: the
 * text on each side of the caret and any selection, the element's name, and a title or value from
 * the nearest document ancestor. Read runs three phases in order (cursor, name, page), each with
 * its own deadline set by Begin. Each phase reports through a separate publish call whose result
 * fills only its own slot. ReadCursor finds the range belonging to the focused field with
 * FieldRange and RefineCursorBounds, then reads text through ReadBodyText, which cuts out text
 * owned by buttons and generated nodes. The fields _request, _sourceDeadline, _stage and
 * _cursorRead hold per-call state that Expired, Origin and the helpers read, so calls to Read on
 * one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Mivatro.Application;
using UIA = Interop.UIAutomationClient;

namespace Mivatro.Windows.Platform;

internal sealed class WindowsContextStageReader : IDisposable
{
	/// <summary>
	/// Automation root that supplies the tree walkers, element comparisons and per-phase timeouts;
	/// Dispose releases it.
	/// </summary>
	private readonly UIA.IUIAutomation6 _uia;
	/// <summary>
	/// Stopwatch timestamp ending the current phase; Begin sets it and Expired compares against it.
	/// </summary>
	private long _sourceDeadline;
	/// <summary>
	/// Assigned at the start of Read, so Expired and Origin may only be used after that.
	/// </summary>
	private ContextIpcRequest _request = null!;
	/// <summary>
	/// Derived from the request purpose and stamped on each published result and origin.
	/// </summary>
	private ContextCaptureStage _stage;
	/// <summary>
	/// Records where the cursor read stopped; ReadCursor resets it on entry, and Read attaches it,
	/// with the slice statuses, to the cursor result.
	/// </summary>
	private ContextCursorReadDetails _cursorRead = new(
		ContextReadIssue.Null,
		ContextReadIssue.Null,
		ContextReadIssue.Null,
		ContextReadIssue.Null,
		null,
		null,
		null);
	[DllImport("user32.dll")]
	private static extern nint GetForegroundWindow();
	[DllImport("user32.dll")]
	private static extern nint GetAncestor(nint window, uint flags);

	internal WindowsContextStageReader() : this((UIA.IUIAutomation6)new UIA.CUIAutomation8Class()) { }

	internal WindowsContextStageReader(UIA.IUIAutomation6 automation) => _uia = automation;
	/// <summary>
	/// True once either the request's own deadline or the current phase deadline has passed; it is
	/// checked between UIA calls so a phase stops as soon as its time is spent.
	/// </summary>
	private bool Expired => _request.Expired ||
		Stopwatch.GetTimestamp() >= _sourceDeadline;
	/// <summary>
	/// Each access snapshots the elapsed time, so taking Origin right after a read records when
	/// that value was captured.
	/// </summary>
	private ContextSourceOrigin Origin =>
		new(_stage, _request.Elapsed);

	/// <summary>
	/// When a focused element from another process is found, publish is called once for the cursor,
	/// once for the name and once or twice for the page; otherwise it is called once with every
	/// slot missing.
	/// </summary>
	internal void Read(
		ContextIpcRequest request,
		Action<ContextStageResult> publish)
	{
		_request = request;
		// Any purpose other than base or page throws before any automation call or publish.
		_stage = request.Identity.Purpose switch
		{
			ContextRequestPurpose.BaseStage => ContextCaptureStage.Base,
			ContextRequestPurpose.PageStage => ContextCaptureStage.Page,
			_ => throw new InvalidDataException("Not a stage request")
		};
		UIA.IUIAutomationElement? focused = null;
		var sourceFailure = ContextSourceFailure.NoFocus;
		// Taken before the focused element is read; it is handed to the generated-text helper in
		// ReadCursor.
		var window = GetForegroundWindow();
		try
		{
			// The cursor phase gets at most 1500 ms, less if the request deadline comes sooner.
			Begin(1500);
			try
			{
				focused = _uia.GetFocusedElement();
			}
			catch (COMException)
			{
				// A failure once the deadline has passed is classed as a timeout rather than a
				// read failure.
				sourceFailure = Expired
					? ContextSourceFailure.TimedOut
					: ContextSourceFailure.ReadFailed;
			}
			if (focused is not null)
			{
				var selfFocused = false;
				try
				{
					// If the process id cannot be read, selfFocused stays false and reading
					// proceeds.
					selfFocused = focused.CurrentProcessId ==
						request.SelfProcessId;
				}
				catch (COMException) { }
				// Focus inside the requesting process is never read; the combined result reports
				// each slot as Self.
				if (selfFocused)
				{
					Missing(ContextSourceFailure.Self);
					return;
				}
				// cursorFailure stays null on success; Unavailable means ReadCursor returned null
				// without error, with its reason kept in _cursorRead.Setup.
				ContextCursorMaterial? cursor = null;
				ContextSourceFailure? cursorFailure = null;
				try
				{
					cursor = ReadCursor(focused, window);
					if (cursor is null)
						cursorFailure = ContextSourceFailure.Unavailable;
				}
				catch (COMException)
				{
					cursorFailure = ContextSourceFailure.ReadFailed;
					// A thrown COM error overrides whatever Setup issue ReadCursor had recorded.
					_cursorRead = _cursorRead with { Setup = ContextReadIssue.Provider };
				}
				// The deadline replaces the failure only when no cursor was produced; a completed
				// cursor is still published.
				if (Expired && cursor is null)
					cursorFailure = ContextSourceFailure.TimedOut;
				if (Expired) _cursorRead = _cursorRead with { Setup = ContextReadIssue.Deadline };
				// The detail record is completed with the before, after and selection statuses of
				// the cursor, or nulls when none was read.
				publish(new ContextStageResult(
					_stage,
					_request.Elapsed,
					null,
					null,
					null,
					cursor,
					null,
					cursorFailure,
					_cursorRead with { BeforeStatus = cursor?.Before.Status, AfterStatus = cursor?.After.Status, SelectionState = cursor?.SelectionState },
					null));
				// The name phase gets a fresh 500 ms window, again capped by the request deadline.
				Begin(500);
				if (Expired)
					MissingName(ContextSourceFailure.TimedOut);
				else
				{
					object? name = null;
					try
					{
						// With ignoreDefaultValue set, a provider that has no name returns the
						// not-supported sentinel, which CheckNotSupported detects below.
						name = focused.GetCurrentPropertyValueEx(
							UIA.UIA_PropertyIds.UIA_NamePropertyId,
							1);
						// Taken before the deadline check so it records when the name arrived.
						var origin = Origin;
						if (Expired)
							MissingName(ContextSourceFailure.TimedOut);
						else if (_uia.CheckNotSupported(name) != 0)
							MissingName(ContextSourceFailure.Unavailable);
						else if (name is string value)
							publish(new ContextStageResult(
								_stage,
								origin.CapturedElapsedMilliseconds,
								null,
								null,
								null,
								null,
								ContextValue.Read(
									value,
									512,
									origin),
								null,
								null,
								null));
						else
							MissingName(ContextSourceFailure.ReadFailed);
					}
					catch (COMException)
					{
						MissingName(Expired
							? ContextSourceFailure.TimedOut
							: ContextSourceFailure.ReadFailed);
					}
					finally
					{
						// name may be a string or a COM sentinel; Release acts only in the second
						// case.
						Release(name);
					}
				}
				// The page phase gets its own 500 ms window.
				Begin(500);
				ReadPage(focused, (page, details) => publish(
					new ContextStageResult(
						_stage,
						request.Elapsed,
						null,
						null,
						page,
						null,
						null,
						null,
						null,
						details)));
			}
			else
				Missing(Expired
					? ContextSourceFailure.TimedOut
					: sourceFailure);
		}
		finally
		{
			// Released on every path, including the early return for a self-focused element.
			Release(focused);
		}

		// Publishes one result with page, name and failure all set from the same reason and page
		// details marked NotRead with zero counts.
		void Missing(ContextSourceFailure reason)
		{
			var missing = ContextValue.Missing(reason);
			publish(new ContextStageResult(
				_stage,
				request.Elapsed,
				null,
				null,
				Pages(reason),
				null,
				missing,
				reason,
				null,
				new ContextPageReadDetails(
					ContextPageReadOutcome.NotRead,
					0,
					0)));
		}

		void MissingName(ContextSourceFailure reason)
			=> publish(new ContextStageResult(
				_stage,
				request.Elapsed,
				null,
				null,
				null,
				null,
				ContextValue.Missing(reason),
				null,
				null,
				null));
	}

	/// <summary>
	/// Both page values carry the same missing reason.
	/// </summary>
	internal static ContextPageMaterial Pages(ContextSourceFailure reason)
		=> new(ContextValue.Missing(reason), ContextValue.Missing(reason));

	/// <summary>
	/// Starts a phase and sets both UIA timeouts to the time left, so a blocked provider call
	/// cannot outlast the phase.
	/// </summary>
	private void Begin(int milliseconds)
	{
		_sourceDeadline = Math.Min(
			_request.DeadlineTimestamp,
			Stopwatch.GetTimestamp() +
				(long)(Stopwatch.Frequency * milliseconds / 1000.0));
		// Floored at 1 so the value never turns zero or negative before the uint cast; a 500 ms
		// phase with only 120 ms left on the request sets both timeouts to about 120.
		var remaining = Math.Max(1L,
			(long)((_sourceDeadline - Stopwatch.GetTimestamp()) * 1000.0 /
				Stopwatch.Frequency));
		_uia.ConnectionTimeout = (uint)remaining;
		_uia.TransactionTimeout = (uint)remaining;
	}

	/// <summary>
	/// Returns the text around the caret or null; each null return records the step that stopped it
	/// in _cursorRead.Setup, and a null with Setup still Null means the deadline had already passed
	/// on entry.
	/// </summary>
	private ContextCursorMaterial? ReadCursor(
		UIA.IUIAutomationElement element,
		nint window)
	{
		_cursorRead = new ContextCursorReadDetails(
			ContextReadIssue.Null,
			ContextReadIssue.Null,
			ContextReadIssue.Null,
			ContextReadIssue.Null,
			null,
			null,
			null);
		object? pattern = null;
		UIA.IUIAutomationTextPattern? textPattern = null;
		UIA.IUIAutomationTextRange? field = null;
		UIA.IUIAutomationTextRange? selection = null;
		UIA.IUIAutomationTextRange? before = null;
		UIA.IUIAutomationTextRange? after = null;
		UIA.IUIAutomationTextRangeArray? selections = null;
		// Flag set when the field's text changes during the read; a change discards the result at
		// the end.
		var changes = new Changes();
		var changeRegistered = false;
		try
		{
			if (Expired) return null;
			pattern = element.GetCurrentPattern(
				UIA.UIA_PatternIds.UIA_TextPatternId);
			textPattern = pattern as UIA.IUIAutomationTextPattern;
			if (textPattern is null || Expired)
			{
				_cursorRead = _cursorRead with { Setup = ContextReadIssue.TextPattern };
				return null;
			}
			// Registration is best effort; if it fails the read continues without change
			// detection.
			try
			{
				_uia.AddAutomationEventHandler(
					UIA.UIA_EventIds.UIA_Text_TextChangedEventId,
					element,
					UIA.TreeScope.TreeScope_Element,
					null,
					changes);
				changeRegistered = true;
			}
			catch (COMException) { }
			// Budget of tree steps shared through ref by FieldRange and RefineCursorBounds, so
			// together they descend or climb at most 32 times.
			var generatedBudget = 32;
			field = FieldRange(element, textPattern, ref generatedBudget);
			if (field is null)
			{
				_cursorRead = _cursorRead with { Setup = ContextReadIssue.Range };
				return null;
			}
			selections = textPattern.GetSelection();
			// Only a single selection is handled; none or several stop the read.
			if (Expired || field is null || selections is null || selections.Length != 1)
			{
				_cursorRead = _cursorRead with { Setup = ContextReadIssue.Selection };
				return null;
			}
			selection = selections.GetElement(0);
			if (selection is null || !Within(selection, field))
			{
				_cursorRead = _cursorRead with { Setup = ContextReadIssue.Scope };
				return null;
			}
			_cursorRead = _cursorRead with { Setup = ContextReadIssue.None };
			// Opened for the focused element and window and disposed when ReadCursor returns; it
			// is asked whether the field is empty and whether a node is generated.
			using var generated = WindowsContextGeneratedText.Open(
				element,
				window,
				() => Expired);
			// Equal start and end mean a bare caret with nothing selected.
			var isEmpty = selection.CompareEndpoints(
				UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
				selection,
				UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End) == 0;
			// Shortcut for a caret in a field the helper reports as empty: all three values are
			// empty strings and no text is read, unless a change event has already arrived.
			if (isEmpty && generated.EmptyField && !Expired &&
				Volatile.Read(ref changes.Changed) == 0)
			{
				var empty = Origin;
				var emptyValue = ContextValue.Read(
					string.Empty,
					0,
					empty);
				_cursorRead = _cursorRead with
				{
					Before = ContextReadIssue.None,
					After = ContextReadIssue.None,
					Selected = ContextReadIssue.None
				};
				return new ContextCursorMaterial(
					empty,
					emptyValue,
					emptyValue,
					ContextSelectionState.Empty,
					emptyValue);
			}
			var origin = Origin;
			// before starts as the selection collapsed to its start; its start then moves back
			// NativeBeforeUnits characters.
			before = selection.Clone();
			before.MoveEndpointByRange(
				UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End,
				selection,
				UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
			before.MoveEndpointByUnit(
				UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
				UIA.TextUnit.TextUnit_Character,
				-ContextBudgets.NativeBeforeUnits);
			// Clamped to the field start so no text outside the field is included; a caret at
			// field offset 10 with a larger window gives a before range of exactly the first 10
			// characters.
			if (before.CompareEndpoints(
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
					field,
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start) < 0)
				before.MoveEndpointByRange(
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
					field,
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
			// Mirror of before: the selection collapsed to its end, extended forward and clamped
			// to the field end.
			after = selection.Clone();
			after.MoveEndpointByRange(
				UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
				selection,
				UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End);
			after.MoveEndpointByUnit(
				UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End,
				UIA.TextUnit.TextUnit_Character,
				ContextBudgets.NativeAfterUnits);
			if (after.CompareEndpoints(
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End,
					field,
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End) > 0)
				after.MoveEndpointByRange(
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End,
					field,
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End);
			// May swap field for a tighter descendant range and pull before and after back into
			// it, so both are checked against field again below.
			RefineCursorBounds(
				element,
				textPattern,
				selection,
				ref field,
				before,
				after,
				ref generatedBudget);
			if (!Within(before, field) || !Within(after, field))
			{
				_cursorRead = _cursorRead with { Setup = ContextReadIssue.Scope };
				return null;
			}
			ContextReadIssue leftIssue = ContextReadIssue.None;
			ContextReadIssue rightIssue = ContextReadIssue.None;
			ContextReadIssue selectedIssue = ContextReadIssue.None;
			// The slice reader calls the delegate with a character maximum; the fourth argument is
			// true when before stops short of the field start, meaning text continues beyond the
			// window.
			var left = ContextTextSliceReader.Read(
				maximum => ReadBodyText(
					element,
					textPattern,
					before,
					field,
					maximum,
					generated,
					issue => leftIssue = issue),
				ContextBudgets.NativeBeforeUnits,
				true,
				before.CompareEndpoints(
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
					field,
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start) > 0,
				() => Expired);
			// Only a usable slice moves origin forward.
			if (left.Slice.Status is ContextSlotStatus.Success or
				ContextSlotStatus.Empty)
				origin = Origin;
			var right = ContextTextSliceReader.Read(
				maximum => ReadBodyText(
					element,
					textPattern,
					after,
					field,
					maximum,
					generated,
					issue => rightIssue = issue),
				ContextBudgets.NativeAfterUnits,
				false,
				after.CompareEndpoints(
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End,
					field,
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End) < 0,
				() => Expired);
			if (right.Slice.Status is ContextSlotStatus.Success or
				ContextSlotStatus.Empty)
				origin = Origin;
			// An empty selection is known to be ""; otherwise it stays null unless read.
			var selected = isEmpty ? "" : null;
			if (!isEmpty && !Expired)
				try
				{
					selected = ReadBodyText(
						element,
						textPattern,
						selection,
						field,
						30001,
						generated,
						issue => selectedIssue = issue);
				}
				catch (COMException)
				{
					// A COM error leaves the selection unread and marks it Provider.
					selected = null;
					selectedIssue = ContextReadIssue.Provider;
				}
			// Past the deadline a non-empty selection is dropped even if it was read; otherwise
			// origin is refreshed once more.
			if (Expired && !isEmpty)
				selected = null;
			else
				origin = Origin;
			// An issue reported from inside ReadBodyText takes precedence over the slice reader's
			// own issue for that side.
			_cursorRead = _cursorRead with
			{
				Before = leftIssue != ContextReadIssue.None
					? leftIssue
					: left.Issue,
				After = rightIssue != ContextReadIssue.None
					? rightIssue
					: right.Issue,
				Selected = Expired && !isEmpty
					? ContextReadIssue.Deadline
					: selectedIssue,
			};
			// Checked last so a change at any point during the reads discards the whole result
			// rather than mixing old and new text.
			if (Volatile.Read(ref changes.Changed) != 0)
			{
				_cursorRead = _cursorRead with { Setup = ContextReadIssue.Changed };
				return null;
			}
			return new ContextCursorMaterial(
				origin,
				Cursor(left.Slice, ContextBudgets.NativeBeforeUnits, origin),
				Cursor(right.Slice, ContextBudgets.NativeAfterUnits, origin),
				isEmpty
					? ContextSelectionState.Empty
					: ContextSelectionState.Nonempty,
				ContextSelectionTrimmer.Trim(
					selected,
					origin,
					more: false));
		}
		finally
		{
			// The handler is removed first; the nested finally releases the ranges and pattern
			// even if removal throws.
			try
			{
				if (changeRegistered)
					_uia.RemoveAutomationEventHandler(
						UIA.UIA_EventIds.UIA_Text_TextChangedEventId,
						element,
						changes);
			}
			finally
			{
				Release(after);
				Release(before);
				Release(selection);
				Release(selections);
				Release(field);
				Release(pattern);
			}
		}
	}

	/// <summary>
	/// A failed slice becomes Missing, TimedOut when its reason was a timeout and ReadFailed
	/// otherwise; a usable slice keeps its text and truncation flag.
	/// </summary>
	private static ContextValue Cursor(
		ContextTextSlice slice,
		int limit,
		ContextSourceOrigin origin)
	{
		if (slice.Status is not (ContextSlotStatus.Success or ContextSlotStatus.Empty))
			return ContextValue.Missing(slice.Reason == ContextReason.TimedOut
				? ContextSourceFailure.TimedOut
				: ContextSourceFailure.ReadFailed);
		return ContextValue.Read(slice.Text, limit, origin, false, slice.Truncated);
	}

	/// <summary>
	/// Climbs the control view from the focused element's parent. The first Document ancestor
	/// yields a name result and a value result; otherwise the climb ends at a top-level window, a
	/// window with no root, the 32-node cap or the tree top, and one missing result reports which.
	/// </summary>
	private void ReadPage(
		UIA.IUIAutomationElement element,
		Action<ContextPageMaterial, ContextPageReadDetails> publish)
	{
		UIA.IUIAutomationTreeWalker? walker = null;
		UIA.IUIAutomationElement? node = null;
		// Captured by Publish, so each detail record carries the counts reached when it was
		// published.
		var visited = 0;
		var embeddedWindows = 0;
		var result = ContextPageReadOutcome.BoundaryUnavailable;
		void Publish(ContextPageMaterial page, ContextPageReadOutcome result)
			=> publish(
				page,
				new ContextPageReadDetails(result, visited, embeddedWindows));
		void Missing(
			ContextPageReadOutcome result,
			ContextSourceFailure failure)
		{
			var value = ContextValue.Missing(failure);
			Publish(new ContextPageMaterial(value, value), result);
		}
		try
		{
			if (Expired)
			{
				Missing(
					ContextPageReadOutcome.StageBoundaryUnavailable,
					ContextSourceFailure.TimedOut);
				return;
			}
			walker = _uia.ControlViewWalker;
			node = walker.GetParentElement(element);
			// The visited == 32 check below sets BudgetExhausted before this condition would end
			// the loop.
			while (visited < 32 &&
				node is not null &&
				!Expired)
			{
				visited++;
				var controlType = node.CurrentControlType;
				if (controlType == UIA.UIA_ControlTypeIds.UIA_DocumentControlTypeId)
				{
					string? title = null;
					string? legacyValue = null;
					try
					{
						title = node.GetCurrentPropertyValueEx(
							UIA.UIA_PropertyIds.UIA_NamePropertyId,
							1) as string;
					}
					catch (COMException) { }
					// A null or failed name skips the title result.
					if (!Expired && title is not null)
						Publish(
							ContextStageRules.Page(
								title,
								null,
								Origin),
							ContextPageReadOutcome.DocumentBoundary);
					// Reused for two pattern lookups and cleared after each release so a later
					// finally never releases the same object twice.
					object? providers = null;
					try
					{
						if (!Expired)
						{
							providers = node.GetCurrentPattern(
								UIA.UIA_PatternIds.UIA_ValuePatternId);
							if (providers is
								UIA.IUIAutomationValuePattern value)
								legacyValue = value.CurrentValue;
						}
					}
					catch (COMException) { }
					finally
					{
						Release(providers);
						providers = null;
					}
					// LegacyIAccessible is tried only when the Value pattern gave nothing that
					// ContextStageRules.Page treats as a reliable domain.
					if (!Expired &&
						!ContextStageRules.Page(null, legacyValue, Origin)
							.Domain.Reliable)
						try
						{
							providers = node.GetCurrentPattern(
								UIA.UIA_PatternIds.UIA_LegacyIAccessiblePatternId);
							if (providers is
								UIA.IUIAutomationLegacyIAccessiblePattern accessible)
								legacyValue = accessible.CurrentValue;
						}
						catch (COMException) { }
						finally
						{
							Release(providers);
							providers = null;
						}
					// Published whether or not a value was found.
					if (!Expired)
							Publish(
								ContextStageRules.Page(
									null,
									legacyValue,
									Origin),
								ContextPageReadOutcome.DocumentBoundary);
					else
						Missing(
							ContextPageReadOutcome.StageBoundaryUnavailable,
							ContextSourceFailure.TimedOut);
					return;
				}
				// A node with no root ancestor ends the climb as ProviderEvidenceUsable; a node
				// that is its own root is a top-level window and ends it as WindowBoundary.
				var windowHandle = node.CurrentNativeWindowHandle;
				if (windowHandle != 0)
				{
					var top =
						GetAncestor(windowHandle, 2 /* GA_ROOT */);
					if (top == 0)
					{
						result = ContextPageReadOutcome.ProviderEvidenceUsable;
						break;
					}
					if (top == windowHandle)
					{
						result = ContextPageReadOutcome.WindowBoundary;
						break;
					}
				}
				// Window-type nodes below the top level are counted as embedded windows.
				if (controlType ==
					UIA.UIA_ControlTypeIds.UIA_WindowControlTypeId)
					embeddedWindows++;
				if (visited == 32)
				{
					result = ContextPageReadOutcome.BoundaryBudgetExhausted;
					break;
				}
				var parent = walker.GetParentElement(node);
				Release(node);
				node = parent;
			}
			// Reached whenever no document was found; ProviderEvidenceUsable maps to ReadFailed,
			// the other outcomes to Unavailable, and a passed deadline overrides both.
			Missing(
				Expired
					? ContextPageReadOutcome.StageBoundaryUnavailable
					: result,
				Expired
					? ContextSourceFailure.TimedOut
					: result == ContextPageReadOutcome.
						ProviderEvidenceUsable
							? ContextSourceFailure.ReadFailed
							: ContextSourceFailure.Unavailable);
		}
		catch (COMException)
		{
			Missing(
				Expired
					? ContextPageReadOutcome.StageBoundaryUnavailable
					: ContextPageReadOutcome.ProviderReadFailed,
				Expired
					? ContextSourceFailure.TimedOut
					: ContextSourceFailure.ReadFailed);
		}
		finally
		{
			Release(node);
			Release(walker);
		}
	}

	/// <summary>
	/// True when range lies entirely inside field, inclusive at both ends.
	/// </summary>
	private static bool Within(
		UIA.IUIAutomationTextRange range,
		UIA.IUIAutomationTextRange field)
	{
		return range.CompareEndpoints(
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
					field,
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start) >= 0 &&
				range.CompareEndpoints(
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End,
					field,
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End) <= 0;
	}
	/// <summary>
	/// Ignores null and non-COM values, so it can be called on any local in a finally block.
	/// </summary>
	private static void Release(object? value)
	{
		if (value is not null && Marshal.IsComObject(value))
			Marshal.ReleaseComObject(value);
	}

	public void Dispose() => Release(_uia);
	/// <summary>
	/// COM-visible so UIA can call it back; the flag is written with Interlocked and read with
	/// Volatile.Read because the event may arrive on another thread.
	/// </summary>
	[ComVisible(true)]
	private sealed class Changes : UIA.IUIAutomationEventHandler
	{
		/// <summary>
		/// 0 until a text-changed event arrives, then 1; it is never reset.
		/// </summary>
		internal int Changed;

		public void HandleAutomationEvent(
			UIA.IUIAutomationElement? sender,
			int eventId)
			=> Interlocked.Exchange(ref Changed, 1);
	}
	/// <summary>
	/// Tries three ways to get element's range: the whole document range if its enclosing element
	/// is element or under it; the span of element's leaf descendants; or a range for element from
	/// the nearest ancestor text pattern, climbing until a document or window or until budget runs
	/// out. The caller owns the returned range.
	/// </summary>
	private UIA.IUIAutomationTextRange? FieldRange(
		UIA.IUIAutomationElement element,
		UIA.IUIAutomationTextPattern pattern,
		ref int budget)
	{
		UIA.IUIAutomationTextRange? document = null;
		UIA.IUIAutomationElement? enclosing = null;
		UIA.IUIAutomationElement? node = null;
		UIA.IUIAutomationTreeWalker? walker = null;
		try
		{
			document = pattern.DocumentRange;
			if (document is null || Expired) return null;
			enclosing = document.GetEnclosingElement();
			walker = _uia.RawViewWalker;
			if (enclosing is not null &&
				IsWithinElement(enclosing, element, walker))
			{
				// Clearing document keeps the finally block from releasing the range handed to the
				// caller.
				var result = document;
				document = null;
				return result;
			}
			var descendant = DescendantRange(
				element,
				pattern,
				document,
				walker,
				ref budget);
			if (descendant is not null) return descendant;
			node = walker.GetParentElement(element);
			while (budget-- > 0 && node is not null && !Expired)
			{
				object? providers = null;
				UIA.IUIAutomationTextRange? candidate = null;
				try
				{
					providers = node.GetCurrentPattern(
						UIA.UIA_PatternIds.UIA_TextPatternId);
					if (providers is UIA.IUIAutomationTextPattern text)
					{
						candidate = RangeFromChildOrUnavailable(
							text,
							element);
						// An ancestor's range is accepted only if it lies within element's
						// document range and its enclosing element is under element.
						if (candidate is not null &&
							Within(candidate, document) &&
							RangeBelongsToField(
								candidate,
								element,
								walker))
						{
							var result = candidate;
							candidate = null;
							return result;
						}
					}
				}
				catch (COMException) { }
				finally
				{
					Release(candidate);
					Release(providers);
				}
				var type = node.CurrentControlType;
				if (type == UIA.UIA_ControlTypeIds.UIA_DocumentControlTypeId ||
					type == UIA.UIA_ControlTypeIds.UIA_WindowControlTypeId)
					break;
				var parent = walker.GetParentElement(node);
				Release(node);
				node = parent;
			}
			return null;
		}
		finally
		{
			Release(node);
			Release(walker);
			Release(enclosing);
			Release(document);
		}
	}

	/// <summary>
	/// Acts only when before or after holds text enclosed outside element; it then clamps them into
	/// element's descendant span and makes that span the new field. COM errors are swallowed,
	/// leaving the ranges for the caller's Within check.
	/// </summary>
	private void RefineCursorBounds(
		UIA.IUIAutomationElement element,
		UIA.IUIAutomationTextPattern pattern,
		UIA.IUIAutomationTextRange selection,
		ref UIA.IUIAutomationTextRange field,
		UIA.IUIAutomationTextRange before,
		UIA.IUIAutomationTextRange after,
		ref int budget)
	{
		UIA.IUIAutomationTreeWalker? walker = null;
		// An empty range counts as local since it holds no text.
		bool Local(UIA.IUIAutomationTextRange range)
			=> range.CompareEndpoints(
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
					range,
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End) == 0 ||
				RangeBelongsToField(range, element, walker);
		UIA.IUIAutomationTextRange? descendant = null;
		try
		{
			if (Expired) return;
			walker = _uia.RawViewWalker;
			var leftLocal = Local(before);
			var rightLocal = Local(after);
			if (leftLocal && rightLocal) return;
			descendant = DescendantRange(element, pattern, field, walker, ref budget);
			if (descendant is null || !Within(selection, descendant) || Expired)
				return;
			if (!leftLocal ||
				before.CompareEndpoints(
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
					descendant,
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start) < 0)
				before.MoveEndpointByRange(
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
					descendant,
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
			if (!rightLocal ||
				after.CompareEndpoints(
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End,
					descendant,
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End) > 0)
				after.MoveEndpointByRange(
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End,
					descendant,
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End);
			// field is a ref parameter, so the caller's variable now holds descendant and the
			// caller's finally releases it.
			Release(field);
			field = descendant;
			descendant = null;
		}
		catch (COMException) { }
		finally
		{
			Release(descendant);
			Release(walker);
		}
	}

	/// <summary>
	/// True when the element enclosing range is field or lies under it.
	/// </summary>
	private bool RangeBelongsToField(
		UIA.IUIAutomationTextRange range,
		UIA.IUIAutomationElement field,
		UIA.IUIAutomationTreeWalker walker)
	{
		UIA.IUIAutomationElement? enclosing = null;
		try
		{
			enclosing = range.GetEnclosingElement();
			return enclosing is not null &&
				IsWithinElement(enclosing, field, walker);
		}
		finally
		{
			Release(enclosing);
		}
	}

	/// <summary>
	/// Builds the range from field's first leaf to its last leaf, converting each with
	/// RangeFromChild; returns null if a leaf has no range, lies outside document or field, or the
	/// leaves are out of order.
	/// </summary>
	private UIA.IUIAutomationTextRange? DescendantRange(
		UIA.IUIAutomationElement field,
		UIA.IUIAutomationTextPattern pattern,
		UIA.IUIAutomationTextRange document,
		UIA.IUIAutomationTreeWalker walker,
		ref int budget)
	{
		UIA.IUIAutomationTextRange? start = null;
		UIA.IUIAutomationTextRange? end = null;
		UIA.IUIAutomationTextRange? result = null;

		// Follows first or last children; each level costs one unit of the shared budget, and a
		// chain deeper than 8 levels yields null.
		UIA.IUIAutomationTextRange? Boundary(bool leading, ref int budget)
		{
			var boundary = leading
				? walker.GetFirstChildElement(field)
				: walker.GetLastChildElement(field);
			try
			{
				for (var depth = 1;
					depth <= 8 &&
						boundary is not null &&
						budget-- > 0 &&
						!Expired;
					depth++)
				{
					var descendant = leading
						? walker.GetFirstChildElement(boundary)
						: walker.GetLastChildElement(boundary);
					// A node without children is the leaf; its range must exist and belong to
					// field.
					if (descendant is null)
					{
						var range = RangeFromChildOrUnavailable(pattern, boundary);
						if (range is null ||
							!RangeBelongsToField(range, field, walker))
						{
							Release(range);
							return null;
						}
						return range;
					}
					Release(boundary);
					boundary = descendant;
				}
				return null;
			}
			finally
			{
				Release(boundary);
			}
		}

		try
		{
			start = Boundary(true, ref budget);
			if (start is null || Expired) return null;
			end = Boundary(false, ref budget);
			if (end is null || Expired ||
				!Within(start, document) ||
				!Within(end, document) ||
				start.CompareEndpoints(
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
					end,
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End) > 0)
				return null;
			result = start.Clone();
			result.MoveEndpointByRange(
				UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End,
				end,
				UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End);
			// Checked again because the joined range's enclosing element can differ from those of
			// its ends.
			if (!Within(result, document) ||
				!RangeBelongsToField(result, field, walker))
				return null;
			var selected = result;
			result = null;
			return selected;
		}
		catch (COMException)
		{
			return null;
		}
		finally
		{
			Release(result);
			Release(end);
			Release(start);
		}
	}

	/// <summary>
	/// True when node is field or field is among node's raw-view ancestors, climbing at most 32
	/// parents and stopping at a document or window that is not field.
	/// </summary>
	private bool IsWithinElement(
		UIA.IUIAutomationElement node,
		UIA.IUIAutomationElement field,
		UIA.IUIAutomationTreeWalker walker)
	{
		if (_uia.CompareElements(node, field) != 0) return true;
		UIA.IUIAutomationElement? parent = null;
		try
		{
			parent = walker.GetParentElement(node);
			for (var depth = 0;
				depth < 32 &&
					parent is not null &&
					!Expired;
				depth++)
			{
				if (_uia.CompareElements(parent, field) != 0) return true;
				var type = parent.CurrentControlType;
				if (type ==
						UIA.UIA_ControlTypeIds.UIA_DocumentControlTypeId ||
					type ==
						UIA.UIA_ControlTypeIds.UIA_WindowControlTypeId)
					break;
				var next = walker.GetParentElement(parent);
				Release(parent);
				parent = next;
			}
			return false;
		}
		finally
		{
			Release(parent);
		}
	}

	/// <summary>
	/// Only the invalid-argument HRESULT is turned into null; other errors still propagate.
	/// </summary>
	private static UIA.IUIAutomationTextRange? RangeFromChildOrUnavailable(
		UIA.IUIAutomationTextPattern pattern,
		UIA.IUIAutomationElement node)
	{
		try
		{
			return pattern.RangeFromChild(node);
		}
		catch (ArgumentException exception)
			when (exception.HResult == unchecked((int)0x80070057))
		{
			// UIA defines this as containment failure, not provider failure.
			return null;
		}
	}

	/// <summary>
	/// Returns range's text with text owned by buttons, menu items, toolbars and generated nodes
	/// cut out, or null with the reason passed to report. Collect gathers the excluded ranges
	/// first; the full text is then read once and each excluded run is located by reading the text
	/// before it.
	/// </summary>
	private string? ReadBodyText(
		UIA.IUIAutomationElement element,
		UIA.IUIAutomationTextPattern pattern,
		UIA.IUIAutomationTextRange range,
		UIA.IUIAutomationTextRange field,
		int maximum,
		WindowsContextGeneratedText generated,
		Action<ContextReadIssue>? report = null)
	{
		string? Fail(ContextReadIssue issue)
		{
			report?.Invoke(issue);
			return null;
		}
		if (Expired) return Fail(ContextReadIssue.Deadline);
		if (!Within(range, field)) return Fail(ContextReadIssue.Scope);
		// An empty range needs no tree walk.
		if (range.CompareEndpoints(
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
					range,
					UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End) == 0)
			return string.Empty;
		UIA.IUIAutomationTreeWalker? walker = null;
		UIA.IUIAutomationElement? owner = null;
		UIA.IUIAutomationElementArray? embedded = null;
		var exclusions = new List<UIA.IUIAutomationTextRange>();
		var nodes = 0;
		try
		{
			walker = _uia.RawViewWalker;
			owner = range.GetEnclosingElement();
			if (owner is null || !IsWithinElement(owner, element, walker))
				return Fail(ContextReadIssue.Scope);
			if (!Collect(owner, 0)) return null;
			// A null text, or one longer than the requested maximum, is rejected.
			var selected = range.GetText(maximum);
			if (selected is null || selected.Length > maximum)
				return Fail(ContextReadIssue.Nondisjoint);
			if (exclusions.Count == 0) return selected;
			// Text that fills the limit may be cut short, so exclusion offsets past the cut could
			// not be matched.
			if (selected.Length == maximum)
				return Fail(ContextReadIssue.Maximum);
			// Sorted by start so cut-outs apply left to right and index only grows.
			exclusions.Sort(static (a, b) => a.CompareEndpoints(
				UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
				b,
				UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start));
			var builder = new System.Text.StringBuilder();
			var index = 0;
			// Example: selected "ab[OK]cd" with exclusion "[OK]" gives prefix "ab" (length 2),
			// appends "ab", sets index to 6, and the final append adds "cd", giving "abcd".
			foreach (var exclusion in exclusions)
			{
				if (Expired) return null;
				UIA.IUIAutomationTextRange? prefix = null;
				try
				{
					prefix = range.Clone();
					prefix.MoveEndpointByRange(
						UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End,
						exclusion,
						UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
					var expectedPrefix = prefix.CompareEndpoints(
						UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
						prefix,
						UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End) == 0
						? string.Empty
						: prefix.GetText(maximum);
					var omitted = exclusion.GetText(maximum);
					if (expectedPrefix is null)
						return Fail(ContextReadIssue.Prefix);
					if (omitted is null)
						return Fail(ContextReadIssue.Omitted);
					// A prefix shorter than index means this exclusion starts inside the previous
					// one.
					if (expectedPrefix.Length < index)
						return Fail(ContextReadIssue.Order);
					if (!selected.StartsWith(
							expectedPrefix,
							StringComparison.Ordinal))
						return Fail(ContextReadIssue.PrefixMismatch);
					// The omitted text must follow the prefix directly, confirming both offsets
					// line up.
					if (!selected.AsSpan(expectedPrefix.Length).StartsWith(
							omitted,
							StringComparison.Ordinal))
						return Fail(ContextReadIssue.OmittedMismatch);
					builder.Append(
						selected.AsSpan(
							index,
							expectedPrefix.Length - index));
					index = expectedPrefix.Length + omitted.Length;
				}
				finally
				{
					Release(prefix);
				}
			}
			builder.Append(selected.AsSpan(index));
			return Expired ? null : builder.ToString();
		}
		finally
		{
			foreach (var value in exclusions)
				Release(value);
			Release(embedded);
			Release(owner);
			Release(walker);
		}

		// Depth-first walk of the owner subtree, limited to 32 nodes in all and 8 levels;
		// overlapping nodes either become exclusions or are walked into, and false aborts the
		// whole read.
		bool Collect(
			UIA.IUIAutomationElement node,
			int depth)
		{
			if (Expired ||
				++nodes > 32 ||
				depth > 8)
			{
				Fail(Expired
					? ContextReadIssue.Deadline
					: ContextReadIssue.Budget);
				return false;
			}
			UIA.IUIAutomationTextRange? child = null;
			UIA.IUIAutomationElement? descendant = null;
			try
			{
				// element itself maps to a copy of the field range rather than a RangeFromChild
				// call.
				child = _uia.CompareElements(node, element) != 0
					? field.Clone()
					: RangeFromChildOrUnavailable(pattern, node);
				if (child is null)
				{
					var control = node.CurrentControlType;
					var scrollPart =
						control == UIA.UIA_ControlTypeIds.UIA_ScrollBarControlTypeId ||
						control == UIA.UIA_ControlTypeIds.UIA_ThumbControlTypeId;
					var composite =
						control == UIA.UIA_ControlTypeIds.UIA_GroupControlTypeId ||
						control == UIA.UIA_ControlTypeIds.UIA_PaneControlTypeId;
					// A scroll part, or a childless group or pane, without a range is skipped only
					// when range has no embedded children; any other node without a range fails
					// the read.
					if ((scrollPart || composite) &&
						!generated.IsGenerated(node))
					{
						if (composite)
							descendant = walker.GetFirstChildElement(node);
						// GetChildren is asked at most once per ReadBodyText call and cached in
						// embedded.
						if ((scrollPart || descendant is null) &&
							(embedded ??= range.GetChildren()) is { } same &&
							!Expired && same.Length == 0)
							return true;
					}
					Fail(Expired
						? ContextReadIssue.Deadline
						: ContextReadIssue.Range);
					return false;
				}
				// Nodes wholly before or after range are skipped without descending.
				if (child.CompareEndpoints(
						UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End,
						range,
						UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start) <= 0 ||
					child.CompareEndpoints(
						UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
						range,
						UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End) >= 0)
					return true;
				var role = node.CurrentControlType;
				var generatedControl = role is
					UIA.UIA_ControlTypeIds.UIA_ButtonControlTypeId or
					UIA.UIA_ControlTypeIds.UIA_MenuItemControlTypeId or
					UIA.UIA_ControlTypeIds.UIA_ToolBarControlTypeId;
				// Clamped to range so a cut-out never reaches past the text being read.
				if (generatedControl || generated.IsGenerated(node))
				{
					if (child.CompareEndpoints(
						UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
						range,
						UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start) < 0)
						child.MoveEndpointByRange(
							UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
							range,
							UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
					if (child.CompareEndpoints(
						UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End,
						range,
						UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End) > 0)
						child.MoveEndpointByRange(
							UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End,
							range,
							UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End);
					// Ownership moves to the list, released in the outer finally.
					exclusions.Add(child);
					child = null;
					return true;
				}
				descendant = walker.GetFirstChildElement(node);
				while (descendant is not null && !Expired)
				{
					if (!Collect(descendant, depth + 1))
						return false;
					var next = walker.GetNextSiblingElement(descendant);
					Release(descendant);
					descendant = next;
				}
				return !Expired;
			}
			finally
			{
				Release(descendant);
				Release(child);
			}
		}
	}
}
