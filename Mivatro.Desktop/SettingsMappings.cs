using Mivatro.Application;
using Serilog;

namespace Mivatro.Desktop;
