using System.Runtime.CompilerServices;

namespace JalveTor.Tests;

/// <summary>Every test runs with ApplicationData, LocalApplicationData and Documents under a temporary home.</summary>
internal static class TestHome
{
    public static readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jalvetor-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath answers "" for a folder that does not exist, so all three are made first.
        Environment.SetEnvironmentVariable("HOME", Path);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(System.IO.Path.Combine(Path, ".config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(System.IO.Path.Combine(Path, ".local", "share")).FullName);
        Directory.CreateDirectory(System.IO.Path.Combine(Path, "Documents"));
    }
}
