using Mivatro.Application;
using Mivatro.Desktop.Localization.Generated;
using Mivatro.Windows.KeyboardProtocol;
using Mivatro.Windows.Platform;
using Serilog;

namespace Mivatro.Desktop;
