using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using GarviTro.Shared;
using GarviTro.Shared.Models;
using Forms = System.Windows.Forms;

namespace GarviTro.Tray
{
    /// <summary>Secciones de la ventana a las que se puede abrir desde la bandeja.</summary>
    public enum MonitorNavSection
    {
        Dashboard,
        Support,
        Maintenance,
        Appointments,
        SpecialReports,
        Services,
        Utilities,
        SystemOptions,
        Login
    }

    /// <summary>
    /// Icono de bandeja de Nexo Monitor: menú por sección, salida completa y doble clic para abrir.
    /// También entrega a la ventana los mensajes del servicio 24/7 (tray_alert.txt y tray_settings.json en DataDir).
    /// </summary>
    public sealed class TrayIconManager : IDisposable
    {
        private readonly MainWindow _window;
        private readonly Forms.NotifyIcon _notifyIcon;
        private readonly DispatcherTimer _serviceFilesTimer;
        private DateTime _lastAlertWriteUtc;
        private DateTime _lastSettingsWriteUtc = DateTime.MinValue;

        private static string AlertFile => Path.Combine(LocalConfigManager.DataDir, "tray_alert.txt");
        private static string SettingsFile => Path.Combine(LocalConfigManager.DataDir, "tray_settings.json");

        public TrayIconManager(MainWindow window)
        {
            _window = window;

            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("🏠 Menú Principal", null, (_, _) => OpenWindowTo(MonitorNavSection.Dashboard));
            menu.Items.Add("🛟 Recibir Soporte Remoto", null, (_, _) => OpenWindowTo(MonitorNavSection.Support));
            menu.Items.Add("🧹 Mantenimiento del Equipo", null, (_, _) => OpenWindowTo(MonitorNavSection.Maintenance));
            menu.Items.Add("📅 Agendar Cita de Soporte", null, (_, _) => OpenWindowTo(MonitorNavSection.Appointments));
            menu.Items.Add("📊 Reportes Especiales", null, (_, _) => OpenWindowTo(MonitorNavSection.SpecialReports));
            menu.Items.Add("🛡️ Servicios 24/7", null, (_, _) => OpenWindowTo(MonitorNavSection.Services));
            menu.Items.Add("🧰 Utilidades del Servidor", null, (_, _) => OpenWindowTo(MonitorNavSection.Utilities));
            menu.Items.Add("⚙️ Opciones de Sistema", null, (_, _) => OpenWindowTo(MonitorNavSection.SystemOptions));
            menu.Items.Add("🔑 Iniciar Sesión / Vincular", null, (_, _) => OpenWindowTo(MonitorNavSection.Login));
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add("Salir de Nexo Monitor", null, (_, _) => ExitApplication());

            _notifyIcon = new Forms.NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Shield,
                Text = "Nexo Monitor",
                ContextMenuStrip = menu,
                Visible = true
            };
            _notifyIcon.DoubleClick += (_, _) => OpenWindowTo(null);

            // Una alerta que ya estaba escrita antes de abrir el Tray no se vuelve a mostrar.
            _lastAlertWriteUtc = File.Exists(AlertFile) ? File.GetLastWriteTimeUtc(AlertFile) : DateTime.MinValue;
            _serviceFilesTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _serviceFilesTimer.Tick += (_, _) => CheckServiceFiles();
            _serviceFilesTimer.Start();
        }

        /// <summary>Puede llamarse desde cualquier hilo: pasa por el Dispatcher de la ventana.</summary>
        public void OpenWindowTo(MonitorNavSection? section)
        {
            _window.Dispatcher.Invoke(() =>
            {
                _window.Show();
                if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
                _window.Activate();
                if (section.HasValue) _window.NavigateToSection(section.Value);
            });
        }

        public void ShowBalloon(string title, string text, bool isWarning)
        {
            _notifyIcon.ShowBalloonTip(5000, title, text, isWarning ? Forms.ToolTipIcon.Warning : Forms.ToolTipIcon.Info);
        }

        private void CheckServiceFiles()
        {
            try
            {
                var alertWritten = File.GetLastWriteTimeUtc(AlertFile);
                if (File.Exists(AlertFile) && alertWritten != _lastAlertWriteUtc)
                {
                    string message = File.ReadAllText(AlertFile).Trim();
                    _lastAlertWriteUtc = alertWritten;
                    if (message.Length > 0)
                    {
                        _window.NotifyServiceAlert(message);
                        ShowBalloon("Nexo Monitor · Servicio 24/7", message, message.StartsWith("Ocurrió un error", StringComparison.OrdinalIgnoreCase));
                    }
                }

                var settingsWritten = File.GetLastWriteTimeUtc(SettingsFile);
                if (File.Exists(SettingsFile) && settingsWritten != _lastSettingsWriteUtc)
                {
                    var settings = JsonSerializer.Deserialize<DeviceSettings>(File.ReadAllText(SettingsFile), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    _lastSettingsWriteUtc = settingsWritten;
                    if (settings != null) _window.ApplyRemoteDeviceSettings(settings);
                }
            }
            catch
            {
                // El servicio puede estar escribiendo el archivo; se reintenta en el siguiente ciclo.
            }
        }

        private void ExitApplication()
        {
            _window.AllowFullExit = true;
            _window.Close();
            System.Windows.Application.Current.Shutdown();
        }

        public void Dispose()
        {
            _serviceFilesTimer.Stop();
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }
    }
}
