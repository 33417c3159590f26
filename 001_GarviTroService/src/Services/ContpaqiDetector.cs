using System.Runtime.Versioning;
using GarviTro.Shared.Models;
using Microsoft.Win32;

namespace GarviTro.Service.Services;

/// <summary>
/// Detecta los productos CONTPAQi instalados en las llaves Uninstall del registro (64 y 32 bits).
/// </summary>
[SupportedOSPlatform("windows")]
public class ContpaqiDetector
{
    private static readonly string[] UninstallRoots =
    {
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
    };

    public List<MonitorContpaqiApp> DetectApps()
    {
        var apps = new List<MonitorContpaqiApp>();
        foreach (var root in UninstallRoots)
        {
            using var key = Registry.LocalMachine.OpenSubKey(root);
            if (key == null) continue;
            foreach (var name in key.GetSubKeyNames())
            {
                using var entry = key.OpenSubKey(name);
                var product = entry?.GetValue("DisplayName")?.ToString()?.Trim();
                if (string.IsNullOrEmpty(product) || !product.Contains("CONTPAQ", StringComparison.OrdinalIgnoreCase)) continue;
                if (apps.Exists(a => a.ProductName.Equals(product, StringComparison.OrdinalIgnoreCase))) continue;
                apps.Add(new MonitorContpaqiApp
                {
                    ProductName = product,
                    Version = entry?.GetValue("DisplayVersion")?.ToString(),
                    Path = entry?.GetValue("InstallLocation")?.ToString()
                });
            }
        }
        return apps;
    }
}
