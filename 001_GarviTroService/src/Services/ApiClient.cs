using System.Net.Http.Json;
using GarviTro.Shared.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace GarviTro.Service.Services;

/// <summary>Versión más reciente del agente publicada en el portal (agent/latest).</summary>
public class AgentRelease
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
}

/// <summary>
/// Cliente del portal. Si el portal no responde, cada llamada registra el fallo y regresa sin detener el servicio.
/// </summary>
public class ApiClient
{
    private readonly HttpClient _http;
    private readonly CredentialStore _credentialStore;
    private readonly SystemInfoCollector _collector;
    private readonly ILogger<ApiClient> _logger;

    public ApiClient(IConfiguration configuration, CredentialStore credentialStore, SystemInfoCollector collector, ILogger<ApiClient> logger)
    {
        _credentialStore = credentialStore;
        _collector = collector;
        _logger = logger;
        _http = new HttpClient
        {
            BaseAddress = new Uri(configuration["Portal:BaseUrl"] ?? "https://app.nexo.example/api/monitor/"),
            Timeout = TimeSpan.FromSeconds(35)
        };
    }

    public async Task EnrollAnonymousAsync(SystemInfo report, CancellationToken ct)
    {
        var body = BuildEnrollmentBody(report, Guid.NewGuid().ToString());
        await PostEnrollmentAsync("enroll-anonymous", body, ct);
    }

    public async Task<bool> EnrollAsync(EnrollmentRequest request, CancellationToken ct)
    {
        var body = BuildEnrollmentBody(_collector.Collect(), request.MachineId);
        body["token"] = request.Token;
        body["hostname"] = request.Hostname;
        return await PostEnrollmentAsync("enroll", body, ct);
    }

    public async Task<HeartbeatResponse?> SendHeartbeatAsync(SystemInfo report, CancellationToken ct)
    {
        try
        {
            using var req = CreateDeviceRequest(HttpMethod.Post, "heartbeat");
            if (req == null) return null;
            req.Content = JsonContent.Create(report);
            using var response = await _http.SendAsync(req, ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("El portal rechazó el heartbeat ({Status}).", (int)response.StatusCode);
                return null;
            }
            return await response.Content.ReadFromJsonAsync<HeartbeatResponse>(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning("No se pudo enviar el heartbeat: {Error}", ex.Message);
            return null;
        }
    }

    public async Task SendCommandResultAsync(string commandId, string status, string message)
    {
        try
        {
            using var req = CreateDeviceRequest(HttpMethod.Post, $"commands/{Uri.EscapeDataString(commandId)}/result");
            if (req == null) return;
            req.Content = JsonContent.Create(new { status, result = message });
            using var response = await _http.SendAsync(req);
            if (!response.IsSuccessStatusCode)
                _logger.LogWarning("El portal rechazó el resultado del comando {Id} ({Status}).", commandId, (int)response.StatusCode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("No se pudo enviar el resultado del comando {Id}: {Error}", commandId, ex.Message);
        }
    }

    /// <summary>Null cuando no hay paquete publicado o el portal no responde.</summary>
    public async Task<AgentRelease?> GetLatestAgentAsync(CancellationToken ct)
    {
        try
        {
            using var response = await _http.GetAsync("agent/latest", ct);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<AgentRelease>(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning("No se pudo consultar la última versión del agente: {Error}", ex.Message);
            return null;
        }
    }

    public async Task DownloadFileAsync(string url, string destinationPath, CancellationToken ct)
    {
        using var response = await _http.GetAsync(new Uri(_http.BaseAddress!, url), HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var file = File.Create(destinationPath);
        await response.Content.CopyToAsync(file, ct);
    }

    private HttpRequestMessage? CreateDeviceRequest(HttpMethod method, string path)
    {
        var creds = _credentialStore.LoadCredentials();
        if (creds == null || string.IsNullOrWhiteSpace(creds.DeviceSecret)) return null;
        var req = new HttpRequestMessage(method, path);
        req.Headers.Add("x-device-id", creds.MachineId);
        req.Headers.Add("x-device-secret", creds.DeviceSecret);
        return req;
    }

    private async Task<bool> PostEnrollmentAsync(string path, Dictionary<string, object?> body, CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(path, body, ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("El portal rechazó el enrolamiento ({Status}).", (int)response.StatusCode);
                return false;
            }
            var enroll = await response.Content.ReadFromJsonAsync<EnrollResponseDto>(ct);
            if (enroll == null || string.IsNullOrEmpty(enroll.DeviceSecret)) return false;

            _credentialStore.SaveCredentials(new DeviceCredentials { MachineId = enroll.DeviceId, DeviceSecret = enroll.DeviceSecret });
            _logger.LogInformation("Equipo enrolado en el portal como {DeviceId}.", enroll.DeviceId);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning("No se pudo completar el enrolamiento: {Error}", ex.Message);
            return false;
        }
    }

    // Mismo cuerpo camelCase que envía el Tray al enrolarse.
    private static Dictionary<string, object?> BuildEnrollmentBody(SystemInfo r, string machineId) => new()
    {
        ["machineId"] = machineId,
        ["hostname"] = r.Hostname,
        ["user"] = r.CurrentUser,
        ["agentVersion"] = r.AgentVersion,
        ["osName"] = r.OsName,
        ["osVersion"] = r.OsVersion,
        ["osBuild"] = r.OsBuild,
        ["ramTotalGb"] = r.RamTotalGb,
        ["ramAvailableGb"] = r.RamAvailableGb,
        ["cpuName"] = r.CpuName,
        ["cpuCores"] = r.CpuCores,
        ["cpuSpeedGhz"] = r.CpuSpeedGhz,
        ["cpuUsagePercent"] = r.CpuUsagePercent,
        ["diskTotalGb"] = r.DiskTotalGb,
        ["diskFreeGb"] = r.DiskFreeGb,
        ["ipLocal"] = r.IpLocal,
        ["mac"] = r.MacAddress,
        ["rustdeskId"] = r.RustdeskId,
        ["windowsStatus"] = r.WindowsStatus,
        ["antivirusName"] = r.AntivirusName,
        ["firewallName"] = r.FirewallName,
        ["pendingUpdates"] = r.PendingUpdates
    };
}
