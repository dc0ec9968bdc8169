namespace IMAGEsize.Tests;

/// <summary>Points Kern at the built core, and the core's data and trash at a test's own folder.</summary>
static class KernUmgebung
{
    public static void Setzen(string ordner)
    {
        Environment.SetEnvironmentVariable("IMAGESIZE_KERN",
            Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "imagesize-kern.exe" : "imagesize-kern"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(ordner, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(ordner, "share"));
    }
}
