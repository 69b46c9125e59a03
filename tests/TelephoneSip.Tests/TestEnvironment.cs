using System.Runtime.CompilerServices;

namespace TelephoneSip.Tests;

/// <summary>
/// Points the program's data folder (AppPaths, under the user's local application data) at a
/// temporary folder before any test runs, so no test reads or writes a real user's data.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "telephonesip-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("HOME", Root);
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string NewFolder()
    {
        var path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
