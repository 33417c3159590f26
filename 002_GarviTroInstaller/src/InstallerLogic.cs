using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarviTro.Shared;
using Microsoft.Win32;

namespace GarviTro.Installer
{
    /// <summary>
    /// Instalación, actualización (--update) y desinstalación (--uninstall) de GarviTro.
    /// Un paso de instalación que falla lanza una excepción con mensaje en español; MainWindow la muestra con Reintentar.
    /// </summary>
    public static class InstallerLogic
    {
        private const string ServiceName = "GarviTroService";
        private const string ServiceDisplayName = "Nexo Monitor";
        private const string ServiceExe = "GarviTro.Service.exe";
        private const string TrayExe = "GarviTro.Tray.exe";
        private const string InstallerExe = "GarviTro.Installer.exe";
        private const string RunKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValueName = "GarviTroTray";
        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\GarviTro";

        private static string InstallDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "GarviTro");
        private static string TrayPath => Path.Combine(InstallDir, TrayExe);
        private static string ShortcutPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Nexo Monitor.lnk");

        public static async Task InstallRustDeskAsync()
        {
            var result = await RustDeskConfigurator.EnsureInstalledAndConfiguredAsync();
            if (!result.IsConfigured) throw new InvalidOperationException(result.Status);
        }

        public static Task InstallGarviTroAgentAsync(bool launchTray) => Task.Run(() =>
        {
            Step("detener el servicio y el Centro GarviTro en ejecución", StopServiceAndTray);
            Step($"copiar los archivos del programa a {InstallDir}", CopyProgramFiles);
            Step($"registrar el servicio {ServiceName}", RegisterService);
            Step($"iniciar el servicio {ServiceName}", () => RunSc($"start {ServiceName}", ignoreExitCodes: 1056));
            Step("configurar el inicio automático del Centro GarviTro", () =>
            {
                using var run = Registry.LocalMachine.CreateSubKey(RunKeyPath);
                run.SetValue(RunValueName, $"\"{TrayPath}\" --tray");
            });
            Step("crear el acceso directo en el Escritorio", CreateDesktopShortcut);
            Step("registrar GarviTro en Programas instalados", RegisterUninstallEntry);
            if (launchTray) Step("abrir el Centro GarviTro", () => StartTray("--post-install"));
        });

        public static async Task SilentUpdateAsync()
        {
            try
            {
                await InstallGarviTroAgentAsync(false);
            }
            catch (Exception ex)
            {
                // Sin ventana: el servicio vuelve a arrancar con lo que haya y el Tray muestra el aviso.
                TryRun(() => RunSc($"start {ServiceName}", ignoreExitCodes: 1056));
                TryRun(() => File.WriteAllText(Path.Combine(LocalConfigManager.DataDir, "tray_alert.txt"), "No se pudo aplicar la actualización de GarviTro: " + ex.Message));
            }
            TryRun(() => StartTray("--tray"));
        }

        /// <summary>Paso a paso y sin detenerse ante un paso que falle, para dejar el equipo lo más limpio posible.</summary>
        public static Task UninstallAsync() => Task.Run(() =>
        {
            TryRun(StopServiceAndTray);
            TryRun(() => RunSc($"delete {ServiceName}", ignoreExitCodes: 1060));
            TryRun(() => { using var run = Registry.LocalMachine.OpenSubKey(RunKeyPath, true); run?.DeleteValue(RunValueName, false); });
            TryRun(() => File.Delete(ShortcutPath));
            TryRun(() => Registry.LocalMachine.DeleteSubKeyTree(UninstallKeyPath, false));
            TryRun(() => Directory.Delete(LocalConfigManager.DataDir, true));
            // El instalador corre desde la carpeta del programa: se borra cuando este proceso ya terminó,
            // por mucho que siga abierto el mensaje final.
            TryRun(() => Process.Start(new ProcessStartInfo("powershell.exe",
                $"-NoProfile -NonInteractive -Command \"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '{InstallDir}' -Recurse -Force\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Environment.SystemDirectory
            }));
        });

        private static void Step(string description, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"No se pudo {description}: {ex.Message}", ex);
            }
        }

        private static void TryRun(Action action)
        {
            try { action(); } catch { }
        }

        private static void StopServiceAndTray()
        {
            // 1060: el servicio no existe; 1062: no estaba iniciado.
            RunSc($"stop {ServiceName}", ignoreExitCodes: new[] { 1060, 1062 });
            for (int i = 0; i < 60; i++)
            {
                string state = RunSc($"query {ServiceName}", ignoreExitCodes: 1060);
                if (!state.Contains("RUNNING") && !state.Contains("PENDING")) break;
                Thread.Sleep(500);
            }

            foreach (var tray in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(TrayExe)))
            {
                using (tray)
                {
                    tray.Kill();
                    tray.WaitForExit(10000);
                }
            }
        }

        private static void CopyProgramFiles()
        {
            string source = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
            string target = Path.GetFullPath(InstallDir).TrimEnd(Path.DirectorySeparatorChar);
            if (!File.Exists(Path.Combine(source, ServiceExe)) || !File.Exists(Path.Combine(source, TrayExe)))
                throw new FileNotFoundException($"El paquete de instalación está incompleto: faltan {ServiceExe} o {TrayExe} junto al instalador.");
            if (source.Equals(target, StringComparison.OrdinalIgnoreCase)) return;

            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                string destination = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(file, destination, true);
            }
        }

        private static void RegisterService()
        {
            string binPath = $"binPath= \"\\\"{Path.Combine(InstallDir, ServiceExe)}\\\"\" start= auto DisplayName= \"{ServiceDisplayName}\"";
            bool exists = !RunSc($"query {ServiceName}", ignoreExitCodes: 1060).EndsWith("[1060]");
            RunSc(exists ? $"config {ServiceName} {binPath}" : $"create {ServiceName} {binPath}");
            RunSc($"description {ServiceName} \"Monitoreo 24/7, Watchdog de servicios y soporte remoto de Nexo.\"");
            // Si el servicio falla, Windows lo reinicia a los 60 segundos.
            RunSc($"failure {ServiceName} reset= 86400 actions= restart/60000/restart/60000/restart/60000");
        }

        private static void CreateDesktopShortcut()
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell no está disponible.");
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic shortcut = shell.CreateShortcut(ShortcutPath);
            shortcut.TargetPath = TrayPath;
            shortcut.WorkingDirectory = InstallDir;
            shortcut.Description = "Nexo Monitor";
            shortcut.IconLocation = TrayPath + ",0";
            shortcut.Save();
        }

        private static void RegisterUninstallEntry()
        {
            using var key = Registry.LocalMachine.CreateSubKey(UninstallKeyPath);
            key.SetValue("DisplayName", "GarviTro (Nexo Monitor)");
            key.SetValue("DisplayVersion", typeof(InstallerLogic).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
            key.SetValue("Publisher", "Nexo");
            key.SetValue("InstallLocation", InstallDir);
            key.SetValue("DisplayIcon", TrayPath);
            key.SetValue("UninstallString", $"\"{Path.Combine(InstallDir, InstallerExe)}\" --uninstall");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }

        private static void StartTray(string argument)
        {
            Process.Start(new ProcessStartInfo(TrayPath, argument) { UseShellExecute = true, WorkingDirectory = InstallDir });
        }

        /// <summary>Ejecuta sc.exe y devuelve su salida; un código de salida no esperado lanza con la salida como mensaje.</summary>
        private static string RunSc(string arguments, params int[] ignoreExitCodes)
        {
            using var process = Process.Start(new ProcessStartInfo("sc.exe", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            })!;
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0 && !ignoreExitCodes.Contains(process.ExitCode))
                throw new InvalidOperationException($"sc {arguments.Split(' ')[0]} terminó con código {process.ExitCode}. {output.Trim()}");
            return output + $" [{process.ExitCode}]";
        }
    }
}
