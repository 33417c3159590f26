using System.Diagnostics;
using System.Net.Sockets;

namespace GarviTro.Shared;

public class RustDeskSetupResult
{
    public bool IsConfigured { get; set; }
    public string? RustDeskId { get; set; }
    public string Status { get; set; } = "";
}

/// <summary>
/// Instala RustDesk (con el instalador que acompaña al programa) si falta, lo apunta al Relay de Nexo
/// (host y llave de LocalSettings), lee su ID y prueba la conexión con el Relay. Lo usan el Tray y el instalador.
/// </summary>
public static class RustDeskConfigurator
{
    private const int DefaultRelayPort = 21117;
    private static readonly TimeSpan RelayTimeout = TimeSpan.FromSeconds(3);

    private static string RelayHostSetting => LocalConfigManager.Load().RustDeskRelayHost.Trim();
    private static string RelayHostName => RelayHostSetting.Split(':')[0];

    public static async Task<RustDeskSetupResult> CheckOrConfigureOnStartupAsync()
    {
        string? exe = FindRustDeskExe();
        if (exe == null)
            return new RustDeskSetupResult { Status = "RustDesk no está instalado. Usa 'Recibir Soporte Remoto' para instalarlo y configurarlo." };

        bool configured = IsPointedAtRelay() || await ApplyRelayConfigurationAsync(exe);
        return BuildResult(configured);
    }

    public static async Task<RustDeskSetupResult> EnsureInstalledAndConfiguredAsync(Action<string>? onProgress = null)
    {
        string? exe = FindRustDeskExe();
        if (exe == null)
        {
            string? installer = Directory.GetFiles(AppContext.BaseDirectory, "rustdesk*.exe").FirstOrDefault();
            if (installer == null)
                return new RustDeskSetupResult { Status = "RustDesk no está instalado y no se encontró su instalador junto al programa." };

            onProgress?.Invoke("Instalando RustDesk en modo silencioso...");
            try
            {
                using var setup = Process.Start(new ProcessStartInfo(installer, "--silent-install") { UseShellExecute = true, Verb = "runas" });
                if (setup != null) await setup.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(3));
            }
            catch (Exception ex)
            {
                return new RustDeskSetupResult { Status = "No se pudo instalar RustDesk: " + ex.Message };
            }

            for (int i = 0; i < 30 && (exe = FindRustDeskExe()) == null; i++) await Task.Delay(2000);
            if (exe == null)
                return new RustDeskSetupResult { Status = "La instalación de RustDesk no terminó correctamente." };
        }

        onProgress?.Invoke($"Configurando RustDesk con el Relay de Nexo ({RelayHostName})...");
        bool configured = await ApplyRelayConfigurationAsync(exe);
        onProgress?.Invoke("Obteniendo el ID de RustDesk...");
        return BuildResult(configured);
    }

    public static async Task<bool> CheckRelayConnectivityAsync()
    {
        string[] parts = RelayHostSetting.Split(':');
        int port = parts.Length > 1 && int.TryParse(parts[1], out int p) ? p : DefaultRelayPort;
        try
        {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(RelayTimeout);
            await client.ConnectAsync(parts[0], port, cts.Token);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>El ID que reporta RustDesk (rustdesk.exe --get-id), o null si no está instalado o no responde.</summary>
    public static string? GetRustDeskId()
    {
        string? exe = FindRustDeskExe();
        if (exe == null) return null;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(exe, "--get-id")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            });
            if (process == null) return null;
            var output = process.StandardOutput.ReadToEndAsync();
            if (!output.Wait(TimeSpan.FromSeconds(10))) { try { process.Kill(); } catch { } return null; }
            string id = output.Result.Trim();
            return id.Length > 0 && id.All(char.IsDigit) ? id : null;
        }
        catch
        {
            return null;
        }
    }

    public static void LaunchRustDeskWindow()
    {
        string? exe = FindRustDeskExe();
        if (exe == null) return;
        try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true }); } catch { }
    }

    private static RustDeskSetupResult BuildResult(bool configured)
    {
        string? id = GetRustDeskId();
        string status = configured
            ? $"RustDesk configurado con el Relay de Nexo ({RelayHostName})" + (id != null ? $" · ID {id}." : "; el ID aún no está disponible.")
            : "RustDesk está instalado, pero no se pudo aplicar la configuración del Relay de Nexo (se requiere permiso de administrador).";
        return new RustDeskSetupResult { IsConfigured = configured, RustDeskId = id, Status = status };
    }

    private static string? FindRustDeskExe()
    {
        foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            string root = Environment.GetFolderPath(folder);
            if (string.IsNullOrEmpty(root)) continue;
            string exe = Path.Combine(root, "RustDesk", "rustdesk.exe");
            if (File.Exists(exe)) return exe;
        }
        return null;
    }

    // RustDesk guarda sus opciones en RustDesk2.toml, del usuario o del perfil del servicio.
    private static bool IsPointedAtRelay()
    {
        var configFiles = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RustDesk", "config", "RustDesk2.toml"),
            @"C:\Windows\ServiceProfiles\LocalService\AppData\Roaming\RustDesk\config\RustDesk2.toml"
        };
        string quotedHost = $"'{RelayHostName}'";
        try
        {
            return configFiles.Where(File.Exists).Any(f => File.ReadAllLines(f).Any(line =>
                line.Trim().StartsWith("custom-rendezvous-server", StringComparison.OrdinalIgnoreCase)
                && line.Contains(quotedHost)));
        }
        catch
        {
            return false;
        }
    }

    // Las opciones de RustDesk requieren permisos de administrador: se aplican en un solo proceso elevado.
    private static async Task<bool> ApplyRelayConfigurationAsync(string exe)
    {
        var settings = LocalConfigManager.Load();
        string host = RelayHostName;
        var commands = new List<string>
        {
            $"\"{exe}\" --option custom-rendezvous-server {host}",
            $"\"{exe}\" --option relay-server {host}"
        };
        if (!string.IsNullOrWhiteSpace(settings.RustDeskRelayKey))
            commands.Add($"\"{exe}\" --option key {settings.RustDeskRelayKey.Trim()}");
        try
        {
            using var process = Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + string.Join(" & ", commands) + "\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            if (process == null) return false;
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(1));
            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }
}
