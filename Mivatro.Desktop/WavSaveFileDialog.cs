using System.Runtime.InteropServices.ComTypes;

namespace Mivatro.Desktop;
