using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Vector = System.Windows.Vector;

namespace Mivatro.Desktop.Views;
