/*
 * Runs the background update step that checks for a new version and downloads it as one
 * cancellable operation.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using Mivatro.Application;
using Mivatro.Desktop.Localization.Generated;
using Mivatro.Windows.Platform;
using Serilog;
using Velopack;
using Velopack.Locators;

namespace Mivatro.Desktop;

internal interface IUpdateBackgroundCoordinator
{
    Task CheckAndDownloadAsync(CancellationToken cancellationToken);
}
