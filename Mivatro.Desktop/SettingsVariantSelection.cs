/*
 * Pairs a language id with the variant option chosen for it.
 */
using Mivatro.Application;

namespace Mivatro.Desktop;

internal sealed record SettingsVariantSelection(
	string LanguageId,
	SettingsOption Variant);
