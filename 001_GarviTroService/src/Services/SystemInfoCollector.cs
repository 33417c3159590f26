/*
 * Builds one SystemInfo snapshot of the local Windows machine from a series of independent probes:
 * WMI queries for OS, memory, CPU and the C: drive, the first active IPv4 network interface,
 * registry values, files on disk and a qwinsta child process. Collect fills the object section by
 * section and wraps each section in a try/catch, so a failing probe only logs an error and leaves
 * its properties unset by this method. The private helpers catch their own failures and return a
 * placeholder string, null or a default tuple instead of throwing. The pending update count comes
 * from the static, cached WindowsUpdateChecker rather than from a live query.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using GarviTro.Shared.Models;
using Microsoft.Extensions.Logging;

namespace GarviTro.Service.Services;

/// <summary>
/// Recopila información del sistema: OS, CPU, RAM, disco, red, CONTPAQi.
/// </summary>
[SupportedOSPlatform("windows")]
public class SystemInfoCollector
{
    private readonly ILogger<SystemInfoCollector> _logger;

    public SystemInfoCollector(ILogger<SystemInfoCollector> logger)
    {
        _logger = logger;
    }

    public SystemInfo Collect()
    {
        // Hostname, user and agent version are set before any probe runs, so they are present even
        // if every later section fails; the version falls back to "1.0.0" when the assembly
        // carries none.
        var info = new SystemInfo
        {
            Hostname = Environment.MachineName,
            CurrentUser = GetCurrentUser(),
            AgentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0"
        };

        try
        {
            // === OS ===
            using (var searcher = new ManagementObjectSearcher("SELECT Caption, Version, BuildNumber, FreePhysicalMemory FROM Win32_OperatingSystem"))
            {
                // Each returned row overwrites the previous values, so if several rows came back,
                // the last one would win.
                foreach (ManagementObject obj in searcher.Get())
                {
                    info.OsName = obj["Caption"]?.ToString() ?? "";
                    info.OsVersion = obj["Version"]?.ToString() ?? "";
                    info.OsBuild = obj["BuildNumber"]?.ToString() ?? "";

                    // FreePhysicalMemory is reported in kilobytes, so the divisor is 1024 × 1024;
                    // 8388608 KB gives 8.00. A missing or non-numeric value leaves RamAvailableGb
                    // untouched.
                    if (ulong.TryParse(obj["FreePhysicalMemory"]?.ToString(), out var freeKb))
                        info.RamAvailableGb = Math.Round(freeKb / 1048576m, 2); // KB to GB
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error collecting system info");
        }

        try
        {
            // === RAM total ===
            using (var searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    // TotalPhysicalMemory is in bytes, so the divisor is 1024³; 17179869184 bytes
                    // gives 16.00.
                    if (ulong.TryParse(obj["TotalPhysicalMemory"]?.ToString(), out var totalBytes))
                        info.RamTotalGb = Math.Round(totalBytes / 1073741824m, 2); // bytes to GB
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error collecting system info");
        }

        try
        {
            // === CPU ===
            using (var searcher = new ManagementObjectSearcher("SELECT Name, NumberOfCores, MaxClockSpeed, LoadPercentage FROM Win32_Processor"))
            {
                // With several processor sockets, each Win32_Processor row overwrites the last, so
                // the name, core count, speed and load describe only the final row and are not
                // summed.
                foreach (ManagementObject obj in searcher.Get())
                {
                    info.CpuName = obj["Name"]?.ToString() ?? "";
                    if (int.TryParse(obj["NumberOfCores"]?.ToString(), out var cores))
                        info.CpuCores = cores;
                    // MaxClockSpeed is in MHz; 3600 becomes 3.6 GHz after dividing by 1000 and
                    // rounding to two places.
                    if (int.TryParse(obj["MaxClockSpeed"]?.ToString(), out var mhz))
                        info.CpuSpeedGhz = Math.Round(mhz / 1000m, 2);
                    // LoadPercentage may come back empty; TryParse then fails and CpuUsagePercent
                    // keeps its previous value.
                    if (int.TryParse(obj["LoadPercentage"]?.ToString(), out var load))
                        info.CpuUsagePercent = load;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error collecting system info");
        }

        try
        {
            // === Disco C: ===
            using (var searcher = new ManagementObjectSearcher("SELECT Size, FreeSpace FROM Win32_LogicalDisk WHERE DeviceID='C:'"))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    if (ulong.TryParse(obj["Size"]?.ToString(), out var sizeBytes))
                        info.DiskTotalGb = Math.Round(sizeBytes / 1073741824m, 2);
                    if (ulong.TryParse(obj["FreeSpace"]?.ToString(), out var freeBytes))
                        info.DiskFreeGb = Math.Round(freeBytes / 1073741824m, 2);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error collecting system info");
        }

        try
        {
            // === Red ===
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n =>
                    n.OperationalStatus == OperationalStatus.Up &&
                    n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork));

            if (nic != null)
            {
                // Each MAC byte becomes two uppercase hex digits joined by colons; bytes 0x00,
                // 0x1A and 0x2B give "00:1A:2B". An interface with no physical address yields an
                // empty string.
                info.MacAddress = string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                // Only the first IPv4 address on the chosen interface is reported, even if the
                // interface has several.
                var ipAddr = nic.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                if (ipAddr != null)
                    info.IpLocal = ipAddr.Address.ToString();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error collecting system info");
        }

        // === CONTPAQi ===
        try
        {
            // A new detector is created on every Collect call, and its result replaces
            // ContpaqiApps wholesale.
            var detector = new ContpaqiDetector();
            info.ContpaqiApps = detector.DetectApps();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error detecting CONTPAQi apps");
        }

        // === Windows/Seguridad ===
        try
        {
            // These assignments share a single try, so an exception from any one of them skips the
            // rest of the block. The helpers in this class catch their own errors.
            info.WindowsStatus = GetWindowsActivationStatus();
            info.AntivirusName = GetSecurityCenterProduct("AntivirusProduct");
            info.FirewallName = GetSecurityCenterProduct("FirewallProduct");
            // This call returns the cached count and may be null while the background search has
            // not yet completed.
            info.PendingUpdates = WindowsUpdateChecker.GetPendingUpdatesCount();
            info.BackappsFingerprint = GetBackappsFingerprint();
            info.RustdeskId = GetRustDeskId();
            
            var tsplusInfo = GetTSplusInfo();
            info.TsplusInstalled = tsplusInfo.Installed;
            info.TsplusVersion = tsplusInfo.Version;
            info.TsplusActiveUsers = tsplusInfo.Users;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error collecting security info");
        }

        return info;
    }

    /// <summary>
    /// Returns "Activado" as soon as any product that has a partial key reports LicenseStatus 1. It
    /// returns "No activado" when none does, including when the query returns no rows, and
    /// "Desconocido" when WMI throws.
    /// </summary>
    private string GetWindowsActivationStatus()
    {
        try
        {
            // Query SoftwareLicensingProduct for the activation status
            using var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT LicenseStatus FROM SoftwareLicensingProduct WHERE PartialProductKey IS NOT NULL");
            foreach (ManagementObject obj in searcher.Get())
            {
                var status = obj["LicenseStatus"]?.ToString();
                if (status == "1")
                    return "Activado"; // 1 means Licensed
            }
            return "No activado";
        }
        catch
        {
            return "Desconocido";
        }
    }

    /// <summary>
    /// productClass is placed directly into the FROM clause, so callers pass a root\SecurityCenter2
    /// class name such as AntivirusProduct or FirewallProduct. Display names are deduplicated with
    /// an exact, case-sensitive match and joined with ", " in query order; an empty result gives
    /// "Ninguno detectado".
    /// </summary>
    private string GetSecurityCenterProduct(string productClass)
    {
        try
        {
            var names = new List<string>();
            using var searcher = new ManagementObjectSearcher("root\\SecurityCenter2", $"SELECT displayName FROM {productClass}");
            foreach (ManagementObject obj in searcher.Get())
            {
                var name = obj["displayName"]?.ToString();
                if (!string.IsNullOrEmpty(name) && !names.Contains(name))
                {
                    names.Add(name);
                }
            }
            
            if (names.Any()) return string.Join(", ", names);
            return "Ninguno detectado";
        }
        catch
        {
            // Fallback for Windows Server without SecurityCenter2
            if (productClass.Contains("AntivirusProduct", StringComparison.OrdinalIgnoreCase) || productClass.Contains("FirewallProduct", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The fallback looks only at the WinDefend and MpsSvc services and reports a
                    // product only when its service state is Running. Any other outcome, including
                    // an error in this query, falls through to "Desconocido".
                    using var searcher = new ManagementObjectSearcher("SELECT Name, State FROM Win32_Service WHERE Name='WinDefend' OR Name='MpsSvc'");
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        var name = obj["Name"]?.ToString();
                        var state = obj["State"]?.ToString();
                        if (name == "WinDefend" && productClass.Contains("AntivirusProduct") && state == "Running")
                            return "Windows Defender";
                        if (name == "MpsSvc" && productClass.Contains("FirewallProduct") && state == "Running")
                            return "Windows Defender Firewall";
                    }
                } catch { }
            }
            return "Desconocido";
        }
    }

    /// <summary>
    /// Obtiene el nombre o dominio del usuario actualmente conectado en la consola
    /// utilizando WMI (Win32_ComputerSystem) para evitar problemas de contexto de cuenta.
    /// </summary>
    private string GetCurrentUser()
    {
        // If WMI throws or returns no non-empty UserName, the method falls back to
        // Environment.UserName of the running process.
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
            foreach (System.Management.ManagementObject obj in searcher.Get())
            {
                var user = obj["UserName"]?.ToString();
                if (!string.IsNullOrEmpty(user))
                {
                    return user; // Formato típico: DOMINIO\Usuario
                }
            }
        }
        catch (Exception)
        {
        }

        // Fallback a la variable de entorno del proceso (aunque siempre será SYSTEM en servicios)
        return Environment.UserName;
    }

    /// <summary>
    /// Tries three registry locations in a fixed order and returns the first fingerprint value
    /// found, converted by ParseFingerprint. It returns null when no location has the value or when
    /// any step throws, and the warning below is logged only after all three locations miss.
    /// </summary>
    private string? GetBackappsFingerprint()
    {
        try
        {
            _logger.LogInformation("Buscando BackApps fingerprint...");
            
            // Intentar buscar en diferentes vistas del registro y rutas alternativas
            using (var localMachine = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
            {
                // Ruta 1: WOW6432Node (para apps de 32 bits en OS de 64 bits)
                using (var wow64Key = localMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\ADSoft"))
                {
                    if (wow64Key != null)
                    {
                        var val = wow64Key.GetValue("fingerprint");
                        if (val != null)
                        {
                            _logger.LogInformation("Encontrado en Reg64 WOW6432Node");
                            return ParseFingerprint(val);
                        }
                    }
                }
                
                // Ruta 2: Registro de 32 bits sin WOW6432Node (para el agente x86)
                using (var defaultKey32 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                using (var softwareKey32 = defaultKey32.OpenSubKey(@"SOFTWARE\ADSoft"))
                {
                    if (softwareKey32 != null)
                    {
                        var val = softwareKey32.GetValue("fingerprint");
                        if (val != null)
                        {
                            _logger.LogInformation("Encontrado en Reg32 SOFTWARE");
                            return ParseFingerprint(val);
                        }
                    }
                }

                // Ruta adicional: llave por defecto
                using (var softwareKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\ADSoft"))
                {
                    if (softwareKey != null)
                    {
                        var val = softwareKey.GetValue("fingerprint");
                        if (val != null)
                        {
                            _logger.LogInformation("Encontrado en Default WOW6432Node");
                            return ParseFingerprint(val);
                        }
                    }
                }
                
                _logger.LogWarning("No se encontro la llave de BackApps");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error reading BackApps fingerprint");
        }
        return null;
    }

    /// <summary>
    /// A binary value becomes uppercase hex with no separators, so the bytes 0x0A and 0xFF give
    /// "0AFF". Any other type, such as a string or a DWORD, is turned into text with ToString.
    /// </summary>
    private string ParseFingerprint(object value)
    {
        if (value is byte[] bytes)
        {
            // Los fingerprints suelen ser binarios, los convertimos a hex
            return BitConverter.ToString(bytes).Replace("-", "").ToUpperInvariant();
        }
        return value.ToString() ?? "";
    }

    /// <summary>
    /// Builds a list of candidate config paths, with the fixed service-profile and ProgramData
    /// locations first and then each user profile under C:\Users. It scans them in that order and
    /// returns the first non-empty id value, or null if none is found or an error occurs.
    /// </summary>
    private string? GetRustDeskId()
    {
        try
        {
            _logger.LogInformation("Buscando RustDesk ID...");
            
            // Lista de ubicaciones posibles
            var configPaths = new List<string>
            {
                @"C:\Windows\ServiceProfiles\LocalService\AppData\Roaming\RustDesk\config\RustDesk2.toml",
                @"C:\Windows\ServiceProfiles\LocalService\AppData\Roaming\RustDesk\config\RustDesk.toml",
                @"C:\Windows\System32\config\systemprofile\AppData\Roaming\RustDesk\config\RustDesk2.toml",
                @"C:\Windows\System32\config\systemprofile\AppData\Roaming\RustDesk\config\RustDesk.toml",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RustDesk", "config", "RustDesk2.toml"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RustDesk", "config", "RustDesk.toml")
            };

            // The user-profile scan has its own try so that an unreadable C:\Users only logs a
            // warning and the fixed paths are still checked.
            try
            {
                var usersDir = new DirectoryInfo(@"C:\Users");
                if (usersDir.Exists)
                {
                    foreach (var userDir in usersDir.GetDirectories())
                    {
                        var userConfigDir = Path.Combine(userDir.FullName, @"AppData\Roaming\RustDesk\config");
                        // Both file names are added only when the profile's config folder exists,
                        // with RustDesk2.toml ahead of RustDesk.toml.
                        if (Directory.Exists(userConfigDir))
                        {
                            configPaths.Add(Path.Combine(userConfigDir, "RustDesk2.toml"));
                            configPaths.Add(Path.Combine(userConfigDir, "RustDesk.toml"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error escaneando directorios de usuarios para RustDesk");
            }

            foreach (var filePath in configPaths)
            {
                if (File.Exists(filePath))
                {
                    // A read error is not caught per file, so one unreadable candidate ends the
                    // whole search through the outer catch, which returns null.
                    var lines = File.ReadAllLines(filePath);
                    foreach (var line in lines)
                    {
                        // Limpiamos la línea
                        var clean = line.Trim();
                        
                        // Si la línea comienza con 'id' directamente (ignorando mayúsculas/minúsculas)
                        if (clean.StartsWith("id", StringComparison.OrdinalIgnoreCase))
                        {
                            // Separamos por '=' permitiendo que el valor contenga '='
                            var parts = clean.Split(new[] { '=' }, 2);
                            // A trimmed line that starts with "id" in any case qualifies, whatever
                            // letters follow. If it has no '=', the split gives a single part and
                            // the line is skipped.
                            if (parts.Length == 2)
                            {
                                // Surrounding spaces are removed first, then single or double
                                // quotes, so the line id = '123456789' yields 123456789.
                                var rawVal = parts[1].Trim().Trim('\'', '"');
                                if (!string.IsNullOrEmpty(rawVal))
                                {
                                    _logger.LogInformation("RustDesk ID encontrado en {path}: {id}", filePath, rawVal);
                                    return rawVal;
                                }
                            }
                        }
                    }
                }
            }
            
            _logger.LogInformation("No se encontró configuración de RustDesk.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error buscando RustDesk ID");
        }
        return null;
    }

    /// <summary>
    /// TSplus counts as installed only when AdminTool.exe exists at this fixed path; otherwise the
    /// method returns (false, null, null). The version prefers FileVersion and falls back to
    /// ProductVersion.
    /// </summary>
    private (bool Installed, string? Version, int? Users) GetTSplusInfo()
    {
        bool installed = false;
        string? version = null;
        int? users = null;
        
        try
        {
            string tsplusPath = @"C:\Program Files (x86)\TSplus\UserDesktop\files\AdminTool.exe";
            if (File.Exists(tsplusPath))
            {
                installed = true;
                var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(tsplusPath);
                version = fvi.FileVersion ?? fvi.ProductVersion;
                
                // Count users using qwinsta
                try
                {
                    var process = new System.Diagnostics.Process();
                    process.StartInfo.FileName = "qwinsta";
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();
                    // Reading all of standard output before calling WaitForExit keeps the child
                    // process from blocking on a full output pipe.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    
                    // Count lines containing "Active" or "Activo"
                    int count = 0;
                    // Every output line that contains "Active" or "Activo" in any case adds one,
                    // so the count is of matching session rows. If qwinsta fails, Users stays null
                    // while Installed and Version are still returned.
                    foreach (var line in output.Split('\n'))
                    {
                        if (line.Contains("Activo", StringComparison.OrdinalIgnoreCase) || line.Contains("Active", StringComparison.OrdinalIgnoreCase))
                        {
                            count++;
                        }
                    }
                    users = count;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error executing qwinsta");
                }
            }
        }
        catch(Exception ex)
        {
            _logger.LogWarning(ex, "Error checking TSplus info");
        }
        
        return (installed, version, users);
    }
}
