/*
 * Decides whether dictated text needs a space or line feed added so it does not run into existing
 * field text. Resolve gets a plan from ResolvePlan and applies it to the canonical text, keeping
 * both the original and the delivered form. ResolvePlan returns Direct unless the evidence is
 * complete, allows adaptation, and describes a caret sitting only beside zero-width padding at the
 * start or end of real content. Single-line fields get spaces; any other field kind gets line
 * feeds.
 */
using Mivatro.Domain;

namespace Mivatro.Application;

/// <summary>
/// Keeps the canonical text next to the text actually delivered; IsAdapted is true whenever a
/// separator was added.
/// </summary>
public readonly record struct VoiceInsertionBoundaryResolution(
	string CanonicalText,
	string DeliveryText,
	VoiceInsertionBoundaryPlan Plan)
{
	public bool IsAdapted => Plan != VoiceInsertionBoundaryPlan.Direct;
}

public sealed class VoiceInsertionBoundaryResolver
{
	private const string BoundarySpace = " ";
	private const string BoundaryLineFeed = "\n";
	/// <summary>
	/// Zero-width space, which char.IsWhiteSpace does not treat as whitespace, so it must be
	/// skipped explicitly as padding.
	/// </summary>
	private const char EditorPaddingCharacter = '\u200B';

	public VoiceInsertionBoundaryResolution Resolve(
		string canonicalText,
		TextBoundaryEvidence? evidence)
	{
		ArgumentNullException.ThrowIfNull(canonicalText);

		var plan = ResolvePlan(evidence);
		var deliveryText = plan switch
		{
			VoiceInsertionBoundaryPlan.LeadingSpace =>
				BoundarySpace + canonicalText,
			VoiceInsertionBoundaryPlan.LeadingLineFeed =>
				BoundaryLineFeed + canonicalText,
			VoiceInsertionBoundaryPlan.TrailingSpace =>
				canonicalText + BoundarySpace,
			VoiceInsertionBoundaryPlan.TrailingLineFeed =>
				canonicalText + BoundaryLineFeed,
			_ => canonicalText
		};

		return new VoiceInsertionBoundaryResolution(canonicalText, deliveryText, plan);
	}

	public VoiceInsertionBoundaryPlan ResolvePlan(TextBoundaryEvidence? evidence)
	{
		// Each failed check falls back to Direct, so missing or partial evidence never changes the
		// delivered text.
		if (
			evidence is not { IsComplete: true } ||
			!evidence.IsStrongTargetPolicy ||
			!evidence.BoundaryAdaptationAllowed ||
			evidence.SelectionLocation < 0 ||
			evidence.SelectionLength < 0 ||
			string.IsNullOrEmpty(evidence.ExistingText))
		{
			return VoiceInsertionBoundaryPlan.Direct;
		}

		var text = evidence.ExistingText;
		var length = text.Length;
		// Rejects a selection that runs past the text, so the slices below stay in range: length
		// 5, location 3, selection length 3 exceeds the remaining 2 and returns Direct.
		if (
			evidence.SelectionLocation > (long)length ||
			evidence.SelectionLength > (long)length - evidence.SelectionLocation)
		{
			return VoiceInsertionBoundaryPlan.Direct;
		}

		// All on an empty string is true, so a caret at index 0 counts as sitting at the start of
		// content.
		var left = text[..evidence.SelectionLocation];
		var right = text[(evidence.SelectionLocation + evidence.SelectionLength)..];
		if (
			evidence.SelectionLength == 0 &&
			AllEditorPadding(left) &&
			ContainsEffectiveContent(right))
		{
			// Any field kind other than SingleLine takes the line-feed path.
			return evidence.FieldKind != TextDeliveryFieldKind.SingleLine
				? MultiLineStart(right)
				: SingleLineStart(right);
		}

		if (
			evidence.SelectionLength == 0 &&
			AllEditorPadding(right) &&
			ContainsEffectiveContent(left))
		{
			return evidence.FieldKind != TextDeliveryFieldKind.SingleLine
				? MultiLineEnd(left)
				: SingleLineEnd(left);
		}

		return VoiceInsertionBoundaryPlan.Direct;
	}

	/// <summary>
	/// Only the first non-padding character counts: for "hello" the plan is TrailingSpace, giving
	/// "text hello"; existing whitespace already separates, so the plan is Direct.
	/// </summary>
	private static VoiceInsertionBoundaryPlan SingleLineStart(string right)
	{
		foreach (var character in right)
		{
			if (IsEditorPadding(character))
			{
				continue;
			}

			return char.IsWhiteSpace(character)
				? VoiceInsertionBoundaryPlan.Direct
				: VoiceInsertionBoundaryPlan.TrailingSpace;
		}

		return VoiceInsertionBoundaryPlan.Direct;
	}

	private static VoiceInsertionBoundaryPlan SingleLineEnd(string left)
	{
		for (var index = left.Length - 1; index >= 0; index--)
		{
			var character = left[index];
			if (IsEditorPadding(character))
			{
				continue;
			}

			return char.IsWhiteSpace(character)
				? VoiceInsertionBoundaryPlan.Direct
				: VoiceInsertionBoundaryPlan.LeadingSpace;
		}

		return VoiceInsertionBoundaryPlan.Direct;
	}

	/// <summary>
	/// Spaces and tabs are skipped, so "  hello" still gets TrailingLineFeed, while a line break
	/// that is already there gives Direct.
	/// </summary>
	private static VoiceInsertionBoundaryPlan MultiLineStart(string right)
	{
		foreach (var character in right)
		{
			if (IsEditorPadding(character))
			{
				continue;
			}

			if (!char.IsWhiteSpace(character))
			{
				return VoiceInsertionBoundaryPlan.TrailingLineFeed;
			}

			if (IsLineSeparator(character))
			{
				return VoiceInsertionBoundaryPlan.Direct;
			}
		}

		return VoiceInsertionBoundaryPlan.TrailingLineFeed;
	}

	/// <summary>
	/// Scans backward: "hello " skips the space and yields LeadingLineFeed, giving "\ntext";
	/// "hello\n" yields Direct.
	/// </summary>
	private static VoiceInsertionBoundaryPlan MultiLineEnd(string left)
	{
		for (var index = left.Length - 1; index >= 0; index--)
		{
			var character = left[index];
			if (IsEditorPadding(character))
			{
				continue;
			}

			if (!char.IsWhiteSpace(character))
			{
				return VoiceInsertionBoundaryPlan.LeadingLineFeed;
			}

			if (IsLineSeparator(character))
			{
				return VoiceInsertionBoundaryPlan.Direct;
			}
		}

		return VoiceInsertionBoundaryPlan.LeadingLineFeed;
	}

	private static bool AllEditorPadding(string value) =>
		value.All(IsEditorPadding);

	private static bool ContainsEffectiveContent(string value) =>
		value.Any(character => !char.IsWhiteSpace(character) && !IsEditorPadding(character));

	private static bool IsEditorPadding(char character) =>
		character == EditorPaddingCharacter;

	/// <summary>
	/// Covers CR, LF and the Unicode line and paragraph separators.
	/// </summary>
	private static bool IsLineSeparator(char character) =>
		character is '\n' or '\r' or '\u2028' or '\u2029';
}
