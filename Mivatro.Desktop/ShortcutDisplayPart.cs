/*
 * Text segment with a width plus prompt and error flags, both off by default.
 */
namespace Mivatro.Desktop;

internal sealed record ShortcutDisplayPart(
	string Text,
	double Width,
	bool IsPrompt = false,
	bool IsError = false);
