namespace GarviTro.Shared.Models;

public class DeviceCredentials
{
    public string MachineId { get; set; } = "";
    public string DeviceSecret { get; set; } = "";
}

/// <summary>Configuración del equipo que el portal devuelve en cada heartbeat.</summary>
public class DeviceSettings
{
    public string? AutoRestartSchedule { get; set; }
    public bool AllowTrayRestartContpaqi { get; set; }
    public bool AllowTrayClearTemp { get; set; }
}

public class EnrollmentRequest
{
    public string Token { get; set; } = "";
    public string MachineId { get; set; } = "";
    public string Hostname { get; set; } = "";
}

public class EnrollResponseDto
{
    public string DeviceId { get; set; } = "";
    public string DeviceSecret { get; set; } = "";
    public string? AccountId { get; set; }
    public string? AccountName { get; set; }
    public string? UserId { get; set; }
}

public class DeviceCommand
{
    public string Id { get; set; } = "";
    public string Command { get; set; } = "";
}

public class HeartbeatResponse
{
    public DeviceSettings? Settings { get; set; }
    public List<DeviceCommand>? Commands { get; set; }
}

public class MonitorContpaqiApp
{
    public string ProductName { get; set; } = "";
    public string? Version { get; set; }
    public string? Path { get; set; }
}
