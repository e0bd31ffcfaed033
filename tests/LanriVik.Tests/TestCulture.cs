using System.Globalization;
using System.Runtime.CompilerServices;

namespace LanriVik.Tests;

internal static class TestCulture
{
    // Number and date texts follow the machine's culture; the expected values are written with
    // the invariant culture's separators, so every test thread uses it.
    [ModuleInitializer]
    internal static void UseInvariantCulture() =>
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
}
