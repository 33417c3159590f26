using System.Diagnostics;
using System.IO.Compression;
using Microsoft.Extensions.Logging;

namespace GarviTro.Service.Services;

/// <summary>
/// Consulta agent/latest al iniciar y cada 6 horas; si hay una versión más nueva descarga el paquete
/// (zip con la salida del instalador), lo extrae en la carpeta temporal y ejecuta GarviTro.Installer.exe --update.
/// </summary>
public class AutoUpdater
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    private readonly ApiClient _apiClient;
    private readonly ILogger<AutoUpdater> _logger;

    public AutoUpdater(ApiClient apiClient, ILogger<AutoUpdater> logger)
    {
        _apiClient = apiClient;
        _logger = logger;
    }

    public async Task StartLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await CheckAndUpdateAsync(ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogError(ex, "Error en la actualización automática");
            }
            await Task.Delay(CheckInterval, ct);
        }
    }

    private async Task CheckAndUpdateAsync(CancellationToken ct)
    {
        var release = await _apiClient.GetLatestAgentAsync(ct);
        var current = typeof(AutoUpdater).Assembly.GetName().Version ?? new Version(1, 0, 0);
        if (release == null || !Version.TryParse(release.Version, out var latest) || latest <= current)
        {
            _logger.LogInformation("AUTO-UPDATE: El agente {Current} está al día.", current);
            return;
        }

        _logger.LogInformation("AUTO-UPDATE: Nueva versión {Latest} disponible (actual {Current}). Descargando...", latest, current);
        string workDir = Path.Combine(Path.GetTempPath(), "GarviTroUpdate", latest.ToString());
        if (Directory.Exists(workDir)) Directory.Delete(workDir, true);
        Directory.CreateDirectory(workDir);

        string zipPath = Path.Combine(workDir, "package.zip");
        await _apiClient.DownloadFileAsync(release.Url, zipPath, ct);
        string extractDir = Path.Combine(workDir, "package");
        ZipFile.ExtractToDirectory(zipPath, extractDir, overwriteFiles: true);

        string installer = Path.Combine(extractDir, "GarviTro.Installer.exe");
        _logger.LogInformation("AUTO-UPDATE: Ejecutando {Installer} --update", installer);
        Process.Start(new ProcessStartInfo
        {
            FileName = installer,
            Arguments = "--update",
            WorkingDirectory = extractDir,
            UseShellExecute = false,
            CreateNoWindow = true
        });
    }
}
