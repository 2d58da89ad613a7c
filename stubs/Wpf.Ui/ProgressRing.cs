// Stand-in for WPF-UI's ProgressRing (the WPF-UI package is not served here): a plain control that only
// carries the IsIndeterminate flag the app sets; it draws nothing of its own.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

public class ProgressRing : Control
{
    public static readonly DependencyProperty IsIndeterminateProperty =
        DependencyProperty.Register(nameof(IsIndeterminate), typeof(bool), typeof(ProgressRing), new PropertyMetadata(false));

    public bool IsIndeterminate
    {
        get => (bool)GetValue(IsIndeterminateProperty);
        set => SetValue(IsIndeterminateProperty, value);
    }
}
