using System.Text.Json.Serialization;

namespace GarviTro.Shared.Ipc;

[JsonConverter(typeof(JsonStringEnumConverter<IpcMessageType>))]
public enum IpcMessageType
{
    SetEnrollmentToken,
    TrayCommand
}

/// <summary>Un objeto JSON por línea en el pipe "GarviTroIPC" o en tray_cmd_queue.txt.</summary>
public class IpcMessage
{
    public IpcMessageType Type { get; set; }
    public string Payload { get; set; } = "";
}
