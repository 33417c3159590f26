/*
 * Defines the tray app's data shapes (saved local state, CONTPAQi company entries, CRM API DTOs
 * and the machine snapshot) and two static helpers. MonitorStateStore keeps MonitorLocalState and
 * the device credentials as DPAPI-protected JSON files in the shared data directory. It keeps
 * MachineId and DeviceSecret in step between the two files in both directions.
 * MonitorSystemCollector builds a MonitorSystemSnapshot from WMI, drive, network and registry
 * probes and RustDeskConfigurator. Each probe is guarded, so a failing probe leaves its fields at
 * their defaults and the rest still run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarviTro.Shared;
using GarviTro.Shared.Models;
using Microsoft.Win32;

namespace GarviTro.Tray;

/// <summary>
/// Configuracion local segura del usuario.
/// </summary>
public class MonitorLocalState
{
    /// <summary>
    /// A new GUID is made each time an instance is constructed, so the value only lasts once it is
    /// saved; LoadState replaces it whenever credentials.dat holds both a MachineId and a
    /// DeviceSecret.
    /// </summary>
    public string MachineId { get; set; } = Guid.NewGuid().ToString();
    /// <summary>
    /// Null until assigned; once it is non-blank, SaveState also writes it with MachineId into
    /// credentials.dat.
    /// </summary>
    public string? DeviceSecret { get; set; }

    public string? AccountId { get; set; }
    public string? AccountName { get; set; }
    public string? UserId { get; set; }
    public string? UserName { get; set; }
    public string? UserEmail { get; set; }
    public string? ContactPhone { get; set; }

    /// <summary>
    /// These initializers apply to fresh state and to saved JSON that lacks the property, because
    /// the deserializer leaves missing properties at their initial values.
    /// </summary>
    public string SqlServerInstance { get; set; } = @"localhost\COMPAC";
    public string SqlUser { get; set; } = "sa";
    public string SqlPassword { get; set; } = "";

    /// <summary>Filtro local del inventario; por defecto TODOS.</summary>
    public string SelectedContpaqiSystem { get; set; } = "TODOS";
    public string SelectedCompanyDatabase { get; set; } = "";

    /// <summary>
    /// Flags and timestamps saved with the rest of the state; the nullable ones stay null until
    /// something assigns them.
    /// </summary>
    public bool InitialHardwareRegistered { get; set; }
    public DateTime? FirstRegisteredAt { get; set; }
    public DateTime? LastSnapshotAt { get; set; }
    public decimal? LastDiskFreeGb { get; set; }
    public decimal? LastRamAvailableGb { get; set; }

    public bool TrayCloseHintShown { get; set; }

    /// <summary>
    /// Starts as an empty list, so reports can be added to newly built state without a null check.
    /// </summary>
    public List<SpecialReportDto> LocalCustomReports { get; set; } = new();
}

/// <summary>
/// Empresa CONTPAQi; el combo presenta DisplayLabel = [SystemDisplayName] CompanyName (DatabaseName).
/// </summary>
public class ContpaqiCompanyDto
{
    public int Id { get; set; }
    public string SystemCode { get; set; } = "TODOS";
    public string SystemDisplayName { get; set; } = "General";
    /// <summary>
    /// When true, DisplayLabel is just CompanyName; otherwise SystemDisplayName "Nominas",
    /// CompanyName "Demo" and DatabaseName "ctDemo" give "[Nominas] Demo (ctDemo)".
    /// </summary>
    public bool IsGeneralPlaceholder { get; set; }
    public string CompanyName { get; set; } = "";
    public string DatabaseName { get; set; } = "master";
    public string DataPath { get; set; } = "";

    /// <summary>Linea visible en ComboBox de empresas.</summary>
    public string DisplayLabel => IsGeneralPlaceholder
        ? CompanyName
        : $"[{SystemDisplayName}] {CompanyName} ({DatabaseName})";
}

/// <summary>
/// Respuesta API CRM ligera: permitidos, reportes, vencimientos.
/// </summary>
public class SpecialReportsLicenseResponseDto
{
    /// <summary>
    /// Allowed and Expired are separate flags, and no rule here ties one to the other.
    /// </summary>
    public bool Allowed { get; set; }
    public bool Expired { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? AccountName { get; set; }
    public string Message { get; set; } = "";
    public List<SpecialReportDto> Reports { get; set; } = new();
}

/// <summary>
/// Modelo de snapshot del equipo.
/// </summary>
public class MonitorSystemSnapshot
{
    /// <summary>
    /// These attributes give the snapshot snake_case JSON keys, e.g. RamTotalGb becomes
    /// "ram_total_gb"; under default serializer options the other DTOs here keep their C# property
    /// names.
    /// </summary>
    [JsonPropertyName("hostname")]
    public string Hostname { get; set; } = Environment.MachineName;
    [JsonPropertyName("current_user")]
    public string CurrentUser { get; set; } = Environment.UserName;
    /// <summary>
    /// Collect sets this same string again.
    /// </summary>
    [JsonPropertyName("agent_version")]
    public string AgentVersion { get; set; } = "Monitor-2.0.0";

    /// <summary>
    /// Collect fills the size fields in gigabytes as decimals rounded to two places; a failed probe
    /// leaves 0.
    /// </summary>
    [JsonPropertyName("ram_total_gb")]
    public decimal RamTotalGb { get; set; }
    [JsonPropertyName("ram_available_gb")]
    public decimal RamAvailableGb { get; set; }
    [JsonPropertyName("cpu_cores")]
    public int CpuCores { get; set; }
    [JsonPropertyName("cpu_speed_ghz")]
    public decimal CpuSpeedGhz { get; set; }
    /// <summary>
    /// Taken from the WMI LoadPercentage value of the last processor row read.
    /// </summary>
    [JsonPropertyName("cpu_usage_percent")]
    public decimal CpuUsagePercent { get; set; }
    [JsonPropertyName("disk_total_gb")]
    public decimal DiskTotalGb { get; set; }
    [JsonPropertyName("disk_free_gb")]
    public decimal DiskFreeGb { get; set; }

    [JsonPropertyName("ip_local")]
    public string? IpLocal { get; set; }
    [JsonPropertyName("mac_address")]
    public string? MacAddress { get; set; }
    [JsonPropertyName("rustdesk_id")]
    public string? RustdeskId { get; set; }

    [JsonPropertyName("pending_updates")]
    public int PendingUpdates { get; set; }

    [JsonPropertyName("os_name")]
    public string OsName { get; set; } = "";
    [JsonPropertyName("os_version")]
    public string OsVersion { get; set; } = "";
    [JsonPropertyName("os_build")]
    public string OsBuild { get; set; } = "";
    [JsonPropertyName("cpu_name")]
    public string CpuName { get; set; } = "";
    [JsonPropertyName("windows_status")]
    public string WindowsStatus { get; set; } = "Activado";
    /// <summary>
    /// Collect replaces these two defaults only when Security Center reports at least one product
    /// name.
    /// </summary>
    [JsonPropertyName("antivirus_name")]
    public string AntivirusName { get; set; } = "Windows Defender";
    [JsonPropertyName("firewall_name")]
    public string FirewallName { get; set; } = "Windows Defender Firewall";
    [JsonPropertyName("contpaqi_apps")]
    public List<MonitorContpaqiApp> ContpaqiApps { get; set; } = new();
}

// ==================== CRM API MODELS ====================

/// <summary>Empresa/Organización vinculada a RFC.</summary>
public class AccountDto
{
    public string Id { get; set; } = "";
    public string CommercialName { get; set; } = "";
    public string Rfc { get; set; } = "";
    /// <summary>
    /// A blank or whitespace Rfc shows only the name; "Acme" with Rfc "ABC123" shows "Acme
    /// (ABC123)".
    /// </summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(Rfc) ? CommercialName : $"{CommercialName} ({Rfc})";
}

public class AuthResponseDto
{
    public string? UserId { get; set; }
    public string? UserName { get; set; }
    public string? UserEmail { get; set; }
    public string? AccountId { get; set; }
    public string? AccountName { get; set; }
    public string? Phone { get; set; }
    public string? Role { get; set; }

    /// <summary>Si es True, el celular pertenece a múltiples cuentas y debe mostrarse un diálogo de selección.</summary>
    public bool RequiresAccountSelection { get; set; }
    public string? EnrollmentToken { get; set; }
    public List<AccountDto>? Accounts { get; set; }
}

public class SchedulingSlotDto
{
    public string StartsAt { get; set; } = "";
    public string EndsAt { get; set; } = "";
    public string Label { get; set; } = "";
    public string DateLabel { get; set; } = "";
    /// <summary>
    /// Defaults to one hour when the response omits the field.
    /// </summary>
    public decimal DurationHours { get; set; } = 1m;
    public string AdvisorUri { get; set; } = "";
    public string AdvisorName { get; set; } = "";
    public string EventTypeUri { get; set; } = "";
    public string EventTypeName { get; set; } = "";
    /// <summary>
    /// DateLabel "Lun 3", Label "10:00" and AdvisorName "Asesor" produce "Lun 3 · 10:00 (Asesor)".
    /// </summary>
    public string FullDisplay => $"{DateLabel} · {Label} ({AdvisorName})";
}

/// <summary>Reporte SQL del portal o agregado localmente por el cliente.</summary>
public class SpecialReportDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string SystemCategory { get; set; } = "";
    public string SqlQuery { get; set; } = "";
    public bool IsBuiltIn { get; set; }
}

/// <summary>Respuesta de lite/appointments: cuenta vinculada, horarios y saldo de horas.</summary>
public class LiteAppointmentsInfoDto
{
    public bool Linked { get; set; }
    public string? AccountName { get; set; }
    public string? ContactPhone { get; set; }
    public List<SchedulingSlotDto> Slots { get; set; } = new();
    public bool CanSchedule { get; set; }
    public decimal AvailableHours { get; set; }
    public string Message { get; set; } = "";
}

public class RecentAppointmentDto
{
    public string Id { get; set; } = "";
    public string? InternalFolio { get; set; }
    /// <summary>
    /// A DateTime here, while SchedulingSlotDto carries its times as strings.
    /// </summary>
    public DateTime StartsAt { get; set; }
    public string RequestedSystem { get; set; } = "";
    public string Status { get; set; } = "";
}

public static class MonitorStateStore
{
    /// <summary>
    /// Both files sit under the directory supplied by LocalConfigManager.
    /// </summary>
    public static string DataDir => LocalConfigManager.DataDir;
    public static string ServiceCredentialsPath => Path.Combine(DataDir, "credentials.dat");
    public static string UiStateFilePath => Path.Combine(DataDir, "monitor-ui-state.dat");

    /// <summary>
    /// Reads the UI state file, then reconciles the machine identity with credentials.dat. The
    /// credentials file wins when it holds both values; otherwise a secret found in the state is
    /// written back out.
    /// </summary>
    public static MonitorLocalState LoadState()
    {
        MonitorLocalState state = new();
        try
        {
            if (File.Exists(UiStateFilePath))
            {
                var enc = File.ReadAllBytes(UiStateFilePath);
                // No extra entropy and LocalMachine scope are used, so decryption is tied to this
                // machine rather than to a user account. A file copied from another machine fails
                // here.
                var raw = ProtectedData.Unprotect(enc, null, DataProtectionScope.LocalMachine);
                // Any read, decrypt or parse error falls into the catch and gives a fresh state
                // with a new MachineId.
                state = JsonSerializer.Deserialize<MonitorLocalState>(Encoding.UTF8.GetString(raw)) ?? new MonitorLocalState();
            }
        }
        catch { state = new MonitorLocalState(); }

        // For example, with credentials.dat missing but a saved DeviceSecret present, the else
        // branch recreates credentials.dat from the state's MachineId and secret.
        var creds = LoadServiceCredentials();
        if (creds != null && !string.IsNullOrWhiteSpace(creds.MachineId) && !string.IsNullOrWhiteSpace(creds.DeviceSecret))
        {
            state.MachineId = creds.MachineId;
            state.DeviceSecret = creds.DeviceSecret;
        }
        else if (!string.IsNullOrWhiteSpace(state.DeviceSecret))
        {
            SaveServiceCredentials(state.MachineId, state.DeviceSecret!);
        }
        return state;
    }

    /// <summary>
    /// Writes the state file first, then mirrors the identity into credentials.dat. Every error is
    /// swallowed, so callers get no sign that a save failed.
    /// </summary>
    public static void SaveState(MonitorLocalState state)
    {
        try
        {
            // CreateDirectory does nothing when the directory already exists.
            Directory.CreateDirectory(DataDir);
            var raw = JsonSerializer.Serialize(state);
            var enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(raw), null, DataProtectionScope.LocalMachine);
            File.WriteAllBytes(UiStateFilePath, enc);
            // Only a complete pair is mirrored, so a state without a secret never overwrites
            // existing credentials.
            if (!string.IsNullOrWhiteSpace(state.MachineId) && !string.IsNullOrWhiteSpace(state.DeviceSecret))
            {
                SaveServiceCredentials(state.MachineId, state.DeviceSecret!);
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns null when the file is missing or cannot be decrypted or parsed. A non-null result
    /// can still hold blank fields, which is why LoadState checks both.
    /// </summary>
    public static DeviceCredentials? LoadServiceCredentials()
    {
        try
        {
            if (!File.Exists(ServiceCredentialsPath)) return null;
            var enc = File.ReadAllBytes(ServiceCredentialsPath);
            var raw = ProtectedData.Unprotect(enc, null, DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<DeviceCredentials>(Encoding.UTF8.GetString(raw));
        }
        catch { return null; }
    }

    /// <summary>
    /// Rewrites the whole file with just these two values, replacing any earlier content.
    /// </summary>
    public static void SaveServiceCredentials(string machineId, string deviceSecret)
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            var c = new DeviceCredentials { MachineId = machineId, DeviceSecret = deviceSecret };
            var raw = JsonSerializer.Serialize(c);
            var enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(raw), null, DataProtectionScope.LocalMachine);
            File.WriteAllBytes(ServiceCredentialsPath, enc);
        }
        catch { }
    }
}

public static class MonitorSystemCollector
{
    public static MonitorSystemSnapshot Collect()
    {
        // Starts from Environment values, which later probes may overwrite. For example, the
        // logical ProcessorCount stays in CpuCores only if the WMI processor query gives no
        // parsable NumberOfCores.
        var snapshot = new MonitorSystemSnapshot
        {
            Hostname = Environment.MachineName,
            CurrentUser = Environment.UserDomainName + @"\" + Environment.UserName,
            AgentVersion = "Monitor-2.0.0",
            CpuCores = Environment.ProcessorCount
        };

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Caption, Version, BuildNumber, FreePhysicalMemory FROM Win32_OperatingSystem");
            // Fields are assigned on every row, so if several rows came back the last one would
            // win.
            foreach (ManagementObject mo in searcher.Get())
            {
                snapshot.OsName = (mo["Caption"]?.ToString()?.Trim() ?? "Windows");
                snapshot.OsVersion = (mo["Version"]?.ToString()?.Trim() ?? "");
                snapshot.OsBuild = (mo["BuildNumber"]?.ToString()?.Trim() ?? "");
                // FreePhysicalMemory is in kilobytes: 8,388,608 KB / 1,048,576 = 8.00 GB.
                if (ulong.TryParse(mo["FreePhysicalMemory"]?.ToString(), out var freeKb)) snapshot.RamAvailableGb = Math.Round((decimal)freeKb / (1024 * 1024), 2);
            }
        }
        catch { }

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
            foreach (ManagementObject mo in searcher.Get())
            {
                // TotalPhysicalMemory is in bytes: 17,179,869,184 / 1,073,741,824 = 16.00 GB. The
                // divisor fits in an int, and the division is done in decimal.
                if (ulong.TryParse(mo["TotalPhysicalMemory"]?.ToString(), out var totalBytes)) snapshot.RamTotalGb = Math.Round((decimal)totalBytes / (1024 * 1024 * 1024), 2);
            }
        }
        catch { }

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, NumberOfCores, MaxClockSpeed, LoadPercentage FROM Win32_Processor");
            foreach (ManagementObject mo in searcher.Get())
            {
                snapshot.CpuName = (mo["Name"]?.ToString()?.Trim() ?? "Procesador x64");
                // On a machine with several processor rows, the last row's name, cores, clock and
                // load are kept.
                if (int.TryParse(mo["NumberOfCores"]?.ToString(), out var cores)) snapshot.CpuCores = cores;
                // MaxClockSpeed is in MHz: 3600 gives 3.6 GHz.
                if (int.TryParse(mo["MaxClockSpeed"]?.ToString(), out var clock)) snapshot.CpuSpeedGhz = Math.Round((decimal)clock / 1000, 2);
                // A null LoadPercentage fails to parse, and the usage stays 0.
                if (decimal.TryParse(mo["LoadPercentage"]?.ToString(), out var usage)) snapshot.CpuUsagePercent = usage;
            }
        }
        catch { }

        try
        {
            // Prefers a ready drive whose name starts with C, then any ready drive. With none,
            // both disk sizes stay 0.
            var drive = DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady && d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase))
                     ?? DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady);
            if (drive != null)
            {
                snapshot.DiskTotalGb = Math.Round((decimal)drive.TotalSize / (1024 * 1024 * 1024), 2);
                snapshot.DiskFreeGb = Math.Round((decimal)drive.AvailableFreeSpace / (1024 * 1024 * 1024), 2);
            }
        }
        catch { }

        try
        {
            // Picks the first interface that is up, is not loopback and has an IPv4 unicast
            // address, so IpLocal and MacAddress come from the same adapter.
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork));
            if (nic != null)
            {
                // Formats each byte as two uppercase hex digits joined by colons, e.g.
                // 00:1A:2B:3C:4D:5E.
                snapshot.MacAddress = string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                snapshot.IpLocal = nic.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address.ToString();
            }
        }
        catch { }

        // Each call has its own try, so a failure in one probe does not skip the ones after it.
        try { snapshot.RustdeskId = RustDeskConfigurator.GetRustDeskId(); } catch { }
        try { snapshot.ContpaqiApps = DetectContpaqiApps(); } catch { }
        try { snapshot.AntivirusName = GetSecurityCenterProduct("AntivirusProduct", "Windows Defender"); } catch { }
        try { snapshot.FirewallName = GetSecurityCenterProduct("FirewallProduct", "Windows Defender Firewall"); } catch { }

        return snapshot;
    }

    /// <summary>
    /// Queries the root\SecurityCenter2 namespace for the given class. Distinct display names are
    /// joined with ", ", e.g. "ProductA, ProductB". No names or any error returns the fallback.
    /// </summary>
    private static string GetSecurityCenterProduct(string wmiClass, string fallback)
    {
        try
        {
            var found = new List<string>();
            using var searcher = new ManagementObjectSearcher("root\\SecurityCenter2", $"SELECT displayName FROM {wmiClass}");
            foreach (ManagementObject mo in searcher.Get())
            {
                var name = mo["displayName"]?.ToString()?.Trim();
                // The duplicate check uses List.Contains, which is case-sensitive, so names that
                // differ only in case are both kept.
                if (!string.IsNullOrEmpty(name) && !found.Contains(name)) found.Add(name);
            }
            return found.Count > 0 ? string.Join(", ", found) : fallback;
        }
        catch { return fallback; }
    }

    /// <summary>
    /// Scans the native and WOW6432Node uninstall keys under HKLM for entries whose DisplayName
    /// contains "CONTPAQ", ignoring case. Version and Path may be null when the entry lacks those
    /// values.
    /// </summary>
    private static List<MonitorContpaqiApp> DetectContpaqiApps()
    {
        var apps = new List<MonitorContpaqiApp>();
        var roots = new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };
        foreach (var root in roots)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(root);
                // A missing uninstall root is skipped rather than treated as an error.
                if (key == null) continue;
                foreach (var subName in key.GetSubKeyNames())
                {
                    using var sub = key.OpenSubKey(subName);
                    var display = sub?.GetValue("DisplayName")?.ToString();
                    if (string.IsNullOrWhiteSpace(display)) continue;
                    if (display.Contains("CONTPAQ", StringComparison.OrdinalIgnoreCase))
                    {
                        // Removes duplicates by trimmed name, ignoring case, so when a product
                        // appears in both roots the native entry found first is kept.
                        if (apps.Any(a => a.ProductName.Equals(display.Trim(), StringComparison.OrdinalIgnoreCase))) continue;
                        apps.Add(new MonitorContpaqiApp { ProductName = display.Trim(), Version = sub?.GetValue("DisplayVersion")?.ToString(), Path = sub?.GetValue("InstallLocation")?.ToString() });
                    }
                }
            }
            catch { }
        }
        return apps;
    }
}
