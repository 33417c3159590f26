/*
 * Receives line-delimited JSON messages from the tray over two channels, a named pipe and a polled
 * queue file, and raises one event per message type. Start launches both loops as endless
 * background tasks, and each line from either one goes through DispatchJsonMessage.
 * WaitForEnrollmentAsync lets a caller await the next enrollment token. Data going back to the
 * tray is written as files in the shared data folder, and each write replaces the previous file.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GarviTro.Shared.Ipc;
using Microsoft.Extensions.Logging;
using System.Runtime.Versioning;

namespace GarviTro.Service.Services;

[SupportedOSPlatform("windows")]
public class IpcServer
{
    private readonly ILogger<IpcServer> _logger;
    private const string PipeName = "GarviTroIPC";

    /// <summary>
    /// Handlers run on whichever background loop read the message.
    /// </summary>
    public event Action<string>? OnEnrollmentTokenReceived;
    public event Action<string>? OnTrayCommandReceived; // For UI events like "OpenReport", "Repair", "Uninstall"

    public IpcServer(ILogger<IpcServer> logger)
    {
        _logger = logger;
    }

    public void Start()
    {
        Shared.LocalConfigManager.EnsureSharedPermissions();
        // Both tasks are fire-and-forget and never return, so Start returns at once. Calling it
        // again starts a second pair of loops.
        _ = Task.Run(async () => await ListenAsync());
        _ = Task.Run(async () => await PollFileQueueAsync());
    }

    /// <summary>
    /// Grants read/write to interactive users and full control to LocalSystem. If building the pipe
    /// with this ACL throws, a pipe with default security is returned instead.
    /// </summary>
    private NamedPipeServerStream CreatePermissivePipeServer()
    {
        try
        {
            var pipeSecurity = new PipeSecurity();
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.InteractiveSid, null),
                PipeAccessRights.ReadWrite,
                System.Security.AccessControl.AccessControlType.Allow));
            
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));

            // The two zeros are the in and out buffer sizes. MaxAllowedServerInstances lets each
            // loop pass create a fresh instance.
            return NamedPipeServerStreamAcl.Create(
                PipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                0, 0,
                pipeSecurity,
                HandleInheritability.None,
                0);
        }
        catch
        {
            return new NamedPipeServerStream(
                PipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
        }
    }

    /// <summary>
    /// Serves one client at a time. It creates a pipe instance, reads lines until disconnect or an
    /// empty line, disposes the pipe, waits half a second and starts over.
    /// </summary>
    private async Task ListenAsync()
    {
        while (true)
        {
            try
            {
                // Permitir que la interfaz de usuario (que corre como el usuario actual del Windows) se comunique
                // con el servicio (que corre como LocalSystem)
                using var server = CreatePermissivePipeServer();
                
                _logger.LogInformation("IPC Server waiting for connection...");
                await server.WaitForConnectionAsync();
                _logger.LogInformation("IPC Client connected.");

                using var reader = new StreamReader(server);
                while (server.IsConnected)
                {
                    string? line = await reader.ReadLineAsync();
                    // ReadLineAsync returns null at end of stream, so this also ends the session
                    // when the client closes its end.
                    if (string.IsNullOrEmpty(line)) break;

                    DispatchJsonMessage(line);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in IPC Server loop");
            }

            await Task.Delay(500);
        }
    }

    /// <summary>
    /// Every 1.5 seconds it takes the queue file and dispatches each non-blank line as one message.
    /// Errors are ignored, and the next pass tries again.
    /// </summary>
    private async Task PollFileQueueAsync()
    {
        var queueFile = Path.Combine(Shared.LocalConfigManager.DataDir, "tray_cmd_queue.txt");
        while (true)
        {
            try
            {
                if (File.Exists(queueFile))
                {
                    // Se renombra antes de leer: lo que el Tray agregue después queda en un archivo nuevo.
                    string taken = queueFile + ".taken";
                    File.Move(queueFile, taken, true);
                    string[] lines = File.ReadAllLines(taken);
                    try { File.Delete(taken); } catch { }
                    
                    foreach (var line in lines)
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            DispatchJsonMessage(line.Trim());
                        }
                    }
                }
            }
            catch { }
            await Task.Delay(1500);
        }
    }

    /// <summary>
    /// Other message types and JSON that parses to null are ignored. Parse errors are only logged,
    /// so one bad line does not stop either loop.
    /// </summary>
    private void DispatchJsonMessage(string line)
    {
        try
        {
            var msg = JsonSerializer.Deserialize<IpcMessage>(line);
            if (msg != null)
            {
                if (msg.Type == IpcMessageType.SetEnrollmentToken)
                {
                    OnEnrollmentTokenReceived?.Invoke(msg.Payload);
                }
                else if (msg.Type == IpcMessageType.TrayCommand)
                {
                    OnTrayCommandReceived?.Invoke(msg.Payload);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error parsing IPC message");
        }
    }

    /// <summary>
    /// Completes on the first enrollment event after subscribing, so a token dispatched earlier
    /// does not count. Cancellation makes the await throw TaskCanceledException. The handler is
    /// removed either way.
    /// </summary>
    public async Task WaitForEnrollmentAsync(CancellationToken token)
    {
        var tcs = new TaskCompletionSource<bool>();
        Action<string> handler = _ => tcs.TrySetResult(true);
        OnEnrollmentTokenReceived += handler;
        
        await using var registration = token.Register(() => tcs.TrySetCanceled());
        try
        {
            await tcs.Task;
        }
        finally
        {
            OnEnrollmentTokenReceived -= handler;
        }
    }

    /// <summary>
    /// Failures are only logged, so the caller gets no sign that the tray missed the settings.
    /// </summary>
    public void BroadcastSettings(Shared.Models.DeviceSettings settings)
    {
        try
        {
            string json = JsonSerializer.Serialize(settings);
            string file = Path.Combine(Shared.LocalConfigManager.DataDir, "tray_settings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error guardando settings para el Tray");
        }
    }

    /// <summary>
    /// Only the latest alert survives, since each call overwrites the file.
    /// </summary>
    public void BroadcastAlert(string message)
    {
        try
        {
            string file = Path.Combine(Shared.LocalConfigManager.DataDir, "tray_alert.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error enviando alerta al Tray");
        }
    }
}
