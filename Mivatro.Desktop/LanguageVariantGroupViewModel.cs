/*
 * Wraps one language's variant options for binding. Each variant is shown under its native locale
 * name when the shared catalog has one. The chosen variant is kept by Id when the names are
 * relocalized.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using Mivatro.Application;

namespace Mivatro.Desktop;

internal sealed partial class LanguageVariantGroupViewModel : ObservableObject
{
	private readonly IReadOnlyList<SettingsOption> _sourceVariants;

	internal LanguageVariantGroupViewModel(
		LanguageVariantGroup group)
	{
		LanguageId = group.LanguageId;
		LanguageName = group.LanguageName;
		_sourceVariants = group.Variants;
		Variants = LocalizeVariants();
		// Falls back to the first variant when the stored id matches none; an empty variant list
		// throws here.
		SelectedVariant = Variants.FirstOrDefault(option =>
				option.Id == group.SelectedVariantId)
			?? Variants.First();
	}

	public string LanguageId { get; }
	public string LanguageName { get; }
	[ObservableProperty] private SettingsOption _selectedVariant;
	public IReadOnlyList<SettingsOption> Variants { get; private set; }

	internal void RefreshLocalization()
	{
		var selectedVariantId = SelectedVariant.Id;
		Variants = LocalizeVariants();
		OnPropertyChanged(nameof(Variants));
		// Localized options are new record instances, so the selection is re-pointed to the new
		// one with the same Id.
		SelectedVariant = Variants.FirstOrDefault(option =>
				option.Id == selectedVariantId)
			?? Variants.First();
	}

	private IReadOnlyList<SettingsOption> LocalizeVariants()
	{
		return _sourceVariants
			.Select(option => option with
			{
				DisplayName = SharedLocalizationCatalog.GetNativeLocaleName(option.Id)
					?? option.DisplayName
			})
			.ToArray();
	}
}
