namespace Mivatro.Desktop;
