/*
 * Code-behind for a notice control that exposes an Icon image property for its XAML to bind to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mivatro.Desktop.Views;

internal partial class FloatingNoticeView : UserControl
{
    /// <summary>
    /// Registered without metadata, so the default value is null.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(
            nameof(Icon),
            typeof(ImageSource),
            typeof(FloatingNoticeView));

    public ImageSource? Icon
    {
        get => (ImageSource?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public FloatingNoticeView()
    {
        InitializeComponent();
    }
}
