using Mivatro.Application.Localization;

namespace Mivatro.Desktop;
