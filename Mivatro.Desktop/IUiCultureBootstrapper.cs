/*
 * Single async entry point that sets up the UI culture, cancellable through the passed token.
 */
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Mivatro.Desktop.Localization.Generated;
using Serilog;

namespace Mivatro.Desktop;

internal interface IUiCultureBootstrapper
{
    Task InitializeAsync(CancellationToken cancellationToken);
}
