using Xunit;

// The app keeps its data under %AppData%, which on Linux follows XDG_CONFIG_HOME: one process-wide
// setting, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyrera.Mep.Tests;

/// <summary>
/// Gives each test a fresh, empty %AppData% and removes it afterwards.
/// </summary>
public abstract class AppDataFolder : IDisposable
{
    protected string Root { get; private set; } = "";

    protected AppDataFolder() => UseFreshAppData();

    /// <summary>
    /// Points %AppData% at a new empty folder, e.g. to import into an empty library.
    /// </summary>
    protected void UseFreshAppData()
    {
        Root = Path.Combine(Path.GetTempPath(), "cyrera-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }

    public void Dispose()
    {
        Directory.Delete(Path.Combine(Path.GetTempPath(), "cyrera-tests"), recursive: true);
        GC.SuppressFinalize(this);
    }
}
