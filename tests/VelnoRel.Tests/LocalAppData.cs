using Xunit;

namespace VelnoRel.Tests;

/// <summary>
/// Points %LocalAppData% (XDG_DATA_HOME on Linux) at a fresh temp folder for each test, so
/// the app's data files land there. Tests that use it share one collection and run one at a time.
/// </summary>
[Collection("LocalAppData")]
public abstract class LocalAppData : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("velnorel-").FullName;

    protected LocalAppData() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);

    protected string AppData(params string[] parts) => Path.Combine([Root, "VelnoRel", .. parts]);

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
