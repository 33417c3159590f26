/*
 * Runs a Windows background agent that keeps a device reporting to a remote API and keeps chosen
 * local services running. ExecuteAsync starts the IPC server, wires its enrollment and
 * tray-command events, enrolls anonymously when no credentials are stored, then runs four loops at
 * once: heartbeat, watchdog, scheduled restart and auto-update. The heartbeat loop stores the
 * cloud settings in _currentSettings. The restart loop and the tray handler read those settings,
 * so cloud-gated tray actions are refused until a heartbeat has returned settings. The watchdog
 * and the tray handler both read and write the same LocalConfigManager file, which the loops
 * reload on every pass so tray changes take effect on their next cycle.
 */
using System.Runtime.Versioning;
using GarviTro.Service.Services;
using GarviTro.Shared;
using GarviTro.Shared.Models;

namespace GarviTro.Service;

/// <summary>
/// The attribute limits the class to Windows, matching its use of ServiceController and the fixed
/// ProgramData crash path.
/// </summary>
[SupportedOSPlatform("windows")]
public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly SystemInfoCollector _collector;
    private readonly ApiClient _apiClient;
    private readonly CredentialStore _credentialStore;
    private readonly IpcServer _ipcServer;
    private readonly CommandProcessor _commandProcessor;
    private readonly AutoUpdater _autoUpdater;
    /// <summary>
    /// Null until a heartbeat response carries settings; tray permissions such as
    /// AllowTrayClearTemp count as denied while it is null.
    /// </summary>
    private DeviceSettings? _currentSettings;
    /// <summary>
    /// Cleared by STOP_HEARTBEAT and set by START_HEARTBEAT or FORCE_HEARTBEAT; the heartbeat loop
    /// idles while it is false instead of exiting.
    /// </summary>
    private bool _heartbeatActive = true;
    private readonly DateTime _serviceStartTime = DateTime.Now;

    public Worker(
        ILogger<Worker> logger,
        SystemInfoCollector collector,
        ApiClient apiClient,
        CredentialStore credentialStore,
        IpcServer ipcServer,
        CommandProcessor commandProcessor,
        AutoUpdater autoUpdater)
    {
        _logger = logger;
        _collector = collector;
        _apiClient = apiClient;
        _credentialStore = credentialStore;
        _ipcServer = ipcServer;
        _commandProcessor = commandProcessor;
        _autoUpdater = autoUpdater;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The IPC server is started before the enrollment check, so the tray can reach the
            // service even on an unenrolled device.
            _logger.LogInformation("GarviTro Service started.");

            // Iniciar el servidor IPC inmediatamente para permitir el enrolamiento desde el Tray
            _ipcServer.Start();

            // Enrollment runs with the service stopping token, so a shutdown cancels an enrollment
            // that is still in flight.
            _ipcServer.OnEnrollmentTokenReceived += async (token) =>
            {
                await HandleEnrollmentAsync(token, stoppingToken);
            };

            // Tray commands run outside the four loops, so they can change local config or
            // _heartbeatActive while the loops are between cycles.
            _ipcServer.OnTrayCommandReceived += async (command) =>
            {
                await HandleTrayCommandAsync(command);
            };

            // With no stored credentials, an anonymous enrollment is sent first;
            // HandleEnrollmentAsync later reuses the MachineId from stored credentials when they
            // exist.
            if (!_credentialStore.HasCredentials())
            {
                _logger.LogWarning("Dispositivo no enrolado. Realizando enrolamiento anónimo...");
                SystemInfo anonReport = _collector.Collect();
                await _apiClient.EnrollAnonymousAsync(anonReport, stoppingToken);
            }

            // Launch the heartbeat, watchdog, auto-restart and auto-update loops concurrently
            var heartbeatTask = Task.Run(async () => await HeartbeatLoopAsync(stoppingToken), stoppingToken);
            // The four loops only end through cancellation, because each catches its own per-cycle
            // errors and keeps looping.
            var watchdogTask = Task.Run(async () => await WatchdogLoopAsync(stoppingToken), stoppingToken);
            var autoRestartTask = Task.Run(async () => await AutoRestartLoopAsync(stoppingToken), stoppingToken);
            var autoUpdateTask = Task.Run(async () => await _autoUpdater.StartLoopAsync(stoppingToken), stoppingToken);

            // WhenAll completes only when every loop has ended, which in practice means service
            // shutdown.
            await Task.WhenAll(heartbeatTask, watchdogTask, autoRestartTask, autoUpdateTask);
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            // The filter lets cancellation exceptions pass unlogged during a normal stop; any
            // other failure is logged as critical.
            _logger.LogCritical(ex, "Critical error in ExecuteAsync.");
            // Errors while writing the crash file are swallowed so the original exception is still
            // rethrown to the host.
            try { File.WriteAllText(@"C:\ProgramData\GarviTro\crash.txt", ex.ToString()); } catch { }
            throw;
        }
    }

    private async Task HeartbeatLoopAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // While paused, the loop waits 60 seconds and continues, which skips the shared
                // delay at the bottom so it does not wait twice.
                if (!_heartbeatActive)
                {
                    await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
                    continue;
                }

                // Without credentials nothing is sent, and the loop simply checks again after the
                // 60-second delay.
                if (_credentialStore.HasCredentials())
                {
                    SystemInfo report = _collector.Collect();
                    HeartbeatResponse? response = await _apiClient.SendHeartbeatAsync(report, stoppingToken);

                    if (response is not null)
                    {
                        _logger.LogInformation("Heartbeat enviado correctamente.");

                        // Settings are replaced only when the response includes them; a response
                        // without settings keeps the previous values.
                        if (response.Settings is not null)
                        {
                            _currentSettings = response.Settings;
                            _ipcServer.BroadcastSettings(_currentSettings);
                        }

                        // Commands run one at a time in the order received, and each result is
                        // reported before the next command starts.
                        if (response.Commands is not null && response.Commands.Any())
                        {
                            foreach (var cmd in response.Commands)
                            {
                                try
                                {
                                    // Any exception from one command is reported as FAILED with
                                    // its message, and the loop goes on to the next command.
                                    string resultMsg = await _commandProcessor.ExecuteCommandAsync(cmd.Command);
                                    await _apiClient.SendCommandResultAsync(cmd.Id, "COMPLETED", resultMsg);
                                }
                                catch (Exception ex)
                                {
                                    // If this report itself throws, the outer catch logs it and
                                    // the remaining commands in this response are skipped.
                                    await _apiClient.SendCommandResultAsync(cmd.Id, "FAILED", ex.Message);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error en el ciclo de heartbeat");
            }

            // The interval is measured from the end of the previous cycle, so a slow heartbeat
            // pushes the next one back.
            await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
        }
    }

    private async Task WatchdogLoopAsync(CancellationToken stoppingToken)
    {
        // Delay inicial de 15 segundos para dar tiempo a los servicios de arrancar en RDP
        await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Config is reloaded on every pass, so tray edits to the service list or the pause
                // take effect within one cycle.
                var settings = LocalConfigManager.Load();
                // A pause is checked every 10 seconds; SET_PAUSE with a negative value gives a
                // past time, which behaves like no pause.
                if (settings.WatchdogPausedUntil.HasValue && settings.WatchdogPausedUntil.Value > DateTime.Now)
                {
                    await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
                    continue;
                }

                // PROTECCIÓN POR REINICIO: Tiempo de Gracia Escalonado.
                // Tras un reinicio del PC, esperamos un tiempo configurable dependiendo del equipo y servicios.
                int gracePeriodSec = settings.StartupGracePeriodSeconds > 0 ? settings.StartupGracePeriodSeconds : 90;
                // TickCount64 is milliseconds since boot, so dividing by 1000 gives system uptime
                // rather than service uptime.
                long secondsSinceBoot = Environment.TickCount64 / 1000L;

                // Example with the default 90 seconds: at 30 seconds of uptime, 60 seconds remain,
                // so the loop waits 15 and checks again; at 80 seconds, it waits the last 10.
                if (secondsSinceBoot < gracePeriodSec)
                {
                    long remainingSec = gracePeriodSec - secondsSinceBoot;
                    _logger.LogInformation("WATCHDOG: Esperando {Remaining}s de tiempo de gracia tras el arranque del servidor para que SQL Server inicie sin errores...", remainingSec);
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(remainingSec, 15)), stoppingToken);
                    continue;
                }

                // Barrera de espera escalonada: Si alguna instancia SQL está iniciando, posponer el watchdog
                if (ServiceResolver.AreAllInstalledSqlInstancesReady(out string sqlPending))
                {
                    // An empty watchdog list does no work, and the loop still waits the normal 12
                    // seconds.
                    if (settings.WatchdogServices.Count > 0)
                    {
                        // Names starting with MSSQL, ignoring case, are started first and
                        // everything else second; for example ["mssql$A", "App"] starts "mssql$A"
                        // before "App".
                        var critical = settings.WatchdogServices.Where(s => s.StartsWith("MSSQL", StringComparison.OrdinalIgnoreCase)).ToList();
                        var dependent = settings.WatchdogServices.Where(s => !s.StartsWith("MSSQL", StringComparison.OrdinalIgnoreCase)).ToList();

                        bool sqlWasStarted = false;

                        foreach (var svcName in critical)
                        {
                            // Every critical entry is checked, even after one has already been
                            // started, so several instances can start in one pass.
                            if (CheckAndRestartService(svcName)) sqlWasStarted = true;
                        }

                        // Solo si se acaba de levantar SQL, dar 12 segundos para que las BDs terminen de arrancar antes de levantar servicios dependientes
                        if (sqlWasStarted)
                        {
                            _logger.LogInformation("WATCHDOG: SQL Server acaba de iniciar. Esperando 12 segundos para que las bases de datos estén listas...");
                            // The 12-second wait happens only when a start was actually issued, so
                            // a pass where everything was already running has no extra delay.
                            await Task.Delay(TimeSpan.FromSeconds(12), stoppingToken);
                        }

                        foreach (var svcName in dependent)
                        {
                            CheckAndRestartService(svcName);
                        }
                    }
                }
                else
                {
                    // sqlPending holds the instance that ServiceResolver reported as not yet
                    // ready; no watchdog service is touched until the next check 10 seconds later.
                    _logger.LogInformation("WATCHDOG: La instancia SQL '{Sql}' aún se está iniciando (StartPending). Esperando antes de verificar servicios dependientes...", sqlPending);
                    await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
                    continue;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error en WatchdogLoop");
            }

            // This is the normal interval between watchdog passes and is also reached after a
            // caught error.
            await Task.Delay(TimeSpan.FromSeconds(12), stoppingToken);
        }
    }

    /// <summary>
    /// Returns true only when a start was issued and, for a Windows service, it reached Running
    /// within 45 seconds; every other outcome, including errors, returns false.
    /// </summary>
    private bool CheckAndRestartService(string svcName)
    {
        try
        {
            var resolved = ServiceResolver.Resolve(svcName);
            // Services that are running or already changing state are left alone, so the watchdog
            // never stacks a second start or interrupts a stop.
            if (resolved.State == ResolvedServiceState.Running ||
                resolved.State == ResolvedServiceState.StartPending ||
                resolved.State == ResolvedServiceState.StopPending)
            {
                return false;
            }
            
            if (resolved.State == ResolvedServiceState.Stopped)
            {
                // A resolved Windows service name takes priority; the executable path is used only
                // when no service name was resolved.
                if (!string.IsNullOrEmpty(resolved.RealServiceName))
                {
                    using var sc = new System.ServiceProcess.ServiceController(resolved.RealServiceName);
                    // The status is refreshed from a new controller because the resolved state may
                    // be out of date by now; if the service is no longer Stopped, the method falls
                    // through and returns false.
                    sc.Refresh();
                    if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                    {
                        _logger.LogWarning("WATCHDOG: El servicio {Service} ({Display}) estaba detenido. Arrancándolo...", resolved.RealServiceName, resolved.DisplayName);
                        _ipcServer.BroadcastAlert($"WATCHDOG: Levantando servicio '{resolved.DisplayName}' automáticamente...");
                        sc.Start();
                        // If Running is not reached in 45 seconds, WaitForStatus throws a timeout
                        // exception, so the catch logs a warning and the method returns false even
                        // though the start was issued.
                        sc.WaitForStatus(
                            System.ServiceProcess.ServiceControllerStatus.Running,
                            TimeSpan.FromSeconds(45));
                        return true;
                    }
                }
                else if (!string.IsNullOrEmpty(resolved.ExecutablePath) && File.Exists(resolved.ExecutablePath))
                {
                    _logger.LogWarning("WATCHDOG: El proceso de {Display} estaba detenido. Ejecutando {Exe}...", resolved.DisplayName, resolved.ExecutablePath);
                    _ipcServer.BroadcastAlert($"WATCHDOG: Iniciando '{resolved.DisplayName}' automáticamente...");
                    // The process is launched from its own folder and is not waited on, so true
                    // here only means the launch call returned.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = resolved.ExecutablePath,
                        WorkingDirectory = Path.GetDirectoryName(resolved.ExecutablePath) ?? "",
                        UseShellExecute = true,
                        CreateNoWindow = true
                    });
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are logged as warnings for this attempt only; the next watchdog pass tries
            // again.
            _logger.LogWarning(ex, "WATCHDOG: No se pudo iniciar {Service} en este intento.", svcName);
        }
        return false;
    }

    private async Task AutoRestartLoopAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var localSettings = LocalConfigManager.Load();
                string? scheduleTime = null;
                bool isEnabled = false;

                // Prioridad a la configuración local
                if (localSettings.AutoRestartEnabled && !string.IsNullOrWhiteSpace(localSettings.AutoRestartTime))
                {
                    isEnabled = true;
                    // A local schedule counts only when it is both enabled and has a time;
                    // otherwise the cloud AutoRestartSchedule is used, even if the local setting
                    // is explicitly disabled.
                    scheduleTime = localSettings.AutoRestartTime.Trim();
                }
                // Fallback a la nube
                else if (!string.IsNullOrWhiteSpace(_currentSettings?.AutoRestartSchedule))
                {
                    isEnabled = true;
                    scheduleTime = _currentSettings.AutoRestartSchedule.Trim();
                }

                if (isEnabled && !string.IsNullOrEmpty(scheduleTime))
                {
                    // A schedule that does not parse as a TimeSpan is ignored without logging, and
                    // the loop checks again after 20 seconds.
                    if (TimeSpan.TryParse(scheduleTime, out var targetTime))
                    {
                        var now = DateTime.Now;
                        var currentDateStr = now.ToString("yyyy-MM-dd");

                        // The allowed days always come from local config, even when the time comes
                        // from the cloud; DayOfWeek counts Sunday as 0 and Saturday as 6, and a
                        // null or empty list allows every day.
                        bool dayAllowed = localSettings.AutoRestartDays == null || 
                                          localSettings.AutoRestartDays.Count == 0 || 
                                          localSettings.AutoRestartDays.Contains((int)now.DayOfWeek);

                        // The date of the last run is stored as a yyyy-MM-dd string, so the check
                        // is a plain string compare against today's date.
                        bool alreadyExecutedToday = string.Equals(localSettings.LastAutoRestartDate, currentDateStr, StringComparison.OrdinalIgnoreCase);

                        // Verificar si es hora exacta y no ha corrido hoy
                        if (dayAllowed && !alreadyExecutedToday && now.Hour == targetTime.Hours && now.Minute == targetTime.Minutes)
                        {
                            // Protección: no reiniciar si el PC acaba de encenderse (< 180s)
                            if (Environment.TickCount64 > 180_000)
                            {
                                // Bloqueamos inmediatamente para evitar bucle en el mismo minuto
                                localSettings.LastAutoRestartDate = currentDateStr;
                                // The run date is saved before the reboot request, so the block
                                // still holds if the process dies during the restart.
                                LocalConfigManager.Save(localSettings);

                                string timeLabel = $"{targetTime.Hours:D2}:{targetTime.Minutes:D2}";
                                _logger.LogInformation("Iniciando reinicio automático programado para las {Time}", timeLabel);
                                _ipcServer.BroadcastAlert($"Mantenimiento programado ({timeLabel}): El equipo se reiniciará en 60 segundos.");

                                try
                                {
                                    // The reboot goes through the same command path the cloud
                                    // uses; a failure is only logged, and the date stays saved, so
                                    // there is no retry that day.
                                    await _commandProcessor.ExecuteCommandAsync("REBOOT_PC");
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "No se pudo ejecutar el reinicio automático programado.");
                                }

                                // Evitar que entre a múltiples bucles
                                await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken);
                                // The two-minute wait takes the loop past the target minute and
                                // skips the 20-second delay below.
                                continue;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error en AutoRestartLoop");
            }

            // Revisar cada 20 segundos
            await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);
        }
    }

    /// <summary>
    /// Config commands edit the local file and return without an alert; heartbeat and cloud-gated
    /// commands send their own alerts; anything else goes to the command processor and then gets a
    /// generic success alert.
    /// </summary>
    private async Task HandleTrayCommandAsync(string command)
    {
        _logger.LogInformation("Ejecutando comando solicitado por el Tray: {Command}", command);
        
        try
        {
            if (command.StartsWith("WATCHDOG_ENABLE|"))
            {
                // The prefix ends in a pipe, so Split always gives a second element, although it
                // may be empty.
                string svc = command.Split('|')[1];
                var st = LocalConfigManager.Load();
                // Adding is skipped when the name is already present, so sending the same enable
                // twice leaves a single entry.
                if (!st.WatchdogServices.Contains(svc)) st.WatchdogServices.Add(svc);
                LocalConfigManager.Save(st);
                return;
            }
            else if (command.StartsWith("WATCHDOG_DISABLE|"))
            {
                string svc = command.Split('|')[1];
                var st = LocalConfigManager.Load();
                st.WatchdogServices.Remove(svc);
                LocalConfigManager.Save(st);
                return;
            }
            else if (command.StartsWith("SET_PAUSE|"))
            {
                // A value that is not an integer makes int.Parse throw, and the outer catch sends
                // an error alert; "SET_PAUSE|0" clears the pause and "SET_PAUSE|30" pauses for 30
                // minutes from now.
                int mins = int.Parse(command.Split('|')[1]);
                var st = LocalConfigManager.Load();
                if (mins == 0) st.WatchdogPausedUntil = null;
                else st.WatchdogPausedUntil = DateTime.Now.AddMinutes(mins);
                LocalConfigManager.Save(st);
                return;
            }
            else if (command.StartsWith("SET_RESTART|"))
            {
                string timeStr = command.Split('|')[1].Trim();
                var st = LocalConfigManager.Load();
                // "SET_RESTART|" with a blank time disables the local schedule, which lets the
                // cloud schedule apply again.
                if (string.IsNullOrWhiteSpace(timeStr))
                {
                    st.AutoRestartEnabled = false;
                    st.AutoRestartTime = string.Empty;
                }
                else
                {
                    st.AutoRestartEnabled = true;
                    st.AutoRestartTime = timeStr;
                }
                LocalConfigManager.Save(st);
                return;
            }
            else if (command.StartsWith("SET_RESTART_CONFIG|"))
            {
                // Expected layout is SET_RESTART_CONFIG|enabled|time|days|grace, and each part is
                // applied only when present, so a short command leaves the later fields unchanged.
                string[] parts = command.Split('|');
                var st = LocalConfigManager.Load();

                if (parts.Length >= 3)
                {
                    // A value that is not a valid bool makes TryParse give false, so the local
                    // schedule is disabled rather than left as it was.
                    bool.TryParse(parts[1], out var enabled);
                    st.AutoRestartEnabled = enabled;
                    st.AutoRestartTime = parts[2].Trim();
                }
                if (parts.Length >= 4)
                {
                    string daysStr = parts[3];
                    if (!string.IsNullOrWhiteSpace(daysStr))
                    {
                        // Example: "1,9,x,1" becomes [1], because 9 is out of range, "x" maps to
                        // -1 and the duplicate is removed; a string with no valid day gives an
                        // empty list, which the restart loop treats as every day.
                        var list = daysStr.Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => int.TryParse(s, out int v) ? v : -1)
                            .Where(d => d >= 0 && d <= 6)
                            .Distinct()
                            .ToList();
                        st.AutoRestartDays = list;
                    }
                }
                // Grace values below 15 seconds, or values that do not parse, are ignored, so the
                // watchdog keeps the previous setting.
                if (parts.Length >= 5 && int.TryParse(parts[4], out var gracePeriod) && gracePeriod >= 15)
                {
                    st.StartupGracePeriodSeconds = gracePeriod;
                }
                LocalConfigManager.Save(st);
                return;
            }
            else if (command == "ABORT_REBOOT")
            {
                await _commandProcessor.ExecuteCommandAsync("ABORT_REBOOT");
                _ipcServer.BroadcastAlert("El reinicio programado en curso ha sido cancelado.");
                return;
            }
            else if (command == "STOP_HEARTBEAT")
            {
                _heartbeatActive = false;
                _ipcServer.BroadcastAlert("El Heartbeat ha sido detenido. El equipo aparecerá sin conexión en el portal.");
                return;
            }
            else if (command == "START_HEARTBEAT")
            {
                _heartbeatActive = true;
                _ipcServer.BroadcastAlert("El Heartbeat ha sido reanudado exitosamente.");
                return;
            }
            else if (command == "FORCE_HEARTBEAT")
            {
                _heartbeatActive = true;
                if (_credentialStore.HasCredentials())
                {
                    SystemInfo report = _collector.Collect();
                    // CancellationToken.None is used because this handler has no stopping token,
                    // so a shutdown does not cancel this request.
                    var response = await _apiClient.SendHeartbeatAsync(report, CancellationToken.None);
                    if (response?.Settings is not null)
                    {
                        _currentSettings = response.Settings;
                        _ipcServer.BroadcastSettings(_currentSettings);
                    }
                }
                return;
            }
            else if (command.StartsWith("START_SERVICE|", StringComparison.OrdinalIgnoreCase) || command.StartsWith("RESTART_SERVICE|", StringComparison.OrdinalIgnoreCase))
            {
                // Splitting into at most two parts keeps any later pipes inside the service key,
                // and the prefixes are matched ignoring case.
                string[] parts = command.Split('|', 2);
                if (parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[1]))
                {
                    string key = parts[1].Trim();
                    var resolved = ServiceResolver.Resolve(key);
                    string resultMsg = await _commandProcessor.RestartResolvedServiceAsync(resolved);
                    _ipcServer.BroadcastAlert(resultMsg);
                }
                return;
            }
            else if (command == "RUN_CLEAR_TEMP")
            {
                // Clear-temp from the tray is refused without an alert unless the cloud settings
                // explicitly allow it.
                if (_currentSettings?.AllowTrayClearTemp != true) return;
                string resultMsg = await _commandProcessor.ExecuteCommandAsync("CLEAR_TEMP");
                _ipcServer.BroadcastAlert(resultMsg);
                return;
            }
            
            // Asegurarse de que no pueda provocar la ejecucion maligna
            if (command == "RESTART_CONTPAQI" && _currentSettings?.AllowTrayRestartContpaqi != true) return;
            if (command == "CLEAR_TEMP" && _currentSettings?.AllowTrayClearTemp != true) return;

            await _commandProcessor.ExecuteCommandAsync(command);
            // This alert is sent only if the command processor did not throw; its return value is
            // not shown to the user.
            _ipcServer.BroadcastAlert($"El comando {command} se ejecutó con éxito.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falló comando del Tray: {Command}", command);
            _ipcServer.BroadcastAlert($"Ocurrió un error al ejecutar {command}.");
        }
    }

    /// <summary>
    /// Enrollment reuses the MachineId from any stored credentials, such as those saved by the
    /// anonymous enrollment, so the device keeps the same identity.
    /// </summary>
    private async Task HandleEnrollmentAsync(string token, CancellationToken stoppingToken)
    {
        _logger.LogInformation("Recibido intento de enrolamiento desde Tray App.");
        SystemInfo report = _collector.Collect();

        // Usar el MachineId del archivo de anonimato si existe, si no crear uno nuevo.
        DeviceCredentials? existingCreds = _credentialStore.LoadCredentials();
        string machineId = existingCreds?.MachineId ?? Guid.NewGuid().ToString();

        var enrollRequest = new EnrollmentRequest
        {
            Token = token,
            MachineId = machineId,
            Hostname = report.Hostname
        };

        // Only a successful enrollment sends the first heartbeat, using the same report; its
        // response is discarded, so settings and commands arrive on the next loop cycle.
        bool success = await _apiClient.EnrollAsync(enrollRequest, stoppingToken);
        if (success)
        {
            _logger.LogInformation("Enviando el primer heartbeat tras enrolamiento...");
            await _apiClient.SendHeartbeatAsync(report, stoppingToken);
        }
    }
}
