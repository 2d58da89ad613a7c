/*
 * Applies an interface language by id, returning a flag, with a CultureChanged event.
 */
using System;
using System.Windows;

namespace Mivatro.Desktop;

internal interface IUiCultureController
{
    event EventHandler<UiCultureChangedEventArgs>? CultureChanged;

    bool Apply(string? interfaceLanguageId);
}
