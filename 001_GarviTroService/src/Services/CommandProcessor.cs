using System.Diagnostics;
using System.Runtime.Versioning;
using System.ServiceProcess;
using GarviTro.Shared;
using Microsoft.Extensions.Logging;

namespace GarviTro.Service.Services;

/// <summary>
/// Ejecuta los comandos del portal y del Tray. Devuelve el mensaje que se publica como resultado;
/// un comando desconocido o fallido lanza excepción para que se reporte como FAILED.
/// </summary>
[SupportedOSPlatform("windows")]
public class CommandProcessor
{
    private readonly ILogger<CommandProcessor> _logger;

    public CommandProcessor(ILogger<CommandProcessor> logger)
    {
        _logger = logger;
    }

    public async Task<string> ExecuteCommandAsync(string command)
    {
        _logger.LogInformation("Ejecutando comando {Command}", command);
        switch (command)
        {
            case "REBOOT_PC":
                RunShutdown("/r /t 60 /c \"Nexo Monitor: el equipo se reiniciará en 60 segundos.\"");
                return "Reinicio programado: el equipo se reiniciará en 60 segundos.";
            case "ABORT_REBOOT":
                RunShutdown("/a");
                return "Reinicio programado cancelado.";
            case "CLEAR_TEMP":
                return await Task.Run(ClearTempFolders);
            case "RESTART_CONTPAQI":
                var messages = new List<string>();
                foreach (var (key, displayName) in ServiceResolver.MonitoredServiceDefinitions.Where(d => d.DisplayName.Contains("CONTPAQi", StringComparison.OrdinalIgnoreCase)))
                {
                    var resolved = ServiceResolver.Resolve(key, displayName);
                    if (resolved.State != ResolvedServiceState.NotInstalled)
                        messages.Add(await RestartResolvedServiceAsync(resolved));
                }
                return messages.Count > 0 ? string.Join(" ", messages) : "No se encontraron servicios CONTPAQi instalados en este equipo.";
            default:
                throw new InvalidOperationException($"Comando desconocido: {command}");
        }
    }

    /// <summary>
    /// Reinicia un servicio en ejecución, inicia uno detenido o lanza el ejecutable de la entrada; dice qué hizo o por qué no pudo.
    /// </summary>
    public Task<string> RestartResolvedServiceAsync(ResolvedService resolved) => Task.Run(() =>
    {
        try
        {
            if (!string.IsNullOrEmpty(resolved.RealServiceName))
            {
                using var sc = new ServiceController(resolved.RealServiceName);
                sc.Refresh();
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                    return $"El servicio '{resolved.DisplayName}' se reinició correctamente.";
                }
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                    return $"El servicio '{resolved.DisplayName}' se inició correctamente.";
                }
                return $"El servicio '{resolved.DisplayName}' está en estado {sc.Status}; inténtalo de nuevo en unos segundos.";
            }
            if (!string.IsNullOrEmpty(resolved.ExecutablePath) && File.Exists(resolved.ExecutablePath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = resolved.ExecutablePath,
                    WorkingDirectory = Path.GetDirectoryName(resolved.ExecutablePath) ?? "",
                    UseShellExecute = true
                });
                return $"Se inició '{resolved.DisplayName}'.";
            }
            return $"'{resolved.DisplayName}' no está instalado en este equipo.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "No se pudo reiniciar {Service}", resolved.DisplayName);
            return $"No se pudo reiniciar '{resolved.DisplayName}': {ex.Message}";
        }
    });

    private static void RunShutdown(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = "shutdown.exe",
            Arguments = arguments,
            CreateNoWindow = true,
            UseShellExecute = false
        });
    }

    private string ClearTempFolders()
    {
        int filesDeleted = 0;
        long bytesCleaned = 0;
        var tempDirs = new List<string> { Path.GetTempPath() };
        string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (!string.IsNullOrEmpty(windowsDir)) tempDirs.Add(Path.Combine(windowsDir, "Temp"));

        foreach (var dir in tempDirs.Where(Directory.Exists))
        {
            foreach (var file in Directory.EnumerateFiles(dir, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            {
                try
                {
                    var fi = new FileInfo(file);
                    long size = fi.Length;
                    fi.Delete();
                    filesDeleted++;
                    bytesCleaned += size;
                }
                catch { }
            }
        }

        decimal mbCleaned = Math.Round(bytesCleaned / 1048576m, 1);
        _logger.LogInformation("Limpieza de temporales: {Files} archivos, {Mb} MB", filesDeleted, mbCleaned);
        return $"Limpieza completada ({filesDeleted} archivos temporales eliminados, ~{mbCleaned} MB liberados).";
    }
}
