using System.Text.Json.Serialization;

namespace GarviTro.Shared.Models;

/// <summary>
/// Reporte del servicio para el heartbeat; mismos nombres snake_case que el snapshot del Tray.
/// </summary>
public class SystemInfo
{
    [JsonPropertyName("hostname")] public string Hostname { get; set; } = "";
    [JsonPropertyName("current_user")] public string CurrentUser { get; set; } = "";
    [JsonPropertyName("agent_version")] public string AgentVersion { get; set; } = "";
    [JsonPropertyName("os_name")] public string OsName { get; set; } = "";
    [JsonPropertyName("os_version")] public string OsVersion { get; set; } = "";
    [JsonPropertyName("os_build")] public string OsBuild { get; set; } = "";
    [JsonPropertyName("ram_total_gb")] public decimal RamTotalGb { get; set; }
    [JsonPropertyName("ram_available_gb")] public decimal RamAvailableGb { get; set; }
    [JsonPropertyName("cpu_name")] public string CpuName { get; set; } = "";
    [JsonPropertyName("cpu_cores")] public int CpuCores { get; set; }
    [JsonPropertyName("cpu_speed_ghz")] public decimal CpuSpeedGhz { get; set; }
    [JsonPropertyName("cpu_usage_percent")] public decimal CpuUsagePercent { get; set; }
    [JsonPropertyName("disk_total_gb")] public decimal DiskTotalGb { get; set; }
    [JsonPropertyName("disk_free_gb")] public decimal DiskFreeGb { get; set; }
    [JsonPropertyName("ip_local")] public string? IpLocal { get; set; }
    [JsonPropertyName("mac_address")] public string? MacAddress { get; set; }
    [JsonPropertyName("contpaqi_apps")] public List<MonitorContpaqiApp> ContpaqiApps { get; set; } = new();
    [JsonPropertyName("windows_status")] public string WindowsStatus { get; set; } = "";
    [JsonPropertyName("antivirus_name")] public string AntivirusName { get; set; } = "";
    [JsonPropertyName("firewall_name")] public string FirewallName { get; set; } = "";
    [JsonPropertyName("pending_updates")] public int? PendingUpdates { get; set; }
    [JsonPropertyName("backapps_fingerprint")] public string? BackappsFingerprint { get; set; }
    [JsonPropertyName("rustdesk_id")] public string? RustdeskId { get; set; }
    [JsonPropertyName("tsplus_installed")] public bool TsplusInstalled { get; set; }
    [JsonPropertyName("tsplus_version")] public string? TsplusVersion { get; set; }
    [JsonPropertyName("tsplus_active_users")] public int? TsplusActiveUsers { get; set; }
}
