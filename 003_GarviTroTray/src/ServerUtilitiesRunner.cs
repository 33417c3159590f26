using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace GarviTro.Tray;

/// <summary>
/// Utilidades del servidor (vista Utilidades). Cada acción devuelve el mensaje que muestra la ventana;
/// las que requieren administrador piden elevación y, si el usuario la rechaza, lanzan la excepción.
/// </summary>
public static class ServerUtilitiesRunner
{
    /// <summary>Cambia (y habilita) el login 'sa' conectándose con Autenticación de Windows.</summary>
    public static async Task<(bool Success, string Message)> ChangeSqlSaPasswordWindowsAuthAsync(string server, string newPassword)
    {
        try
        {
            using var conn = new SqlConnection(SpecialReportsManager.BuildConnectionString(server, "", "", "master"));
            await conn.OpenAsync();
            using var cmd = new SqlCommand(@"
                DECLARE @sql nvarchar(max) = N'ALTER LOGIN [sa] WITH PASSWORD = ' + QUOTENAME(@NuevaPassword, N'''') + N'; ALTER LOGIN [sa] ENABLE;';
                EXEC (@sql);", conn);
            cmd.Parameters.AddWithValue("@NuevaPassword", newPassword);
            await cmd.ExecuteNonQueryAsync();
            return (true, $"✅ La contraseña del usuario 'sa' en {server} se actualizó y el login quedó habilitado.");
        }
        catch (Exception ex)
        {
            return (false, $"No se pudo cambiar la contraseña de 'sa' en {server}: {ex.Message}");
        }
    }

    /// <summary>Abre la consola clásica (sqlcmd con Autenticación de Windows) para cambiar la contraseña de 'sa'.</summary>
    public static void LaunchClassicSqlPasswordBatch()
    {
        string batch = Path.Combine(Path.GetTempPath(), "nexo_sa_password.cmd");
        File.WriteAllLines(batch, new[]
        {
            "@echo off",
            "title Cambio de contrasena 'sa' - SQL Server (consola clasica)",
            "set INSTANCIA=localhost\\COMPAC",
            "set /p INSTANCIA=Instancia de SQL Server [localhost\\COMPAC]: ",
            "set /p NUEVA=Nueva contrasena para 'sa': ",
            "sqlcmd -S \"%INSTANCIA%\" -E -v NuevaPassword=\"%NUEVA%\" -Q \"ALTER LOGIN [sa] WITH PASSWORD = N'$(NuevaPassword)'; ALTER LOGIN [sa] ENABLE;\"",
            "if errorlevel 1 (echo. & echo No se pudo cambiar la contrasena.) else (echo. & echo Contrasena de 'sa' actualizada.)",
            "pause"
        });
        Process.Start(new ProcessStartInfo("cmd.exe", $"/k \"{batch}\"") { UseShellExecute = true, Verb = "runas" });
    }

    public static async Task<string> OpenContpaqiAndSqlFirewallPortsAsync()
    {
        var lines = new List<string>();
        void AddRule(string name, string rule)
        {
            lines.Add($"netsh advfirewall firewall delete rule name=\"{name}\" >nul 2>&1");
            lines.Add($"netsh advfirewall firewall add rule name=\"{name}\" dir=in action=allow {rule} enable=yes");
        }

        AddRule("Nexo - SQL Server (TCP 1433)", "protocol=TCP localport=1433");
        AddRule("Nexo - SQL Server Browser (UDP 1434)", "protocol=UDP localport=1434");
        var programs = FindSqlServerExecutables().Concat(FindContpaqiExecutables()).ToList();
        foreach (var exe in programs)
        {
            AddRule($"Nexo - {Path.GetFileNameWithoutExtension(exe)}", $"program=\"{exe}\"");
        }

        await RunElevatedBatchAsync(lines);
        return $"Reglas de entrada creadas: puertos TCP 1433 y UDP 1434 de SQL Server y {programs.Count} programa(s) de SQL Server y CONTPAQi.";
    }

    public static async Task<string> ForceContpaqiRunAsAdminAsync()
    {
        var programs = FindContpaqiExecutables().ToList();
        if (programs.Count == 0) return "No se encontraron ejecutables CONTPAQi en este equipo.";

        const string layersKey = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
        await RunElevatedBatchAsync(programs.Select(exe => $"reg add \"{layersKey}\" /v \"{exe}\" /t REG_SZ /d \"~ RUNASADMIN\" /f"));
        return $"✅ {programs.Count} ejecutable(s) CONTPAQi configurados para ejecutarse siempre como Administrador.";
    }

    public static async Task<string> DisableUacAsync()
    {
        await RunElevatedBatchAsync(new[]
        {
            @"reg add ""HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"" /v EnableLUA /t REG_DWORD /d 0 /f"
        });
        return "UAC deshabilitado (EnableLUA=0). Reinicia el equipo para que el cambio surta efecto.";
    }

    public static async Task<string> HideServerManagerAtLogonAsync()
    {
        await RunElevatedBatchAsync(new[]
        {
            @"reg add ""HKLM\SOFTWARE\Microsoft\ServerManager"" /v DoNotOpenServerManagerAtLogon /t REG_DWORD /d 1 /f",
            @"schtasks /Change /TN ""Microsoft\Windows\Server Manager\ServerManager"" /Disable >nul 2>&1",
            "exit /b 0"
        });
        return "✅ Server Manager ya no se abrirá al iniciar sesión.";
    }

    private static IEnumerable<string> FindContpaqiExecutables() =>
        ExecutablesUnder(new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles }
            .Select(f => Path.Combine(Environment.GetFolderPath(f), "Compac")))
        .Where(exe => !Path.GetFileName(exe).StartsWith("unins", StringComparison.OrdinalIgnoreCase));

    private static IEnumerable<string> FindSqlServerExecutables()
    {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft SQL Server");
        if (!Directory.Exists(root)) return Enumerable.Empty<string>();
        return Directory.GetDirectories(root, "MSSQL*")
            .Select(dir => Path.Combine(dir, "MSSQL", "Binn", "sqlservr.exe"))
            .Where(File.Exists);
    }

    private static IEnumerable<string> ExecutablesUnder(IEnumerable<string> roots) =>
        roots.Distinct(StringComparer.OrdinalIgnoreCase)
             .Where(Directory.Exists)
             .SelectMany(root => Directory.EnumerateFiles(root, "*.exe", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
             .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>Ejecuta las líneas en un solo cmd elevado (un solo aviso UAC). Un rechazo de UAC lanza Win32Exception.</summary>
    private static async Task RunElevatedBatchAsync(IEnumerable<string> lines)
    {
        string batch = Path.Combine(Path.GetTempPath(), $"nexo_util_{Guid.NewGuid():N}.cmd");
        File.WriteAllLines(batch, new[] { "@echo off" }.Concat(lines));
        try
        {
            using var process = Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{batch}\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            if (process == null) throw new InvalidOperationException("No se pudo iniciar el proceso elevado.");
            await process.WaitForExitAsync();
            if (process.ExitCode != 0) throw new InvalidOperationException($"El comando terminó con código {process.ExitCode}.");
        }
        finally
        {
            try { File.Delete(batch); } catch { }
        }
    }
}
