using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace GarviTro.Shared;

/// <summary>
/// Configuración local compartida por el servicio y el Tray (local_settings.json en DataDir).
/// </summary>
public class LocalSettings
{
    public List<string> WatchdogServices { get; set; } = new();
    public DateTime? WatchdogPausedUntil { get; set; }
    public int StartupGracePeriodSeconds { get; set; }
    public bool AutoRestartEnabled { get; set; }
    public string AutoRestartTime { get; set; } = "";
    /// <summary>Días permitidos (DayOfWeek, 0 = domingo); null significa todos los días.</summary>
    public List<int>? AutoRestartDays { get; set; }
    public string? LastAutoRestartDate { get; set; }
    /// <summary>Servidor Relay de RustDesk ("host" o "host:puerto" para la prueba de conexión).</summary>
    public string RustDeskRelayHost { get; set; } = "203.0.113.10";
    public string RustDeskRelayKey { get; set; } = "";
}

public static class LocalConfigManager
{
    public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarviTro");
    private static string SettingsPath => Path.Combine(DataDir, "local_settings.json");

    /// <summary>Devuelve los valores por defecto si el archivo falta o no se puede leer.</summary>
    public static LocalSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var settings = JsonSerializer.Deserialize<LocalSettings>(File.ReadAllText(SettingsPath));
                if (settings != null)
                {
                    settings.WatchdogServices ??= new();
                    settings.AutoRestartTime ??= "";
                    if (string.IsNullOrWhiteSpace(settings.RustDeskRelayHost)) settings.RustDeskRelayHost = new LocalSettings().RustDeskRelayHost;
                    return settings;
                }
            }
        }
        catch { }
        return new LocalSettings();
    }

    public static void Save(LocalSettings settings)
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Permite que el usuario con sesión iniciada (Tray) escriba en DataDir, que crea el servicio como LocalSystem.
    /// </summary>
    public static void EnsureSharedPermissions()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var dir = Directory.CreateDirectory(DataDir);
            var security = dir.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            dir.SetAccessControl(security);
        }
        catch { }
    }
}
