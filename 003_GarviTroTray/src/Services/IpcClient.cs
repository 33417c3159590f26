using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading.Tasks;
using GarviTro.Shared;
using GarviTro.Shared.Ipc;

namespace GarviTro.Tray.Services;

/// <summary>
/// Envía comandos al servicio 24/7: una línea IpcMessage por el pipe "GarviTroIPC" o, si el pipe
/// no responde, agregada a tray_cmd_queue.txt en DataDir (el servicio lee ambos). Nunca lanza.
/// </summary>
public class IpcClient
{
    private const string PipeName = "GarviTroIPC";
    private const int ConnectTimeoutMs = 1500;

    public async Task SendCommandAsync(string command)
    {
        string line = JsonSerializer.Serialize(new IpcMessage { Type = IpcMessageType.TrayCommand, Payload = command });
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(ConnectTimeoutMs);
            using var writer = new StreamWriter(pipe);
            await writer.WriteLineAsync(line);
            await writer.FlushAsync();
            return;
        }
        catch { }

        try
        {
            Directory.CreateDirectory(LocalConfigManager.DataDir);
            await File.AppendAllTextAsync(Path.Combine(LocalConfigManager.DataDir, "tray_cmd_queue.txt"), line + Environment.NewLine);
        }
        catch { }
    }
}
