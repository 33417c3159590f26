/*
 * Keeps a single running instance and starts the tray application. It uses a named auto-reset
 * event: the first launch creates it and starts a background loop waiting on it. A later launch
 * finds the event already exists, sets it and shuts down, and the first instance reacts by asking
 * the tray manager to open its window. Startup wires MainWindow and TrayIconManager to each other,
 * then the command-line flags choose between showing the window and a silent tray start. OnExit
 * cancels the loop and disposes the tray manager and the event.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Security.AccessControl;
using System.Security.Principal;

namespace GarviTro.Tray
{
    public partial class App : Application
    {
        /// <summary>
        /// Every launch must use this exact name, because only a shared name lets a second launch
        /// detect the first.
        /// </summary>
        private const string SingleInstanceEventName = @"Local\GarviTroTrayInstance";

        /// <summary>
        /// Created in OnStartup, waited on by the listener loop and disposed in OnExit, so disposal
        /// is also what ends a loop blocked in WaitOne.
        /// </summary>
        private EventWaitHandle? _instanceEvent;
        private CancellationTokenSource? _listenerCts;
        private MainWindow? _mainWindow;
        private TrayIconManager? _trayManager;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            bool createdNew;
            try
            {
                // Crear un descriptor de seguridad con permisos de sincronización y modificación para el grupo "Todos" (World SID)
                // para que procesos de distintas sesiones puedan coordinarse sin lanzarse múltiples instancias.
                EventWaitHandleSecurity eventSecurity = new EventWaitHandleSecurity();
                eventSecurity.AddAccessRule(new EventWaitHandleAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify,
                    AccessControlType.Allow));

                // Initial state false means no signal is pending at creation, and AutoReset lets
                // each Set release one waiter before resetting. createdNew reports whether this
                // process made the event.
                _instanceEvent = EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, SingleInstanceEventName, out createdNew, eventSecurity);
            }
            catch
            {
                // If creating the event with the access rule throws, an event without it is made
                // instead; createdNew is still set for the check below.
                _instanceEvent = new EventWaitHandle(false, EventResetMode.AutoReset, SingleInstanceEventName, out createdNew);
            }

            if (!createdNew)
            {
                // Hay una instancia activa. Le avisamos que debe abrirse y salimos.
                try
                {
                    _instanceEvent.Set();
                }
                catch
                {
                    // Ignorar si el evento está en uso remoto
                }
                // Shutdown happens before any window or listener exists; OnExit then disposes the
                // event, and its null-conditional calls cover the absent tray manager and token
                // source.
                Shutdown();
                return;
            }

            // Flags match case-insensitively and may appear at any position in the arguments.
            bool isPostInstallLaunch = e.Args.Any(a => a.Equals("--post-install", StringComparison.OrdinalIgnoreCase));

            _mainWindow = new MainWindow { IsPostInstallLaunch = isPostInstallLaunch };
            // The tray manager gets the window and the window gets the tray manager, so each can
            // reach the other.
            _trayManager = new TrayIconManager(_mainWindow);
            _mainWindow.TrayManager = _trayManager;
            this.MainWindow = _mainWindow;

            // Escuchar en segundo plano si otra instancia pide abrir la ventana
            _listenerCts = new CancellationTokenSource();
            var token = _listenerCts.Token;
            // WaitOne is called with a 1-second timeout, so a cancellation is noticed within about
            // a second. Passing the token to Task.Run only prevents a start that is already
            // cancelled.
            Task.Run(() =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        if (_instanceEvent.WaitOne(1000))
                        {
                            if (_trayManager != null)
                            {
                                _trayManager.OpenWindowTo(null);
                            }
                        }
                    }
                    catch
                    {
                        // Any exception, such as the handle being disposed during exit, ends the
                        // loop for good.
                        break;
                    }
                }
            }, token);

            // Comprobar si se inició con argumento "--tray" (Inicio silencioso)
            bool startInTray = e.Args.Any(a => 
                a.Equals("--tray", StringComparison.OrdinalIgnoreCase) || 
                a.Equals("--minimized", StringComparison.OrdinalIgnoreCase) || 
                a.Equals("/tray", StringComparison.OrdinalIgnoreCase));

            // Only the tray branch starts InitializeBackgroundAndTelemetryAsync here. Its task is
            // discarded, so exceptions from it are not observed at this point.
            if (startInTray)
            {
                _ = _mainWindow.InitializeBackgroundAndTelemetryAsync();
            }
            else
            {
                _mainWindow.Show();
                _mainWindow.Activate();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Each cleanup has its own try, so one failure does not skip the rest. Cancelling
            // first makes the loop stop on its next timeout.
            try { _listenerCts?.Cancel(); } catch { }
            try { _trayManager?.Dispose(); } catch { }
            try { _instanceEvent?.Dispose(); } catch { }
            base.OnExit(e);
        }
    }
}
