using System.IO.Compression;
using System.IO.Pipes;
using System.Net;
using System.Text.Json;
using GarviTro.Shared;
using GarviTro.Shared.Ipc;

namespace GarviTro.Tests;

/// <summary>The service's jobs J1 to J7, each run from the service's own start against the portal stand-in.</summary>
public class ServiceJobTests
{
    [Fact]
    public void J1_FirstStartEnrollsAnonymouslyAndStoresCredentials()
    {
        using var h = new ServiceHarness();
        h.StartPortal();
        h.StartService();

        Assert.Contains($"hostname={Environment.MachineName}", h.WaitForPortalLine("ENROLL-ANONYMOUS"));
        Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.ReadCredentials() != null, 10));
        var creds = ServiceHarness.ReadCredentials()!;
        // The stored device id is the one the portal then accepts on the heartbeat.
        h.WaitForPortalLine("HEARTBEAT ", $"device={creds.MachineId}");
    }

    [Fact]
    public void J2_HeartbeatReportsStoresSettingsAndPostsCommandResults()
    {
        using var h = new ServiceHarness();
        var planted = Enumerable.Range(1, 3).Select(i => Path.Combine(h.TempDir, $"old{i}.tmp")).ToList();
        planted.ForEach(f => File.WriteAllText(f, new string('x', 1000)));

        h.StartPortal("--command", "CLEAR_TEMP", "--command", "FORMAT_DISK", "--settings", "{\"autoRestartSchedule\":\"04:30\",\"allowTrayClearTemp\":true}");
        h.StartService();

        string heartbeat = h.WaitForPortalLine("HEARTBEAT ");
        Assert.Contains($"hostname={Environment.MachineName}", heartbeat);
        Assert.Matches(@"ip=\d+\.\d+\.\d+\.\d+", heartbeat);

        var cleared = h.WaitForPortalLine("RESULT ", "command=CLEAR_TEMP");
        Assert.Contains("status=COMPLETED", cleared);
        Assert.Matches(@"\(\d+ archivos temporales eliminados", cleared);
        Assert.All(planted, f => Assert.False(File.Exists(f)));

        // An unknown command is reported as failed rather than ignored.
        var unknown = h.WaitForPortalLine("RESULT ", "command=FORMAT_DISK");
        Assert.Contains("status=FAILED", unknown);
        Assert.Contains("Comando desconocido", unknown);

        using var settings = JsonDocument.Parse(File.ReadAllText(ServiceHarness.DataFile("tray_settings.json")));
        Assert.Equal("04:30", settings.RootElement.GetProperty("AutoRestartSchedule").GetString());
        Assert.True(settings.RootElement.GetProperty("AllowTrayClearTemp").GetBoolean());
    }

    [Fact]
    public void J3_EnrollmentTokenReplacesCredentialsOnlyWhenValid()
    {
        using var h = new ServiceHarness();
        h.StartPortal("--token", "TOKEN-OK");
        h.StartService();
        h.WaitForFirstHeartbeat();
        var anonymous = ServiceHarness.ReadCredentials()!;

        ServiceHarness.QueueMessage(IpcMessageType.SetEnrollmentToken, "TOKEN-UNKNOWN");
        h.WaitForPortalLine("ENROLL-REJECTED", "token=TOKEN-UNKNOWN");
        Thread.Sleep(500);
        Assert.Equal(anonymous.DeviceSecret, ServiceHarness.ReadCredentials()!.DeviceSecret);

        ServiceHarness.QueueMessage(IpcMessageType.SetEnrollmentToken, "TOKEN-OK");
        h.WaitForPortalLine("ENROLL ", "token=TOKEN-OK");
        Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.ReadCredentials()!.DeviceSecret != anonymous.DeviceSecret, 10));
        var linked = ServiceHarness.ReadCredentials()!;
        Assert.True(ServiceHarness.WaitFor(() => h.PortalLines.Count(l => l.StartsWith("HEARTBEAT ") && l.Contains(linked.MachineId)) >= 2, 10),
            "no heartbeat followed the enrolment");
    }

    [Fact]
    public void J4_TrayCommandsThroughPipeAndQueueFile()
    {
        using var h = new ServiceHarness();
        h.AddScmService("MSSQL$COMPAC", "SQL Server (COMPAC)", "Stopped");
        h.AddScmService("AppKeyLicenseServer", "CONTPAQi Servidor de Licencias (AppKey)", "Running");
        h.StartPortal("--settings", "{\"allowTrayClearTemp\":true}");
        h.StartService();
        h.WaitForFirstHeartbeat();

        // Through the pipe, as the tray sends when the service is up.
        Assert.True(ServiceHarness.WaitFor(() => File.Exists(Path.Combine(h.TempDir, "CoreFxPipe_GarviTroIPC")), 10));
        using (var pipe = new NamedPipeClientStream(".", "GarviTroIPC", PipeDirection.InOut))
        {
            pipe.Connect(5000);
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            writer.WriteLine(JsonSerializer.Serialize(new IpcMessage { Type = IpcMessageType.TrayCommand, Payload = "WATCHDOG_ENABLE|MSSQL$COMPAC" }));
            writer.WriteLine(JsonSerializer.Serialize(new IpcMessage { Type = IpcMessageType.TrayCommand, Payload = "SET_PAUSE|30" }));
        }
        Assert.True(ServiceHarness.WaitFor(() => LocalConfigManager.Load().WatchdogServices.Contains("MSSQL$COMPAC"), 10));
        Assert.True(ServiceHarness.WaitFor(() => LocalConfigManager.Load().WatchdogPausedUntil > DateTime.Now.AddMinutes(29), 10));

        // Through the queue file, as when the pipe can't be reached.
        Tray("WATCHDOG_DISABLE|MSSQL$COMPAC");
        Assert.True(ServiceHarness.WaitFor(() => LocalConfigManager.Load().WatchdogServices.Count == 0, 10));
        Tray("SET_PAUSE|0");
        Assert.True(ServiceHarness.WaitFor(() => LocalConfigManager.Load().WatchdogPausedUntil == null, 10));
        Tray("SET_RESTART|03:30");
        Assert.True(ServiceHarness.WaitFor(() => LocalConfigManager.Load() is { AutoRestartEnabled: true, AutoRestartTime: "03:30" }, 10));
        Tray("SET_RESTART| ");
        Assert.True(ServiceHarness.WaitFor(() => LocalConfigManager.Load() is { AutoRestartEnabled: false, AutoRestartTime: "" }, 10));
        Tray("SET_RESTART_CONFIG|True|04:15|1,3|120");
        Assert.True(ServiceHarness.WaitFor(() => LocalConfigManager.Load().StartupGracePeriodSeconds == 120, 10));

        Tray("STOP_HEARTBEAT");
        Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.ReadAlert().Contains("detenido"), 10));
        Tray("START_HEARTBEAT");
        Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.ReadAlert().Contains("reanudado"), 10));
        int beats = h.PortalLines.Count(l => l.StartsWith("HEARTBEAT "));
        Tray("FORCE_HEARTBEAT");
        Assert.True(ServiceHarness.WaitFor(() => h.PortalLines.Count(l => l.StartsWith("HEARTBEAT ")) > beats, 10));

        Tray("START_SERVICE|MSSQL$COMPAC");
        Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.ReadAlert().Contains("'SQL Server (COMPAC)' se inició"), 10));
        Assert.Equal("Running", h.ScmStatus("MSSQL$COMPAC"));
        Tray("RESTART_SERVICE|AppKeyLicenseServer");
        Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.ReadAlert().Contains("se reinició correctamente"), 10));
        Tray("RESTART_SERVICE|NoSuchService");
        Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.ReadAlert().Contains("'NoSuchService' no está instalado"), 10));

        File.WriteAllText(Path.Combine(h.TempDir, "left.tmp"), "x");
        Tray("RUN_CLEAR_TEMP");
        Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.ReadAlert().StartsWith("Limpieza completada"), 10));
        Assert.False(File.Exists(Path.Combine(h.TempDir, "left.tmp")));
    }

    [Fact]
    public void J4_RestartConfigParsingKeepsOnlyValidDaysAndGrace()
    {
        using var h = new ServiceHarness();
        LocalConfigManager.Save(new LocalSettings { StartupGracePeriodSeconds = 90, AutoRestartDays = [0] });
        h.StartPortal();
        h.StartService();

        // Days outside 0-6 and non-numbers are dropped, repeats collapse; a grace under 15 s is ignored.
        Tray("SET_RESTART_CONFIG|True|05:45|1,9,x,3,3,-1|10");
        Assert.True(ServiceHarness.WaitFor(() => LocalConfigManager.Load().AutoRestartTime == "05:45", 10));
        var s = LocalConfigManager.Load();
        Assert.True(s.AutoRestartEnabled);
        Assert.Equal([1, 3], s.AutoRestartDays);
        Assert.Equal(90, s.StartupGracePeriodSeconds);

        // An empty day list keeps the days already saved; an unparsable flag disables the schedule.
        Tray("SET_RESTART_CONFIG|maybe|06:00||");
        Assert.True(ServiceHarness.WaitFor(() => LocalConfigManager.Load().AutoRestartTime == "06:00", 10));
        s = LocalConfigManager.Load();
        Assert.False(s.AutoRestartEnabled);
        Assert.Equal([1, 3], s.AutoRestartDays);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void J4_GatedCommandsRunOnlyWhenThePortalAllowsThem(bool allowed)
    {
        using var h = new ServiceHarness();
        h.AddScmService("AppKeyLicenseServer", "CONTPAQi Servidor de Licencias (AppKey)", "Stopped");
        h.StartPortal("--settings", $"{{\"allowTrayClearTemp\":{(allowed ? "true" : "false")},\"allowTrayRestartContpaqi\":{(allowed ? "true" : "false")}}}");
        h.StartService();
        h.WaitForFirstHeartbeat();
        string planted = Path.Combine(h.TempDir, "keep.tmp");
        File.WriteAllText(planted, "x");

        Tray("CLEAR_TEMP");
        if (allowed)
        {
            Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.ReadAlert().Contains("CLEAR_TEMP se ejecutó con éxito"), 10));
            Assert.False(File.Exists(planted));
            Tray("RESTART_CONTPAQI");
            Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.ReadAlert().Contains("RESTART_CONTPAQI se ejecutó con éxito"), 10));
            Assert.Equal("Running", h.ScmStatus("AppKeyLicenseServer"));
        }
        else
        {
            Tray("RESTART_CONTPAQI");
            Tray("RUN_CLEAR_TEMP");
            Thread.Sleep(4000);
            Assert.True(File.Exists(planted));
            Assert.Equal("Stopped", h.ScmStatus("AppKeyLicenseServer"));
            Assert.Equal("", ServiceHarness.ReadAlert());
        }
    }

    [Fact]
    public void J5_WatchdogStartsSqlFirstAndWaitsOutThePause()
    {
        using var h = new ServiceHarness();
        h.AddScmService("MSSQL$COMPAC", "SQL Server (COMPAC)", "Stopped");
        h.AddScmService("AppKeyLicenseServer", "CONTPAQi Servidor de Licencias (AppKey)", "Stopped");
        LocalConfigManager.Save(new LocalSettings
        {
            WatchdogServices = ["AppKeyLicenseServer", "MSSQL$COMPAC"],
            WatchdogPausedUntil = DateTime.Now.AddSeconds(22)
        });
        h.StartPortal();
        h.StartService();

        // The first check comes after 15 s; while paused nothing is started.
        Thread.Sleep(19000);
        Assert.Equal("Stopped", h.ScmStatus("MSSQL$COMPAC"));
        Assert.Equal("Stopped", h.ScmStatus("AppKeyLicenseServer"));

        Assert.True(ServiceHarness.WaitFor(() => h.ScmStatus("MSSQL$COMPAC") == "Running", 30), "SQL Server was not started");
        Assert.Contains("WATCHDOG: Levantando servicio 'SQL Server (COMPAC)'", ServiceHarness.ReadAlert());
        // The dependent service waits for the databases to come up after SQL.
        Assert.Equal("Stopped", h.ScmStatus("AppKeyLicenseServer"));
        Assert.True(ServiceHarness.WaitFor(() => h.ScmStatus("AppKeyLicenseServer") == "Running", 30), "the dependent service was not started");
        Assert.Contains("CONTPAQi Servidor de Licencias (AppKey)", ServiceHarness.ReadAlert());
    }

    [Fact]
    public void J6_ScheduledRestartRunsOnceAtItsMinute()
    {
        using var h = new ServiceHarness();
        // The Worker skips a scheduled restart while the machine has been up under 180 s.
        if (Environment.TickCount64 < 185_000) Thread.Sleep(TimeSpan.FromMilliseconds(185_000 - Environment.TickCount64));
        if (DateTime.Now.Second > 45) Thread.Sleep((61 - DateTime.Now.Second) * 1000);
        var now = DateTime.Now;
        LocalConfigManager.Save(new LocalSettings
        {
            AutoRestartEnabled = true,
            AutoRestartTime = now.ToString("HH:mm"),
            AutoRestartDays = [(int)now.DayOfWeek]
        });
        h.StartPortal();
        h.StartService();

        Assert.True(ServiceHarness.WaitFor(() => LocalConfigManager.Load().LastAutoRestartDate == now.ToString("yyyy-MM-dd"), 12));
        Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.ReadAlert().Contains($"Mantenimiento programado ({now:HH:mm})"), 5));
    }

    [Fact]
    public void J7_AutoUpdateFetchesANewerPackageOnly()
    {
        using (var current = new ServiceHarness())
        {
            current.StartPortal("--agent-version", "1.0.0", "--agent-url", "/none.zip");
            current.StartService();
            Assert.True(ServiceHarness.WaitFor(() => current.ServiceLines.Any(l => l.Contains("AUTO-UPDATE: El agente") && l.Contains("al día")), 20));
            Assert.False(Directory.Exists(Path.Combine(current.TempDir, "GarviTroUpdate")));
        }

        using var h = new ServiceHarness();
        int requests = 0;
        using var server = new HttpListener();
        string packageUrl = $"http://127.0.0.1:{new Uri(h.PortalUrl).Port + 1}/";
        server.Prefixes.Add(packageUrl);
        server.Start();
        _ = Task.Run(async () =>
        {
            var ctx = await server.GetContextAsync();
            Interlocked.Increment(ref requests);
            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(zip.CreateEntry("GarviTro.Installer.exe").Open()))
                w.Write("not a program");
            ctx.Response.OutputStream.Write(ms.ToArray());
            ctx.Response.Close();
        });

        h.StartPortal("--agent-version", "9.9.9", "--agent-url", packageUrl + "GarviTro-9.9.9.zip");
        h.StartService();
        Assert.True(ServiceHarness.WaitFor(() => h.ServiceLines.Any(l => l.Contains("GarviTro.Installer.exe --update")), 20),
            string.Join("\n", h.ServiceLines.TakeLast(30)));
        Assert.Equal(1, requests);
        Assert.True(File.Exists(Path.Combine(h.TempDir, "GarviTroUpdate", "9.9.9", "package", "GarviTro.Installer.exe")));
        // Starting the installer fails here and is logged; the service keeps running.
        Assert.True(ServiceHarness.WaitFor(() => h.ServiceLines.Any(l => l.Contains("Error en la actualización automática")), 10));
    }

    private static void Tray(string command) => ServiceHarness.QueueMessage(IpcMessageType.TrayCommand, command);
}
