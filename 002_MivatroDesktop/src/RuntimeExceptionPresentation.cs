
namespace Mivatro.Desktop;
