// Stand-in for Windows' service manager (System.ServiceProcess.ServiceController) off Windows.
// A service is a file in $GARVITRO_SCM_DIR (default /var/lib/garvitro-scm) named after the
// service: first line its display name, second line its status. Start and Stop change the status.
namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7
}

public class ServiceController : IDisposable
{
    public static string ManagerDir =>
        Environment.GetEnvironmentVariable("GARVITRO_SCM_DIR") is { Length: > 0 } dir ? dir : "/var/lib/garvitro-scm";

    private string FilePath => Path.Combine(ManagerDir, ServiceName);

    public string ServiceName { get; }
    public string DisplayName { get; private set; } = "";
    public ServiceControllerStatus Status { get; private set; }

    public ServiceController(string name)
    {
        ServiceName = name;
        Refresh();
    }

    public static ServiceController[] GetServices()
    {
        if (!Directory.Exists(ManagerDir)) return [];
        return Directory.GetFiles(ManagerDir).Select(f => new ServiceController(Path.GetFileName(f))).ToArray();
    }

    public void Refresh()
    {
        if (!File.Exists(FilePath))
            throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");
        var lines = File.ReadAllLines(FilePath);
        DisplayName = lines.Length > 0 ? lines[0] : ServiceName;
        Status = lines.Length > 1 && Enum.TryParse(lines[1].Trim(), out ServiceControllerStatus s) ? s : ServiceControllerStatus.Stopped;
    }

    public void Start() => SetStatus(ServiceControllerStatus.Stopped, ServiceControllerStatus.Running);

    public void Stop() => SetStatus(ServiceControllerStatus.Running, ServiceControllerStatus.Stopped);

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        for (Refresh(); Status != desiredStatus; Refresh())
        {
            if (DateTime.UtcNow >= deadline)
                throw new System.TimeoutException("Time out has expired and the operation has not been completed.");
            Thread.Sleep(250);
        }
    }

    private void SetStatus(ServiceControllerStatus required, ServiceControllerStatus next)
    {
        Refresh();
        if (Status != required)
            throw new InvalidOperationException($"Cannot change service {ServiceName} from {Status} to {next}.");
        File.WriteAllLines(FilePath, [DisplayName, next.ToString()]);
        Status = next;
    }

    public void Dispose() { }
}
