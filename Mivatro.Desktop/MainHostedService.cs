using System.Windows.Threading;
using Microsoft.Extensions.Hosting;
using Mivatro.Application;

namespace Mivatro.Desktop;
