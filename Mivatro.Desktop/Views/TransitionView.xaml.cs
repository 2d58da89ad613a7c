/*
 * Code-behind whose only job is loading the control's XAML markup.
 */
using System.Windows.Controls;

namespace Mivatro.Desktop.Views;

internal partial class TransitionView : UserControl
{
    public TransitionView() => InitializeComponent();
}
