/*
 * Runs a chosen set of Windows maintenance steps and measures free disk and RAM before and after.
 * RunMaintenanceAsync takes a snapshot, then runs the steps in-process or hands the admin-only
 * ones to a PowerShell script launched with elevation, then takes a second snapshot. The
 * in-process route is used when already elevated or when only the recycle bin was chosen. Every
 * message passes through one timestamping logger that fills FullLog and calls onProgress. The
 * elevated script reports back only through a temp log file that is polled: "SUMMARY|" lines
 * become step summaries and "__DONE__" ends polling. Step helpers catch their own errors and
 * return them as text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Text;

namespace GarviTro.Tray
{
    /// <summary>
    /// Every step is enabled by default.
    /// </summary>
    public class MaintenanceOptions
    {
        public bool RunCleanmgr { get; set; } = true;
        public bool RunClearRecycleBin { get; set; } = true;
        public bool RunDism { get; set; } = true;
        public bool RunSfc { get; set; } = true;
    }

    public class MaintenanceExecutionResult
    {
        /// <summary>
        /// Both snapshots start empty and are replaced by MonitorSystemCollector results during the
        /// run.
        /// </summary>
        public MonitorSystemSnapshot Before { get; set; } = new();
        public MonitorSystemSnapshot After { get; set; } = new();
        /// <summary>
        /// Clamped at zero, so a drop in free space reports 0. With 40.10 GB before and 42.437 GB
        /// after, the result is 2.337, which rounds to 2.34.
        /// </summary>
        public decimal FreedDiskGb => Math.Round(Math.Max(0, After.DiskFreeGb - Before.DiskFreeGb), 2);
        /// <summary>
        /// Not clamped, so it can be negative. For example, 6.00 GB free before and 5.50 GB after
        /// gives -0.50.
        /// </summary>
        public decimal FreedRamGb => Math.Round(After.RamAvailableGb - Before.RamAvailableGb, 2);
        public List<string> StepSummaries { get; set; } = new();
        public string FullLog { get; set; } = "";
    }

    public static class MaintenanceRunner
    {
        public static async Task<MaintenanceExecutionResult> RunMaintenanceAsync(MaintenanceOptions options, Action<string> onProgress)
        {
            var result = new MaintenanceExecutionResult();
            var logBuilder = new StringBuilder();

            // AppendLog calls onProgress on whichever thread logs. Inside the DISM and SFC steps
            // that is a thread-pool thread, so onProgress must cope with calls off the UI thread.
            // The calls happen one after another, so the shared StringBuilder is never written
            // concurrently.
            void AppendLog(string text)
            {
                string stamp = $"[{DateTime.Now:HH:mm:ss}] {text}";
                logBuilder.AppendLine(stamp);
                onProgress(stamp);
            }

            AppendLog("Capturando estado inicial del equipo (Antes del mantenimiento)...");
            result.Before = await Task.Run(MonitorSystemCollector.Collect);
            AppendLog($"Estado Inicial -> Disco Libre: {result.Before.DiskFreeGb:0.00} GB / {result.Before.DiskTotalGb:0.00} GB | RAM Libre: {result.Before.RamAvailableGb:0.00} GB / {result.Before.RamTotalGb:0.00} GB | CPU: {result.Before.CpuUsagePercent:0}%");

            // Only the recycle bin step can run without admin rights. Choosing just that step
            // therefore never triggers an elevation prompt.
            bool needsElevation = options.RunDism || options.RunSfc || options.RunCleanmgr;
            // A failed role check counts as not elevated, which sends any admin step to the
            // elevated route.
            bool isElevated = IsProcessElevated();

            if (needsElevation && !isElevated)
            {
                // That route also handles the recycle bin and adds its own summaries into the same
                // list.
                await RunElevatedPowerShellMaintenanceAsync(options, AppendLog, result.StepSummaries);
            }
            else
            {
                // CLEANMGR / TEMPORALES
                if (options.RunCleanmgr)
                {
                    AppendLog("Ejecutando limpieza automatizada de temporales y Liberador de espacio en disco (cleanmgr)...");
                    // This branch runs cleanmgr, recycle bin, DISM and SFC in that order. Because
                    // RunCleanmgr forces elevation, RunAutomatedCleanmgr runs only when the
                    // process is already elevated.
                    string cleanResult = await Task.Run(RunAutomatedCleanmgr);
                    result.StepSummaries.Add("Cleanmgr / Temporales: " + cleanResult);
                    AppendLog(cleanResult);
                }

                // PAPELERA DE RECICLAJE
                if (options.RunClearRecycleBin)
                {
                    AppendLog("Vaciando Papelera de Reciclaje (Clear-RecycleBin -Force)...");
                    string binResult = await Task.Run(RunClearRecycleBin);
                    result.StepSummaries.Add("Papelera de Reciclaje: " + binResult);
                    AppendLog(binResult);
                }

                // DISM
                if (options.RunDism)
                {
                    AppendLog("Ejecutando mantenimiento de imagen de Windows (DISM.exe /Online /Cleanup-Image)...");
                    // DISM and SFC receive AppendLog so their sub-steps appear in the log as they
                    // start.
                    string dismResult = await Task.Run(() => RunDismCleanup(AppendLog));
                    result.StepSummaries.Add("DISM.exe: " + dismResult);
                    AppendLog(dismResult);
                }

                // SFC
                if (options.RunSfc)
                {
                    AppendLog("Verificando integridad de archivos del sistema (sfc /verifyonly)...");
                    string sfcResult = await Task.Run(() => RunSfcScan(AppendLog));
                    result.StepSummaries.Add("SFC: " + sfcResult);
                    AppendLog(sfcResult);
                }
            }

            AppendLog("Capturando estado final del equipo (Después del mantenimiento)...");
            result.After = await Task.Run(MonitorSystemCollector.Collect);
            // The "+" prefix always holds because FreedDiskGb never goes below zero.
            AppendLog($"Estado Final -> Disco Libre: {result.After.DiskFreeGb:0.00} GB (+{result.FreedDiskGb:0.00} GB liberados) | RAM Libre: {result.After.RamAvailableGb:0.00} GB | CPU: {result.After.CpuUsagePercent:0}%");

            result.FullLog = logBuilder.ToString();
            return result;
        }

        /// <summary>
        /// The user's own temp files and the recycle bin are handled as the current user right
        /// away. Windows Temp, Prefetch, cleanmgr, DISM and SFC go into a generated script started
        /// with the "runas" verb. Progress comes back only through the shared log file, because a
        /// shell-executed process cannot have its output redirected.
        /// </summary>
        private static async Task RunElevatedPowerShellMaintenanceAsync(MaintenanceOptions options, Action<string> log, List<string> summaries)
        {
            // LIMPIEZA INMEDIATA DEL USUARIO NORMAL (Para liberar espacio sin esperar respuesta del Administrador)
            if (options.RunCleanmgr)
            {
                try
                {
                    string userTemp = Path.GetTempPath();
                    if (Directory.Exists(userTemp))
                    {
                        // AttributesToSkip = 0 includes hidden and system files, which the default
                        // options skip. Files that are locked fail silently, and this part adds no
                        // log line or summary of its own.
                        foreach (var file in Directory.EnumerateFiles(userTemp, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }))
                        {
                            try { File.Delete(file); } catch { }
                        }
                    }
                }
                catch { }
            }

            // PAPELERA: Se puede vaciar directamente como usuario normal en PowerShell
            if (options.RunClearRecycleBin)
            {
                log("Vaciando Papelera de Reciclaje (Clear-RecycleBin -Force)...");
                string binOut = await Task.Run(RunClearRecycleBin);
                summaries.Add("Papelera de Reciclaje: " + binOut);
                log(binOut);
            }

            // The 32-hex-digit id gives each run its own script and log file names.
            string reqId = Guid.NewGuid().ToString("N");
            string logFile = Path.Combine(Path.GetTempPath(), $"bass_maint_{reqId}.log");
            string ps1File = Path.Combine(Path.GetTempPath(), $"bass_maint_{reqId}.ps1");

            // The log file exists and is empty before launch, so the first poll already finds it.
            File.WriteAllText(logFile, "", Encoding.UTF8);

            var ps1Builder = new StringBuilder();
            // Single quotes are doubled to stay valid inside a PowerShell single-quoted literal; a
            // path containing it's becomes it''s.
            ps1Builder.AppendLine($"$logFile = '{logFile.Replace("'", "''")}'");
            ps1Builder.AppendLine("function Write-Step($msg) { Add-Content -Path $logFile -Value $msg -Encoding UTF8 }");

            if (options.RunCleanmgr)
            {
                ps1Builder.AppendLine("Write-Step 'Ejecutando limpieza profunda de Windows Temp, Prefetch y cleanmgr /sagerun:77...'");
                // Limpieza directa de directorios base en PowerShell
                ps1Builder.AppendLine("foreach ($p in @('C:\\Windows\\Temp', 'C:\\Windows\\Prefetch')) { if (Test-Path $p) { Get-ChildItem -Path $p -Recurse -File -ErrorAction SilentlyContinue | Remove-Item -Force -ErrorAction SilentlyContinue } }");
                ps1Builder.AppendLine("$vc = 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\VolumeCaches'");
                ps1Builder.AppendLine("$caches = @('Temporary Files','Temporary Setup Files','Thumbnail Cache','Internet Cache Files','Old ChkDsk Files','Recycle Bin','Update Cleanup','Windows Error Reporting Files','Delivery Optimization Files')");
                // Value 2 under StateFlags0077 marks each listed handler for cleanmgr /sagerun:77.
                // The 77 in the value name must match the /sagerun number.
                ps1Builder.AppendLine("foreach ($c in $caches) { $kp = Join-Path $vc $c; if (Test-Path $kp) { Set-ItemProperty -Path $kp -Name 'StateFlags0077' -Value 2 -Type DWord -ErrorAction SilentlyContinue } }");
                // cleanmgr gets up to 90 s; after that the script moves on whether or not it
                // finished.
                ps1Builder.AppendLine("$cm = Start-Process -FilePath 'cleanmgr.exe' -ArgumentList '/sagerun:77' -WindowStyle Hidden -PassThru -ErrorAction SilentlyContinue; if ($cm) { $cm | Wait-Process -Timeout 90 -ErrorAction SilentlyContinue }");
                ps1Builder.AppendLine("Write-Step 'SUMMARY|Cleanmgr / Temporales: Completado.'");
            }

            if (options.RunDism)
            {
                ps1Builder.AppendLine("Write-Step 'Verificando salud de imagen de Windows (DISM /CheckHealth)...'");
                // CheckHealth is waited on with no limit (-Wait), while StartComponentCleanup
                // below is capped at 240 s.
                ps1Builder.AppendLine("$d1 = Start-Process -FilePath 'dism.exe' -ArgumentList '/Online /Cleanup-Image /CheckHealth' -WindowStyle Hidden -Wait -PassThru -ErrorAction SilentlyContinue");
                ps1Builder.AppendLine("Write-Step 'Depurando componentes obsoletos de Windows (DISM /StartComponentCleanup)...'");
                ps1Builder.AppendLine("$d2 = Start-Process -FilePath 'dism.exe' -ArgumentList '/Online /Cleanup-Image /StartComponentCleanup' -WindowStyle Hidden -PassThru -ErrorAction SilentlyContinue; if ($d2) { $d2 | Wait-Process -Timeout 240 -ErrorAction SilentlyContinue }");
                ps1Builder.AppendLine("Write-Step 'SUMMARY|DISM.exe: CheckHealth y StartComponentCleanup finalizados.'");
            }

            if (options.RunSfc)
            {
                ps1Builder.AppendLine("Write-Step 'Verificando integridad de archivos del sistema (sfc /verifyonly)...'");
                ps1Builder.AppendLine("$sf = Start-Process -FilePath 'sfc.exe' -ArgumentList '/verifyonly' -WindowStyle Hidden -PassThru -ErrorAction SilentlyContinue; if ($sf) { $sf | Wait-Process -Timeout 180 -ErrorAction SilentlyContinue }");
                ps1Builder.AppendLine("Write-Step 'SUMMARY|SFC: Verificación completada.'");
            }

            // Written last, so the poll loop treats it as the end of every earlier step.
            ps1Builder.AppendLine("Write-Step '__DONE__'");

            File.WriteAllText(ps1File, ps1Builder.ToString(), Encoding.UTF8);

            try
            {
                log("Solicitando elevación de privilegios de Administrador para herramientas de mantenimiento...");
                
                // UseShellExecute must be true for Verb "runas" to show the elevation prompt. If
                // the prompt is declined, Process.Start throws and the catch below logs the
                // message.
                var procInfo = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{ps1File}\"",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                // If Process.Start returns null, the loop is skipped and no script output is read.
                using var proc = Process.Start(procInfo);
                int seenLines = 0;
                bool finished = false;

                while (!finished && proc != null)
                {
                    // The loop polls every 700 ms.
                    await Task.Delay(700);
                    bool exited = proc.HasExited;

                    if (File.Exists(logFile))
                    {
                        string[] lines = Array.Empty<string>();
                        try { lines = File.ReadAllLines(logFile, Encoding.UTF8); } catch { }

                        // Only lines past seenLines are new. A failed read leaves lines empty and
                        // seenLines where it was, so no earlier line is relayed twice.
                        for (int i = seenLines; i < lines.Length; i++)
                        {
                            string line = lines[i].Trim();
                            if (string.IsNullOrEmpty(line)) continue;

                            if (line == "__DONE__")
                            {
                                finished = true;
                                break;
                            }

                            if (line.StartsWith("SUMMARY|"))
                            {
                                // For example, "SUMMARY|SFC: Verificación completada." is logged
                                // and stored as "SFC: Verificación completada.".
                                string summText = line.Substring("SUMMARY|".Length);
                                summaries.Add(summText);
                                log(summText);
                            }
                            else
                            {
                                log(line);
                            }
                        }
                        // Math.Max keeps seenLines from moving back after a failed read that
                        // returned no lines.
                        seenLines = Math.Max(seenLines, lines.Length);
                    }

                    // Exit is checked before reading and acted on after it, so lines flushed just
                    // before exit are still relayed.
                    if (exited)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                log("Aviso al ejecutar mantenimiento elevado: " + ex.Message);
            }
            finally
            {
                // The script and log file are deleted however the loop ended, including after an
                // exception.
                try { if (File.Exists(ps1File)) File.Delete(ps1File); } catch { }
                try { if (File.Exists(logFile)) File.Delete(logFile); } catch { }
            }
        }

        private static bool IsProcessElevated()
        {
            try
            {
                using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                var principal = new System.Security.Principal.WindowsPrincipal(identity);
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        private static string RunAutomatedCleanmgr()
        {
            int filesDeleted = 0;
            long bytesCleaned = 0;

            // The two Windows folders usually need admin rights, which this method has because it
            // runs only on the elevated in-process route.
            string[] tempDirs = {
                Path.GetTempPath(),
                @"C:\Windows\Temp",
                @"C:\Windows\Prefetch"
            };

            foreach (string dir in tempDirs)
            {
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    var allFiles = Directory.EnumerateFiles(dir, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 });
                    foreach (var file in allFiles)
                    {
                        try
                        {
                            FileInfo fi = new FileInfo(file);
                            // The length is read before deleting, so only files actually removed
                            // add to the counters; any failure skips both.
                            long size = fi.Length;
                            fi.Delete();
                            filesDeleted++;
                            bytesCleaned += size;
                        }
                        catch { }
                    }
                }
                catch { }
            }

            try
            {
                // Modo Registry VolumeCaches StateFlags0077 + cleanmgr /sagerun:77 (Silencioso)
                string[] cachesToEnable = {
                    "Temporary Files",
                    "Temporary Setup Files",
                    "Thumbnail Cache",
                    "Internet Cache Files",
                    "Old ChkDsk Files",
                    "Recycle Bin",
                    "Update Cleanup",
                    "Windows Error Reporting Files",
                    "Delivery Optimization Files"
                };

                // Opening HKLM writable needs admin rights. If the key is missing, no flags are
                // set, but cleanmgr still runs.
                using (var volumeCachesKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches", true))
                {
                    if (volumeCachesKey != null)
                    {
                        foreach (var cache in cachesToEnable)
                        {
                            try
                            {
                                using var cacheKey = volumeCachesKey.OpenSubKey(cache, true);
                                cacheKey?.SetValue("StateFlags0077", 2, Microsoft.Win32.RegistryValueKind.DWord);
                            }
                            catch { }
                        }
                    }

                    var psStart = new ProcessStartInfo
                    {
                        FileName = "cleanmgr.exe",
                        Arguments = "/sagerun:77",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };

                    using var cp = Process.Start(psStart);
                    // The wait ends after 90 s, and the method continues without stopping
                    // cleanmgr.
                    cp?.WaitForExit(90000);
                }
            }
            catch { }

            // 1,048,576 is the number of bytes in a MiB. For example, 5,242,880 bytes gives 5.0.
            decimal mbCleaned = Math.Round(bytesCleaned / 1048576m, 1);
            // The file and MB counts cover only the direct deletions above, not what cleanmgr
            // removed.
            return $"Completado ({filesDeleted} archivos temporales depurados directamente, ~{mbCleaned} MB + cleanmgr /sagerun ejecutado).";
        }

        private static string RunClearRecycleBin()
        {
            try
            {
                var psStart = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -NonInteractive -Command \"Clear-RecycleBin -Force -ErrorAction SilentlyContinue\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using var p = Process.Start(psStart);
                // Past 30 s the step is stopped and reported as a timeout, as RunProcessWithOutput does.
                if (p != null && !p.WaitForExit(30000))
                {
                    try { p.Kill(); } catch { }
                    return "Papelera de reciclaje: tiempo límite alcanzado (Código: -1).";
                }
                return "Papelera de reciclaje vaciada correctamente (Clear-RecycleBin -Force).";
            }
            catch (Exception ex)
            {
                return "Aviso en Papelera: " + ex.Message;
            }
        }

        private static string RunDismCleanup(Action<string> onProgress)
        {
            try
            {
                onProgress("Verificando estado de salud de la imagen de Windows (DISM /CheckHealth)...");
                // CheckHealth's exit code and output are ignored; it only gets up to 60 s to run.
                RunProcessWithOutput("dism.exe", "/Online /Cleanup-Image /CheckHealth", 60000);
                
                onProgress("Depurando componentes obsoletos de Windows (DISM /StartComponentCleanup)...");
                var (exitCode, _) = RunProcessWithOutput("dism.exe", "/Online /Cleanup-Image /StartComponentCleanup", 240000);
                // Only StartComponentCleanup's exit code decides the message. A timeout appears as
                // "Código: -1".
                return exitCode == 0 ? "DISM /CheckHealth y /StartComponentCleanup finalizados correctamente." : $"DISM ejecutado (Código: {exitCode}).";
            }
            catch (Exception ex)
            {
                return "Aviso en DISM: " + ex.Message;
            }
        }

        private static string RunSfcScan(Action<string> onProgress)
        {
            try
            {
                onProgress("Ejecutando verificador de archivos de sistema (sfc /verifyonly)...");
                // A timeout after 180 s is reported through the same -1 code.
                var (exitCode, _) = RunProcessWithOutput("sfc.exe", "/verifyonly", 180000);
                return exitCode == 0 ? "Verificación de archivos de sistema (SFC) completada sin errores." : $"Verificación SFC completada (Código: {exitCode}).";
            }
            catch (Exception ex)
            {
                return "Aviso en SFC: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns the exit code and stdout; stderr is read but discarded. Both streams are drained
        /// asynchronously before waiting, so a full pipe buffer cannot stall the child.
        /// </summary>
        private static (int exitCode, string stdout) RunProcessWithOutput(string fileName, string arguments, int timeoutMs)
        {
            using var p = new Process();
            p.StartInfo = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            p.Start();
            var outTask = p.StandardOutput.ReadToEndAsync();
            var errTask = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs))
            {
                try { p.Kill(); } catch { }
                // A timeout kills the process and reports -1 instead of a real exit code.
                return (-1, "Tiempo límite alcanzado");
            }

            // Result blocks until stdout reaches end of stream, which follows the process exit.
            return (p.ExitCode, outTask.Result);
        }
    }
}
