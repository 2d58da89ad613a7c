using System.Collections.Concurrent;

namespace Mivatro.Desktop;
