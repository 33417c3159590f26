using System.Data;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using GarviTro.Shared;
using GarviTro.Tray;
using GarviTro.Tray.Services;

namespace GarviTro.Tests;

/// <summary>The non-UI parts the tray's jobs rest on.</summary>
public class TrayTests
{
    [Fact]
    public async Task IpcClientReachesTheServiceOverThePipeAndThroughTheQueueWhenThePipeIsDown()
    {
        using var h = new ServiceHarness();
        var client = new IpcClient();

        // No service yet: the command waits in the queue file and runs once the service starts.
        await client.SendCommandAsync("WATCHDOG_ENABLE|MSSQL$COMPAC");
        Assert.Contains("WATCHDOG_ENABLE|MSSQL$COMPAC", File.ReadAllText(ServiceHarness.DataFile("tray_cmd_queue.txt")));
        h.StartPortal();
        h.StartService();
        Assert.True(ServiceHarness.WaitFor(() => LocalConfigManager.Load().WatchdogServices.Contains("MSSQL$COMPAC"), 15));

        // Service up: the pipe carries it and the queue file is not used.
        Assert.True(ServiceHarness.WaitFor(() => File.Exists(Path.Combine(h.TempDir, "CoreFxPipe_GarviTroIPC")), 10));
        await client.SendCommandAsync("SET_RESTART|02:15");
        Assert.False(File.Exists(ServiceHarness.DataFile("tray_cmd_queue.txt")));
        Assert.True(ServiceHarness.WaitFor(() => LocalConfigManager.Load().AutoRestartTime == "02:15", 10));
    }

    [Fact]
    public void ReportVariablesAreSubstitutedAndQuotedForTheChosenCompany()
    {
        var company = new ContpaqiCompanyDto { Id = 7, SystemCode = "COMERCIAL", SystemDisplayName = "Comercial", CompanyName = "O'Brien SA", DatabaseName = "ad]Empresa" };
        string sql = "SELECT * FROM [{{EMPRESA_BD}}].dbo.t WHERE n = '{EMPRESA_NOMBRE}' AND id = {{empresa_id}} AND s = '{{SISTEMA}}' -- {BD_EMPRESA}";

        Assert.Equal("SELECT * FROM [ad]]Empresa].dbo.t WHERE n = 'O''Brien SA' AND id = 7 AND s = 'Comercial' -- ad]]Empresa",
            SpecialReportsManager.ApplyReportVariables(sql, company, "NOMINAS"));

        // The general entry (or none) targets master, all companies, and the system filter.
        var general = new ContpaqiCompanyDto { IsGeneralPlaceholder = true, CompanyName = "(General)", DatabaseName = "master" };
        Assert.Equal("[master] 'Todas las empresas' 0 NOMINAS", SpecialReportsManager.ApplyReportVariables("[{{EMPRESA_BD}}] '{{EMPRESA_NOMBRE}}' {{EMPRESA_ID}} {{SISTEMA}}", general, "NOMINAS"));
        Assert.Equal("Todos", SpecialReportsManager.ApplyReportVariables("{{SISTEMA}}", null, "TODOS"));
    }

    [Fact]
    public void CsvExportQuotesFieldsUsesInvariantNumbersAndEndsWithTheLegend()
    {
        var previous = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("es-MX");
        try
        {
            var table = new DataTable();
            table.Columns.Add("Empresa");
            table.Columns.Add("Saldo", typeof(decimal));
            table.Rows.Add("Ventas, S.A.", 1234.5m);
            table.Rows.Add("Dice \"hola\"", 2m);
            string path = Path.Combine(Path.GetTempPath(), $"report-{Guid.NewGuid():N}.csv");

            SpecialReportsManager.ExportToCsv(table, path);

            byte[] bytes = File.ReadAllBytes(path);
            File.Delete(path);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
            var lines = Encoding.UTF8.GetString(bytes[3..]).Split(Environment.NewLine);
            Assert.Equal(["Empresa,Saldo", "\"Ventas, S.A.\",1234.5", "\"Dice \"\"hola\"\"\",2", "", SpecialReportsManager.FooterLegend, ""], lines);
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }
    }

    [Theory]
    [InlineData(0, 1)]
    [InlineData(29, 1)]
    [InlineData(30, 2)]
    [InlineData(61, 3)]
    public void PdfExportHasExactXrefOffsetsAndEveryRowOnItsPages(int rows, int pages)
    {
        var table = new DataTable();
        table.Columns.Add("Folio");
        table.Columns.Add("Cliente (año)");
        for (int i = 1; i <= rows; i++) table.Rows.Add($"F{i:000}", $"Cliente {i}");
        string path = Path.Combine(Path.GetTempPath(), $"report-{Guid.NewGuid():N}.pdf");

        SpecialReportsManager.ExportToPdf(table, "Reporte (prueba)", path);

        byte[] pdf = File.ReadAllBytes(path);
        File.Delete(path);
        string text = Encoding.Latin1.GetString(pdf);
        Assert.StartsWith("%PDF-1.4\n", text);
        Assert.EndsWith("%%EOF", text);

        int xref = int.Parse(Regex.Match(text, @"startxref\n(\d+)\n%%EOF$").Groups[1].Value);
        Assert.StartsWith("xref\n0 ", text[xref..]);
        var entries = Regex.Matches(text[xref..], @"(\d{10}) 00000 n \n");
        Assert.Equal(4 + 2 * pages, entries.Count);
        for (int obj = 1; obj <= entries.Count; obj++)
            Assert.StartsWith($"{obj} 0 obj", text[int.Parse(entries[obj - 1].Groups[1].Value)..]);

        Assert.Contains($"/Count {pages} >>", text);
        Assert.Equal(pages, Regex.Matches(text, @"/Type /Page /Parent").Count);
        Assert.Contains($"(Pagina {pages} de {pages}) Tj", text);
        for (int i = 1; i <= rows; i++) Assert.Contains($"(F{i:000}) Tj", text);
        Assert.Contains(@"(Reporte \(prueba\)) Tj", text);
        Assert.Contains(@"(Cliente \(a\361o\)) Tj", text);

        // Each stream's /Length is its byte count.
        foreach (Match m in Regex.Matches(text, @"<< /Length (\d+) >>\nstream\n"))
            Assert.StartsWith("endstream", text[(m.Index + m.Length + int.Parse(m.Groups[1].Value))..]);
    }

    [Fact]
    public void ServiceCredentialsTakePrecedenceOverTheUiState()
    {
        using var h = new ServiceHarness();
        MonitorStateStore.SaveState(new MonitorLocalState { MachineId = "ui-id", DeviceSecret = "ui-secret", AccountName = "Cuenta UI" });
        // The service re-enrols and writes its own credentials.
        MonitorStateStore.SaveServiceCredentials("svc-id", "svc-secret");

        var state = MonitorStateStore.LoadState();
        Assert.Equal(("svc-id", "svc-secret", "Cuenta UI"), (state.MachineId, state.DeviceSecret, state.AccountName));

        // Without a credentials file the UI state's identity is handed to the service.
        File.Delete(MonitorStateStore.ServiceCredentialsPath);
        MonitorStateStore.SaveState(new MonitorLocalState { MachineId = "ui-id", DeviceSecret = null });
        Assert.Null(MonitorStateStore.LoadServiceCredentials());
        MonitorStateStore.SaveState(new MonitorLocalState { MachineId = "ui-id", DeviceSecret = "ui-secret" });
        File.Delete(MonitorStateStore.ServiceCredentialsPath);
        Assert.Equal("ui-id", MonitorStateStore.LoadState().MachineId);
        Assert.Equal("ui-secret", MonitorStateStore.LoadServiceCredentials()!.DeviceSecret);
    }

    [Fact]
    public async Task RelayCheckConnectsToTheConfiguredRelay()
    {
        using var h = new ServiceHarness();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        LocalConfigManager.Save(new LocalSettings { RustDeskRelayHost = $"127.0.0.1:{port}" });

        Assert.True(await RustDeskConfigurator.CheckRelayConnectivityAsync());
        listener.Stop();
        Assert.False(await RustDeskConfigurator.CheckRelayConnectivityAsync());
    }
}
