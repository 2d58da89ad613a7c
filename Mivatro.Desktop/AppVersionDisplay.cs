namespace Mivatro.Desktop;

using System;
using System.Reflection;

internal static class AppVersionDisplay
{
    internal static string Current => Format(typeof(AppVersionDisplay).Assembly.GetName().Version);

    internal static string Format(Version? assemblyVersion)
        => "V " + (assemblyVersion?.ToString(3) ?? "unknown");
}
