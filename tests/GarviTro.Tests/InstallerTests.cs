using System.Text.Json;

namespace GarviTro.Tests;

/// <summary>The installer's build output is what gets installed and what an update carries.</summary>
public class InstallerTests
{
    [Fact]
    public void InstallerOutputHoldsEveryRuntimeFileTheServiceNeeds()
    {
        string dir = Path.Combine(ServiceHarness.RepoRoot, "002_GarviTroInstaller", "bin", ServiceHarness.Configuration, "net10.0-windows");
        using var deps = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "GarviTro.Service.deps.json")));
        var missing = new List<string>();
        foreach (var target in deps.RootElement.GetProperty("targets").EnumerateObject())
            foreach (var library in target.Value.EnumerateObject())
            {
                // "runtime" files sit beside the program; "runtimeTargets" keep their runtimes/... path.
                if (library.Value.TryGetProperty("runtime", out var runtime))
                    missing.AddRange(runtime.EnumerateObject().Select(f => Path.GetFileName(f.Name)).Where(f => !File.Exists(Path.Combine(dir, f))));
                if (library.Value.TryGetProperty("runtimeTargets", out var runtimeTargets))
                    missing.AddRange(runtimeTargets.EnumerateObject().Select(f => f.Name).Where(f => !File.Exists(Path.Combine(dir, f))));
            }
        Assert.Empty(missing);
    }
}
