using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using GarviTro.Shared;
using GarviTro.Shared.Ipc;
using GarviTro.Shared.Models;

// The tests share DataDir and the process's TMPDIR: never run two at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarviTro.Tests;

/// <summary>
/// Starts the portal stand-in and the built service as processes, the way the README does, with
/// TMPDIR and GARVITRO_SCM_DIR pointed at fresh scratch folders and an empty DataDir.
/// </summary>
public sealed class ServiceHarness : IDisposable
{
    private static readonly string RunRoot = Path.Combine(Path.GetTempPath(), "garvitro-tests", Guid.NewGuid().ToString("N"));
    public string Scratch { get; } = Path.Combine(RunRoot, Guid.NewGuid().ToString("N"));
    // One temp folder for the whole run, emptied for each test: .NET fixes a process's pipe folder
    // (the temp folder off Windows) at its first pipe.
    public string TempDir => Path.Combine(RunRoot, "tmp");
    public string ScmDir => Path.Combine(Scratch, "scm");
    public string PortalUrl { get; } = $"http://127.0.0.1:{FreePort()}";

    private readonly List<string> _portalLines = new();
    private readonly List<string> _serviceLines = new();
    private Process? _portal;
    private Process? _service;
    private readonly string? _previousTmp = Environment.GetEnvironmentVariable("TMPDIR");

    public ServiceHarness()
    {
        if (Directory.Exists(TempDir)) Directory.Delete(TempDir, true);
        Directory.CreateDirectory(TempDir);
        Directory.CreateDirectory(ScmDir);
        if (Directory.Exists(LocalConfigManager.DataDir)) Directory.Delete(LocalConfigManager.DataDir, true);
        Directory.CreateDirectory(LocalConfigManager.DataDir);
        // The pipe lives under the temp folder off Windows, so the test's own client must share it.
        Environment.SetEnvironmentVariable("TMPDIR", TempDir);
    }

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "GarviTro.sln"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    public static string Configuration => new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    public void AddScmService(string name, string displayName, string status) =>
        File.WriteAllLines(Path.Combine(ScmDir, name), [displayName, status]);

    public string ScmStatus(string name) => File.ReadAllLines(Path.Combine(ScmDir, name))[1];

    public void StartPortal(params string[] args)
    {
        _portal = Launch(Path.Combine(RepoRoot, "stubs", "portal", "bin", Configuration, "net10.0", "GarviTro.PortalStub.dll"),
            ["--urls", PortalUrl, .. args], _portalLines);
        Assert.True(WaitFor(() => CanConnect(PortalUrl), 20), "the portal stand-in did not start");
    }

    public void StartService()
    {
        _service = Launch(Path.Combine(RepoRoot, "001_GarviTroService", "bin", Configuration, "net10.0", "GarviTro.Service.dll"),
            [], _serviceLines);
    }

    private Process Launch(string dll, string[] args, List<string> output)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        psi.ArgumentList.Add(dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["TMPDIR"] = TempDir;
        psi.Environment["GARVITRO_SCM_DIR"] = ScmDir;
        psi.Environment["Portal__BaseUrl"] = PortalUrl + "/api/monitor/";
        psi.Environment["Logging__Console__FormatterName"] = "simple";
        psi.Environment["Logging__Console__FormatterOptions__SingleLine"] = "true";
        var p = new Process { StartInfo = psi };
        DataReceivedEventHandler collect = (_, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
        p.OutputDataReceived += collect;
        p.ErrorDataReceived += collect;
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    public string[] PortalLines { get { lock (_portalLines) return _portalLines.ToArray(); } }
    public string[] ServiceLines { get { lock (_serviceLines) return _serviceLines.ToArray(); } }

    public string WaitForPortalLine(string prefix, string contains = "", int seconds = 30)
    {
        string? line = null;
        WaitFor(() => (line = PortalLines.FirstOrDefault(l => l.StartsWith(prefix) && l.Contains(contains))) != null, seconds);
        Assert.True(line != null, $"portal never printed {prefix} {contains}:\n{string.Join("\n", PortalLines)}\n--- service:\n{string.Join("\n", ServiceLines.TakeLast(40))}");
        return line!;
    }

    public static bool WaitFor(Func<bool> condition, double seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            try { if (condition()) return true; } catch (IOException) { }
            Thread.Sleep(200);
        }
        try { return condition(); } catch (IOException) { return false; }
    }

    public static string DataFile(string name) => Path.Combine(LocalConfigManager.DataDir, name);

    public static string ReadAlert() => File.Exists(DataFile("tray_alert.txt")) ? File.ReadAllText(DataFile("tray_alert.txt")) : "";

    /// <summary>credentials.dat as the tray reads it.</summary>
    public static DeviceCredentials? ReadCredentials() => GarviTro.Tray.MonitorStateStore.LoadServiceCredentials();

    /// <summary>Appends a message to DataDir/tray_cmd_queue.txt, as a shell or the tray does when the pipe is down.</summary>
    public static void QueueMessage(IpcMessageType type, string payload) =>
        File.AppendAllText(DataFile("tray_cmd_queue.txt"), JsonSerializer.Serialize(new IpcMessage { Type = type, Payload = payload }) + Environment.NewLine);

    /// <summary>Waits until the service's first heartbeat has stored the portal's settings.</summary>
    public void WaitForFirstHeartbeat()
    {
        WaitForPortalLine("HEARTBEAT ");
        Assert.True(WaitFor(() => File.Exists(DataFile("tray_settings.json")), 15), "settings were not written");
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static bool CanConnect(string url)
    {
        try
        {
            using var c = new TcpClient();
            var uri = new Uri(url);
            c.Connect(uri.Host, uri.Port);
            return true;
        }
        catch (SocketException) { return false; }
    }

    public void Dispose()
    {
        foreach (var p in new[] { _service, _portal })
        {
            try { if (p != null && !p.HasExited) { p.Kill(true); p.WaitForExit(5000); } } catch { }
            p?.Dispose();
        }
        Environment.SetEnvironmentVariable("TMPDIR", _previousTmp);
        try { Directory.Delete(Scratch, true); } catch { }
    }
}
