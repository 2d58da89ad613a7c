using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mivatro.Desktop.Localization.Generated;

namespace Mivatro.Desktop;
