using System.Diagnostics;
using System.ServiceProcess;

namespace GarviTro.Shared;

public enum ResolvedServiceState
{
    NotInstalled,
    Stopped,
    StartPending,
    Running,
    StopPending,
    Starting = StartPending
}

public class ResolvedService
{
    public ResolvedServiceState State { get; set; } = ResolvedServiceState.NotInstalled;
    public string? RealServiceName { get; set; }
    public string DisplayName { get; set; } = "";
    public string? ExecutablePath { get; set; }
}

/// <summary>
/// Resuelve las claves lógicas que vigilan el Tray y el Watchdog a servicios de Windows reales
/// (por nombre exacto y luego por nombre visible) o, si no son servicios, a su ejecutable.
/// </summary>
public static class ServiceResolver
{
    public static readonly IReadOnlyList<(string Key, string DisplayName)> MonitoredServiceDefinitions = new List<(string, string)>
    {
        ("GarviTroService", "Nexo Monitor"),
        ("MSSQL$COMPAC", "SQL Server (COMPAC)"),
        ("AppKeyLicenseServer", "CONTPAQi Servidor de Licencias (AppKey)"),
        ("SACIServer", "CONTPAQi Servidor de Aplicaciones (SACI)"),
        ("CONTPAQiMonitorServicios", "CONTPAQi Monitor de Servicios")
    };

    // Entradas que no son servicios de Windows sino programas: se consideran en ejecución mientras su proceso corre.
    private static readonly Dictionary<string, string> ProgramEntries = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CONTPAQiMonitorServicios"] = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Compac", "Monitor de Servicios", "MonitorServicios.exe")
    };

    public static ResolvedService Resolve(string key, string? displayName = null)
    {
        displayName ??= MonitoredServiceDefinitions.FirstOrDefault(d => d.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).DisplayName ?? key;
        var result = new ResolvedService { DisplayName = displayName };

        try
        {
            var services = ServiceController.GetServices();
            try
            {
                var sc = services.FirstOrDefault(s => s.ServiceName.Equals(key, StringComparison.OrdinalIgnoreCase))
                      ?? services.FirstOrDefault(s => s.DisplayName.Equals(key, StringComparison.OrdinalIgnoreCase)
                                                   || s.DisplayName.Equals(displayName, StringComparison.OrdinalIgnoreCase));
                if (sc != null)
                {
                    result.RealServiceName = sc.ServiceName;
                    result.State = MapStatus(sc.Status);
                    return result;
                }
            }
            finally
            {
                foreach (var s in services) s.Dispose();
            }
        }
        catch { }

        if (ProgramEntries.TryGetValue(key, out var exe) && File.Exists(exe))
        {
            result.ExecutablePath = exe;
            result.State = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)).Length > 0
                ? ResolvedServiceState.Running
                : ResolvedServiceState.Stopped;
        }
        return result;
    }

    /// <summary>
    /// False, con el nombre en <paramref name="pending"/>, mientras alguna instancia de SQL Server
    /// (MSSQLSERVER o MSSQL$...) está iniciando.
    /// </summary>
    public static bool AreAllInstalledSqlInstancesReady(out string pending)
    {
        pending = "";
        try
        {
            foreach (var sc in ServiceController.GetServices())
            {
                using (sc)
                {
                    bool isSql = sc.ServiceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                              || sc.ServiceName.StartsWith("MSSQL$", StringComparison.OrdinalIgnoreCase);
                    if (isSql && sc.Status == ServiceControllerStatus.StartPending)
                    {
                        pending = sc.ServiceName;
                        return false;
                    }
                }
            }
        }
        catch { }
        return true;
    }

    private static ResolvedServiceState MapStatus(ServiceControllerStatus status) => status switch
    {
        ServiceControllerStatus.Running => ResolvedServiceState.Running,
        ServiceControllerStatus.StartPending or ServiceControllerStatus.ContinuePending => ResolvedServiceState.StartPending,
        ServiceControllerStatus.StopPending or ServiceControllerStatus.PausePending => ResolvedServiceState.StopPending,
        _ => ResolvedServiceState.Stopped
    };
}
