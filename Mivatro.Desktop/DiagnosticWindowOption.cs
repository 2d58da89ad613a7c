/*
 * Pairs a diagnostic window's identifier with the name shown for it.
 */
namespace Mivatro.Desktop;

internal sealed record DiagnosticWindowOption(
	string Id,
	string DisplayName);
