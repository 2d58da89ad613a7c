using Mivatro.Application;
using Mivatro.Infrastructure.Configuration;
using Serilog;

namespace Mivatro.Desktop;
