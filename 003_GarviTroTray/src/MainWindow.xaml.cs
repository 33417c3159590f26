/*
 * Runs the tray application's main window, where one window holds many views and ShowView keeps
 * only the chosen one visible. Data flows from _state, which is loaded and saved through
 * MonitorStateStore, and from _currentSnapshot, which MonitorSystemCollector refreshes. Both feed
 * HTTP calls to the portal API under ApiBaseUrl, and those calls authenticate with the x-device-id
 * and x-device-secret headers. Startup runs once after Loaded: it checks RustDesk, collects a
 * snapshot, then either enrolls anonymously or syncs the linked account and uploads the first
 * hardware snapshot. Watchdog, restart and pause settings go through LocalConfigManager and are
 * sent to the service as "NAME|args" commands via _ipcClient. A three-second timer keeps the
 * service badge and the services list current.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using GarviTro.Shared;
using GarviTro.Shared.Models;

namespace GarviTro.Tray
{
    public partial class MainWindow : System.Windows.Window
    {
        private const string PortalWebUrl = "https://app.nexo.example";
        /// <summary>
        /// Every relative path such as "enroll", "lite/snapshot" or "auth/login" resolves against
        /// this base. The trailing slash matters: System.Uri combining against a base without it
        /// would drop the last segment.
        /// </summary>
        private const string ApiBaseUrl = "https://app.nexo.example/api/monitor/";
        
        /// <summary>
        /// One HttpClient serves all portal calls, built in the constructor with a 35-second
        /// timeout. A hung request therefore ends in an exception, which each caller's catch turns
        /// into a status message or a false result.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Ticks on the UI dispatcher every 3 seconds. It is stopped only in OnClosing, when
        /// AllowFullExit lets the window really close.
        /// </summary>
        private readonly DispatcherTimer _liveServicesTimer;
        /// <summary>
        /// Holds the local state: device id and secret, account, SQL credentials and custom
        /// reports. Changes are followed by MonitorStateStore.SaveState. Startup replaces the whole
        /// object with a fresh LoadState, so an in-memory change made before that reload and not
        /// saved would be lost.
        /// </summary>
        private MonitorLocalState _state;
        /// <summary>
        /// Set only by ApplyRemoteDeviceSettings. LoadSystemOptionsIntoUi shows its
        /// AutoRestartSchedule only when no local auto-restart is enabled.
        /// </summary>
        private DeviceSettings? _remoteSettings;
        /// <summary>
        /// Makes InitializeBackgroundAndTelemetryAsync run once, whether it is called from Loaded
        /// or from outside the window.
        /// </summary>
        private bool _startupInitialized;
        /// <summary>
        /// Result of the last license check, set in ApplyReportsLicenseState. The execute and
        /// add-report handlers refuse to run while it is false.
        /// </summary>
        private bool _reportsLicenseAllowed;

        /// <summary>
        /// While this is false, OnClosing hides the window instead of letting it close.
        /// </summary>
        public bool AllowFullExit { get; set; }
        /// <summary>
        /// Makes startup open the login view with the welcome banner, but only together with a
        /// visible window and no linked account.
        /// </summary>
        public bool IsPostInstallLaunch { get; set; }
        /// <summary>
        /// Used only for the one-time balloon shown the first time the window is hidden.
        /// </summary>
        public TrayIconManager? TrayManager { get; set; }

        /// <summary>
        /// An account counts as linked when either the id or the name is present. That is why
        /// syncing code may set AccountId to the literal "linked". UpdateAccountHeaderUI repeats
        /// the same test.
        /// </summary>
        private bool IsAccountLinked => !string.IsNullOrWhiteSpace(_state.AccountId) || !string.IsNullOrWhiteSpace(_state.AccountName);

        /// <summary>
        /// Channel for commands to the service. Each command is a string, with arguments appended
        /// after '|' separators.
        /// </summary>
        private readonly GarviTro.Tray.Services.IpcClient _ipcClient = new GarviTro.Tray.Services.IpcClient();
        /// <summary>
        /// Starts as an empty snapshot, so the resource bar and the payloads have an object before
        /// the first Collect finishes.
        /// </summary>
        private MonitorSystemSnapshot _currentSnapshot = new MonitorSystemSnapshot();
        /// <summary>
        /// Keeps the user id from a login that requires account selection until
        /// BtnTechConfirm_Click sends it to auth/generate-token.
        /// </summary>
        private string _pendingTechUserId = "";
        /// <summary>
        /// List bound to CboSpecialReports. ApplyReportsLicenseState replaces it, and adding a
        /// custom report edits it in place.
        /// </summary>
        private List<SpecialReportDto> _availableReports = new();
        /// <summary>
        /// Holds the last executed report, or null until one runs. The filter and export handlers
        /// check for that null first.
        /// </summary>
        private DataTable? _currentReportTable;
        /// <summary>
        /// Unfiltered company list. RefreshCompanyComboBoxFilter derives the combo contents from it
        /// by system code.
        /// </summary>
        private List<ContpaqiCompanyDto> _allLoadedCompanies = new();

        /// <summary>
        /// Fills the controls from the saved state without touching the network. All portal work
        /// waits for the Loaded event.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            _http = new HttpClient
            {
                BaseAddress = new Uri(ApiBaseUrl),
                Timeout = TimeSpan.FromSeconds(35)
            };

            // State must be loaded before the SQL fields below, because their values and defaults
            // come from it.
            _state = MonitorStateStore.LoadState();
            
            // Inicializar combos SQL desde el estado persistido
            var savedServer = string.IsNullOrWhiteSpace(_state.SqlServerInstance) ? "localhost\\COMPAC" : _state.SqlServerInstance;
            // Both server boxes start from the same value. With nothing saved they get the default
            // instance name, and the user defaults to "sa".
            CboSqlServer.Text = savedServer;
            CboUtilSqlServer.Text = savedServer;
            TxtSqlUser.Text = string.IsNullOrWhiteSpace(_state.SqlUser) ? "sa" : _state.SqlUser;
            TxtSqlPassword.Password = _state.SqlPassword ?? "";
            
            // Fills the hour and minute combos first, because LoadSystemOptionsIntoUi selects
            // indexes in them from the saved restart time.
            InitializeRestartTimeCombos();
            LoadSystemOptionsIntoUi();
            UpdateAccountHeaderUI();

            UpdateService247HeaderBadge();
            
            // The timer starts before the window is shown. Until the services view is visible, its
            // ticks only refresh the header badge.
            _liveServicesTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _liveServicesTimer.Tick += LiveServicesTimer_Tick;
            _liveServicesTimer.Start();

            // Startup waits for Loaded, so that IsVisible and the named controls are ready when it
            // decides which view to show first.
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Runs the startup steps in order: RustDesk check, snapshot collection, header refresh,
        /// state reload, then enrollment or account sync, and finally the choice of first view. It
        /// is public so the host can start it, and the flag makes any later call return at once.
        /// </summary>
        public async Task InitializeBackgroundAndTelemetryAsync()
        {
            // The flag is set before the first await, so a second call made while this one is
            // waiting still returns immediately.
            if (_startupInitialized) return;
            _startupInitialized = true;
            
            // Dispatcher.Invoke keeps control updates on the UI thread even if the method resumes
            // on another thread after an await.
            Dispatcher.Invoke(() => SetBusy(true, "Verificando servicio 24/7, configuración de RustDesk y estado del equipo..."));

            var rdResult = await RustDeskConfigurator.CheckOrConfigureOnStartupAsync();
            // Collect runs on the thread pool so the window stays responsive while hardware is
            // queried.
            _currentSnapshot = await Task.Run(MonitorSystemCollector.Collect);
            // The RustDesk id from the configurator replaces the collector's id, but only when it
            // is not blank.
            if (!string.IsNullOrWhiteSpace(rdResult.RustDeskId))
            {
                _currentSnapshot.RustdeskId = rdResult.RustDeskId;
            }

            Dispatcher.Invoke(() =>
            {
                UpdateTopResourceBar(rdResult.IsConfigured);
                UpdateService247HeaderBadge();
                UpdateAccountHeaderUI();
            });

            // Recargar estado persistido en disco (el servicio de fondo pudo actualizar la sincronización con el portal)
            _state = MonitorStateStore.LoadState();

            // Confirmar que el equipo fue identificado y enviado al portal
            if (string.IsNullOrEmpty(_state.DeviceSecret))
            {
                // No secret means the device was never enrolled. A successful anonymous enrollment
                // also marks the hardware as registered, so this branch skips the separate first
                // upload.
                Dispatcher.Invoke(() => SetBusy(true, "Registrando características iniciales del equipo en el Portal Nexo..."));
                await EnrollAnonymousOnceAsync();
            }
            else
            {
                // A device with a secret but no account name asks the appointments endpoint
                // whether it is linked and to which account.
                if (string.IsNullOrWhiteSpace(_state.AccountName))
                {
                    await TrySyncLinkedAccountMetadataAsync();
                }

                // Uploads the first snapshot once. The flag is set and saved whatever the upload
                // returns, so this step does not run again on later starts.
                if (!_state.InitialHardwareRegistered)
                {
                    await UploadSnapshotToPortalAsync("INITIAL_REGISTRATION", "Registro inicial de características del equipo (Nexo Monitor).");
                    _state.InitialHardwareRegistered = true;
                    MonitorStateStore.SaveState(_state);
                }
            }

            Dispatcher.Invoke(() =>
            {
                UpdateAccountHeaderUI();
                // Only the post-install launch (--post-install) switches to login; the IsVisible check
                // keeps a window started hidden in the tray from doing so.
                if (!IsAccountLinked && IsVisible && IsPostInstallLaunch)
                {
                    BannerPostInstallWelcome.Visibility = Visibility.Visible;
                    // The same button text serves as a way out of onboarding here and as a plain
                    // back button elsewhere. CompleteAccountAndServicesOnboardingAsync resets it.
                    BtnSkipOrBackLogin.Content = "Omitir vinculación por ahora e ir al Panel Local →";
                    ShowView(ViewLogin);
                    SetBusy(false, "Instalación lista · Inicia sesión para vincular tu cuenta y configurar los servicios.");
                }
                else
                {
                    BannerPostInstallWelcome.Visibility = Visibility.Collapsed;
                    BtnSkipOrBackLogin.Content = "← Volver al Menú Principal";
                    // Otherwise the footer shows the status text returned by the RustDesk check.
                    SetBusy(false, rdResult.Status);
                }
            });
        }

        /// <summary>
        /// Event entry point for startup. The once-only guard lives in the called method.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await InitializeBackgroundAndTelemetryAsync();
        }

        /// <summary>
        /// Unless AllowFullExit is set, closing becomes hiding, so the window and its timer stay
        /// alive behind the tray icon. The balloon appears only the first time, tracked by
        /// TrayCloseHintShown in the saved state.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!AllowFullExit)
            {
                e.Cancel = true;
                Hide();
                if (!_state.TrayCloseHintShown)
                {
                    _state.TrayCloseHintShown = true;
                    MonitorStateStore.SaveState(_state);
                    TrayManager?.ShowBalloon("Nexo Monitor sigue activo", "La ventana se minimizó a la bandeja del sistema. El monitoreo y Watchdog 24/7 continúan operando.", false);
                }
                return;
            }
            // The timer stops only on a real close, before the base handler runs.
            _liveServicesTimer.Stop();
            base.OnClosing(e);
        }

        // ================= NAVEGACIÓN EXTERNA (DEEP LINKING) =================

        public void NavigateToSection(MonitorNavSection section)
        {
            // Maps an outside request to the same handler a button click runs. Views that load
            // data (support, appointments, reports, services, utilities, options) therefore get
            // their refresh, while dashboard, maintenance and login only switch visibility. A
            // value not listed leaves the current view as it is.
            switch (section)
            {
                case MonitorNavSection.Dashboard:
                    ShowView(ViewDashboard);
                    break;
                case MonitorNavSection.Support:
                    // Support also configures or checks RustDesk, opens it and uploads a snapshot,
                    // exactly as the button does.
                    BtnOpenSupportView_Click(this, new RoutedEventArgs());
                    break;
                case MonitorNavSection.Maintenance:
                    ShowView(ViewMaintenance);
                    break;
                case MonitorNavSection.Appointments:
                    BtnOpenAppointmentView_Click(this, new RoutedEventArgs());
                    break;
                case MonitorNavSection.SpecialReports:
                    BtnOpenSpecialReportsView_Click(this, new RoutedEventArgs());
                    break;
                case MonitorNavSection.Services:
                    BtnOpenServicesView_Click(this, new RoutedEventArgs());
                    break;
                case MonitorNavSection.Utilities:
                    BtnOpenUtilitiesView_Click(this, new RoutedEventArgs());
                    break;
                case MonitorNavSection.SystemOptions:
                    BtnOpenSystemOptionsView_Click(this, new RoutedEventArgs());
                    break;
                case MonitorNavSection.Login:
                    ShowView(ViewLogin);
                    break;
            }
        }

        /// <summary>
        /// Muestra una alerta de servicio en el pie de la ventana y refresca la vista de servicios si está visible.
        /// </summary>
        public void NotifyServiceAlert(string message)
        {
            // Replaces whatever the footer held, without changing the progress bar.
            TxtFooterStatus.Text = "🔔 Servicio 24/7: " + message;
            UpdateService247HeaderBadge();
            // Rebuilds the list only when it is on screen. Otherwise the next opening of the view
            // or the next timer tick does it.
            if (ViewServices.Visibility == Visibility.Visible)
            {
                RefreshServicesView();
            }
        }

        /// <summary>
        /// Guarda la configuración remota del equipo y refresca las opciones de sistema si están visibles.
        /// </summary>
        public void ApplyRemoteDeviceSettings(DeviceSettings settings)
        {
            // The settings are kept even while the options view is hidden. LoadSystemOptionsIntoUi
            // reads them the next time it runs.
            _remoteSettings = settings;
            if (ViewSystemOptions.Visibility == Visibility.Visible)
            {
                LoadSystemOptionsIntoUi();
            }
        }

        // ================= ESTADO Y SERVICIOS GLOBALES =================

        private void LiveServicesTimer_Tick(object? sender, EventArgs e)
        {
            // The badge refreshes on every tick, even while the window sits hidden in the tray.
            // The full list is rebuilt only when both the window and the services view are
            // visible.
            UpdateService247HeaderBadge();
            if (IsVisible && ViewServices.Visibility == Visibility.Visible)
            {
                RefreshServicesView();
            }
        }

        /// <summary>
        /// Maps the resolved state of the "GarviTroService" key to one of four badges. Any other
        /// state, including not installed, shows the local interactive badge. Exceptions are
        /// swallowed, leaving the previous badge in place.
        /// </summary>
        private void UpdateService247HeaderBadge()
        {
            try
            {
                var bassInfo = ServiceResolver.Resolve("GarviTroService", "Nexo Monitor");
                if (bassInfo.State == ResolvedServiceState.Running)
                {
                    TxtService247Badge.Text = "🟢 Servicio 24/7 Activo";
                    BadgeService247.Background = BrushFromHex("#DCFCE7");
                    TxtService247Badge.Foreground = BrushFromHex("#166534");
                }
                else if (bassInfo.State == ResolvedServiceState.Starting)
                {
                    TxtService247Badge.Text = "🟡 Servicio Iniciando...";
                    BadgeService247.Background = BrushFromHex("#FEF3C7");
                    TxtService247Badge.Foreground = BrushFromHex("#92400E");
                }
                else if (bassInfo.State == ResolvedServiceState.Stopped)
                {
                    TxtService247Badge.Text = "🔴 Servicio 24/7 Detenido";
                    BadgeService247.Background = BrushFromHex("#FEE2E2");
                    TxtService247Badge.Foreground = BrushFromHex("#991B1B");
                }
                else
                {
                    TxtService247Badge.Text = "⚪ Modo Interactivo Local";
                    BadgeService247.Background = BrushFromHex("#F1F5F9");
                    TxtService247Badge.Foreground = BrushFromHex("#475569");
                }
            }
            catch { }
        }

        /// <summary>
        /// Clicking the header badge opens the services view exactly as its button would.
        /// </summary>
        private void BadgeService247_Click(object sender, MouseButtonEventArgs e)
        {
            BtnOpenServicesView_Click(sender, new RoutedEventArgs());
        }

        // ================= BARRA SUPERIOR DE RECURSOS EN VIVO =================

        private void UpdateTopResourceBar(bool? relayOk = null)
        {
            // A null relayOk means the caller has no fresh relay result, so the relay line keeps
            // its previous text and color. The host, memory, disk and RustDesk id lines are
            // rewritten on every call.
            TxtBarHost.Text = $"{_currentSnapshot.Hostname} ({_currentSnapshot.OsName})";
            // Memory and disk show one decimal and CPU none; for example, 3.456 GB shows as 3.5
            // GB.
            TxtBarRam.Text = $"{_currentSnapshot.RamAvailableGb:0.0} GB libres de {_currentSnapshot.RamTotalGb:0.0} GB (CPU {_currentSnapshot.CpuUsagePercent:0}%)";
            TxtBarDisk.Text = $"{_currentSnapshot.DiskFreeGb:0.0} GB libres de {_currentSnapshot.DiskTotalGb:0.0} GB";
            // With no id known, the bar points the user to requesting support, which runs the
            // RustDesk configuration.
            TxtBarRustDesk.Text = !string.IsNullOrWhiteSpace(_currentSnapshot.RustdeskId) ? _currentSnapshot.RustdeskId : "Sin ID (Clic en Recibir Soporte)";
            
            TxtSupportRustDeskId.Text = !string.IsNullOrWhiteSpace(_currentSnapshot.RustdeskId) ? _currentSnapshot.RustdeskId : "Pendiente";
            if (relayOk != null)
            {
                TxtSupportRelayStatus.Text = relayOk.Value ? "✅ Conectado al Relay de Nexo (203.0.113.10)" : "⚠️ Configuración aplicada (203.0.113.10), verificando red...";
                TxtSupportRelayStatus.Foreground = relayOk.Value ? BrushFromHex("#047857") : BrushFromHex("#B45309");
            }
        }

        /// <summary>
        /// Chooses one of three header states, checked in order: linked account (id or name
        /// present), registered device (secret only), or neither. The first test must stay equal to
        /// IsAccountLinked.
        /// </summary>
        private void UpdateAccountHeaderUI()
        {
            if (!string.IsNullOrWhiteSpace(_state.AccountId) || !string.IsNullOrWhiteSpace(_state.AccountName))
            {
                // The fallback label applies only when the name is null. An empty name together
                // with an id shows just the icon.
                TxtAccountBadge.Text = "🏢 " + (_state.AccountName ?? "Cuenta Vinculada");
                BadgeAccount.Background = BrushFromHex("#DCFCE7");
                TxtAccountBadge.Foreground = BrushFromHex("#166534");
                BtnHeaderAuth.Content = "Cambiar Cuenta";
            }
            else if (!string.IsNullOrWhiteSpace(_state.DeviceSecret))
            {
                TxtAccountBadge.Text = "📡 Equipo Registrado";
                BadgeAccount.Background = BrushFromHex("#E0F2FE");
                TxtAccountBadge.Foreground = BrushFromHex("#0369A1");
                BtnHeaderAuth.Content = "🔑 Vincular a Cuenta";
            }
            else
            {
                TxtAccountBadge.Text = "Equipo aún no vinculado";
                BadgeAccount.Background = BrushFromHex("#FEF3C7");
                TxtAccountBadge.Foreground = BrushFromHex("#92400E");
                BtnHeaderAuth.Content = "🔑 Iniciar Sesión / Vincular";
            }
        }

        // ================= NAVEGACIÓN ENTRE VISTAS =================
        
        private void ShowView(UIElement target)
        {
            // Collapses all eleven views and then shows the target, so at most one is visible. A
            // new view must be added to this list, or it will stay visible next to others.
            ViewDashboard.Visibility = Visibility.Collapsed;
            ViewSupport.Visibility = Visibility.Collapsed;
            ViewMaintenance.Visibility = Visibility.Collapsed;
            ViewAppointments.Visibility = Visibility.Collapsed;
            ViewSpecialReports.Visibility = Visibility.Collapsed;
            ViewServices.Visibility = Visibility.Collapsed;
            ViewUtilities.Visibility = Visibility.Collapsed;
            ViewSystemOptions.Visibility = Visibility.Collapsed;
            ViewLogin.Visibility = Visibility.Collapsed;
            ViewRegister.Visibility = Visibility.Collapsed;
            ViewTechSelect.Visibility = Visibility.Collapsed;
            
            target.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Writes the footer text and shows the progress bar only while busy. It neither disables
        /// controls nor counts nested calls, so the last call wins.
        /// </summary>
        private void SetBusy(bool busy, string statusText)
        {
            TxtFooterStatus.Text = statusText;
            PbFooter.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds a new brush on each call from a "#RRGGBB" string.
        /// ColorConverter.ConvertFromString throws on malformed text.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush BrushFromHex(string hex)
        {
            return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }

        // ======== SINCRONIZACIÓN DE CUENTAS Y ENROLAMIENTO ANÓNIMO ========

        private async Task TrySyncLinkedAccountMetadataAsync()
        {
            // Uses the appointments endpoint only for its link information. A failure, a
            // non-success status or an unlinked answer leaves the state untouched, and exceptions
            // are ignored.
            try
            {
                // Without a secret the request could not authenticate, so it is skipped.
                if (string.IsNullOrWhiteSpace(_state.DeviceSecret)) return;

                using var req = new HttpRequestMessage(HttpMethod.Get, "lite/appointments");
                req.Headers.Add("x-device-id", _state.MachineId);
                req.Headers.Add("x-device-secret", _state.DeviceSecret);

                var response = await _http.SendAsync(req);
                if (!response.IsSuccessStatusCode) return;

                // Case-insensitive matching lets camelCase JSON fill the PascalCase DTO
                // properties.
                var info = await response.Content.ReadFromJsonAsync<LiteAppointmentsInfoDto>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (info != null && info.Linked == true && !string.IsNullOrWhiteSpace(info.AccountName))
                {
                    // AccountId gets the placeholder only when it is null, so an existing id is
                    // kept. The placeholder is enough for IsAccountLinked.
                    _state.AccountId ??= "linked";
                    _state.AccountName = info.AccountName;
                    // An empty phone from the portal never overwrites the stored one.
                    if (!string.IsNullOrWhiteSpace(info.ContactPhone))
                    {
                        _state.ContactPhone = info.ContactPhone;
                    }
                    MonitorStateStore.SaveState(_state);
                }
            }
            catch { /* Silencioso */ }
        }

        /// <summary>
        /// Registers the device without an account, using the current snapshot. On success it
        /// stores the returned id and secret, marks the hardware as registered, stamps the
        /// registration time and asks the service for a heartbeat. Failures are silent and leave
        /// DeviceSecret empty, which callers test afterwards.
        /// </summary>
        private async Task EnrollAnonymousOnceAsync()
        {
            try
            {
                // The field names are already camelCase, so the serializer's web naming leaves
                // them unchanged.
                var enrollPayload = new
                {
                    machineId = _state.MachineId,
                    hostname = _currentSnapshot.Hostname,
                    user = _currentSnapshot.CurrentUser,
                    agentVersion = _currentSnapshot.AgentVersion,
                    osName = _currentSnapshot.OsName,
                    osVersion = _currentSnapshot.OsVersion,
                    osBuild = _currentSnapshot.OsBuild,
                    ramTotalGb = _currentSnapshot.RamTotalGb,
                    ramAvailableGb = _currentSnapshot.RamAvailableGb,
                    cpuName = _currentSnapshot.CpuName,
                    cpuCores = _currentSnapshot.CpuCores,
                    cpuSpeedGhz = _currentSnapshot.CpuSpeedGhz,
                    cpuUsagePercent = _currentSnapshot.CpuUsagePercent,
                    diskTotalGb = _currentSnapshot.DiskTotalGb,
                    diskFreeGb = _currentSnapshot.DiskFreeGb,
                    ipLocal = _currentSnapshot.IpLocal,
                    mac = _currentSnapshot.MacAddress,
                    rustdeskId = _currentSnapshot.RustdeskId,
                    windowsStatus = _currentSnapshot.WindowsStatus,
                    antivirusName = _currentSnapshot.AntivirusName,
                    firewallName = _currentSnapshot.FirewallName,
                    pendingUpdates = _currentSnapshot.PendingUpdates
                };

                var response = await _http.PostAsJsonAsync("enroll-anonymous", enrollPayload);
                if (response.IsSuccessStatusCode)
                {
                    // No options are passed here: ReadFromJsonAsync's web defaults already match
                    // property names without regard to case.
                    var enroll = await response.Content.ReadFromJsonAsync<EnrollResponseDto>();
                    if (enroll != null && !string.IsNullOrEmpty(enroll.DeviceSecret))
                    {
                        // The portal's device id replaces the local MachineId, so every later
                        // x-device-id header carries the server's identifier.
                        _state.MachineId = enroll.DeviceId;
                        _state.DeviceSecret = enroll.DeviceSecret;
                        _state.InitialHardwareRegistered = true;
                        // Unlike token enrollment, this path always overwrites FirstRegisteredAt.
                        _state.FirstRegisteredAt = DateTime.Now;
                        MonitorStateStore.SaveState(_state);

                        // The heartbeat command is sent only after the new secret has been saved.
                        await _ipcClient.SendCommandAsync("FORCE_HEARTBEAT");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Enrolls with a token that comes from login, technician selection, registration or direct
        /// entry. Account fields take authInfo first, then the enroll response, then the stored
        /// value. When authInfo is empty, as on the direct-token path, the response decides.
        /// Returns false on a non-success status, a missing secret or any exception.
        /// </summary>
        private async Task<bool> EnrollWithTokenAsync(string token, AuthResponseDto authInfo)
        {
            try
            {
                // Takes a fresh snapshot, because this can run long after startup.
                _currentSnapshot = await Task.Run(MonitorSystemCollector.Collect);

                var payload = new
                {
                    token = token,
                    machineId = _state.MachineId,
                    hostname = _currentSnapshot.Hostname,
                    user = _currentSnapshot.CurrentUser,
                    agentVersion = _currentSnapshot.AgentVersion,
                    osName = _currentSnapshot.OsName,
                    osVersion = _currentSnapshot.OsVersion,
                    osBuild = _currentSnapshot.OsBuild,
                    ramTotalGb = _currentSnapshot.RamTotalGb,
                    ramAvailableGb = _currentSnapshot.RamAvailableGb,
                    cpuName = _currentSnapshot.CpuName,
                    cpuCores = _currentSnapshot.CpuCores,
                    cpuSpeedGhz = _currentSnapshot.CpuSpeedGhz,
                    cpuUsagePercent = _currentSnapshot.CpuUsagePercent,
                    diskTotalGb = _currentSnapshot.DiskTotalGb,
                    diskFreeGb = _currentSnapshot.DiskFreeGb,
                    ipLocal = _currentSnapshot.IpLocal,
                    mac = _currentSnapshot.MacAddress,
                    rustdeskId = _currentSnapshot.RustdeskId,
                    windowsStatus = _currentSnapshot.WindowsStatus,
                    antivirusName = _currentSnapshot.AntivirusName,
                    firewallName = _currentSnapshot.FirewallName,
                    pendingUpdates = _currentSnapshot.PendingUpdates
                };

                var response = await _http.PostAsJsonAsync("enroll", payload);
                if (!response.IsSuccessStatusCode) return false;

                var enroll = await response.Content.ReadFromJsonAsync<EnrollResponseDto>();
                if (enroll == null || string.IsNullOrEmpty(enroll.DeviceSecret)) return false;

                _state.MachineId = enroll.DeviceId;
                _state.DeviceSecret = enroll.DeviceSecret;
                // AccountId always ends non-null: the placeholder "linked" covers a response
                // without an id.
                _state.AccountId = authInfo.AccountId ?? enroll.AccountId ?? "linked";
                _state.AccountName = authInfo.AccountName ?? enroll.AccountName;
                // UserName, UserEmail and ContactPhone fall back to the stored values rather than
                // to the response. A null in authInfo therefore keeps what the device already had.
                _state.UserId = authInfo.UserId ?? enroll.UserId;
                _state.UserName = authInfo.UserName ?? _state.UserName;
                _state.UserEmail = authInfo.UserEmail ?? _state.UserEmail;
                _state.ContactPhone = authInfo.Phone ?? _state.ContactPhone;
                _state.InitialHardwareRegistered = true;
                // ??= keeps the original registration time when the device was enrolled before.
                _state.FirstRegisteredAt ??= DateTime.Now;
                MonitorStateStore.SaveState(_state);

                // If neither source named the account, the link endpoint is asked. If that also
                // fails, a generic name is stored, so the header never falls back to the unlinked
                // states.
                if (string.IsNullOrWhiteSpace(_state.AccountName))
                {
                    await TrySyncLinkedAccountMetadataAsync();
                    _state.AccountName ??= "Cuenta Nexo Vinculada";
                    MonitorStateStore.SaveState(_state);
                }

                await _ipcClient.SendCommandAsync("FORCE_HEARTBEAT");
                // Refreshes only the header; callers run the onboarding step afterwards.
                UpdateAccountHeaderUI();
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Collects a new snapshot, refreshes the bar, enrolls anonymously if needed, and posts the
        /// snapshot with a reason code and summary. If the snapshot endpoint refuses, the raw
        /// snapshot is posted to heartbeat and that result is returned; the last-snapshot fields
        /// are saved only on the primary path. Returns false when no secret can be obtained or on
        /// any exception.
        /// </summary>
        private async Task<bool> UploadSnapshotToPortalAsync(string reason, string summary, Dictionary<string, object>? metadata = null)
        {
            try
            {
                // Callers build the summary argument before this call, so its numbers come from
                // the previous reading; this line replaces it.
                _currentSnapshot = await Task.Run(MonitorSystemCollector.Collect);
                UpdateTopResourceBar();

                if (string.IsNullOrEmpty(_state.DeviceSecret))
                {
                    await EnrollAnonymousOnceAsync();
                }

                // This second check catches a failed enrollment, since EnrollAnonymousOnceAsync
                // swallows its errors.
                if (string.IsNullOrEmpty(_state.DeviceSecret)) return false;

                // The serializer's naming policy does not rename dictionary keys, which is why
                // they are written in snake_case here. Missing metadata is sent as an empty
                // object, not null.
                var snapshotPayload = new Dictionary<string, object>
                {
                    ["reason"] = reason,
                    ["summary"] = summary,
                    ["metadata"] = metadata ?? new Dictionary<string, object>(),
                    ["hostname"] = _currentSnapshot.Hostname,
                    ["current_user"] = _currentSnapshot.CurrentUser,
                    ["agent_version"] = _currentSnapshot.AgentVersion,
                    ["os_name"] = _currentSnapshot.OsName,
                    ["os_version"] = _currentSnapshot.OsVersion,
                    ["os_build"] = _currentSnapshot.OsBuild,
                    ["ram_total_gb"] = _currentSnapshot.RamTotalGb,
                    ["ram_available_gb"] = _currentSnapshot.RamAvailableGb,
                    ["cpu_name"] = _currentSnapshot.CpuName,
                    ["cpu_cores"] = _currentSnapshot.CpuCores,
                    ["cpu_speed_ghz"] = _currentSnapshot.CpuSpeedGhz,
                    ["cpu_usage_percent"] = _currentSnapshot.CpuUsagePercent,
                    ["disk_total_gb"] = _currentSnapshot.DiskTotalGb,
                    ["disk_free_gb"] = _currentSnapshot.DiskFreeGb,
                    ["ip_local"] = _currentSnapshot.IpLocal,
                    ["mac_address"] = _currentSnapshot.MacAddress,
                    ["rustdesk_id"] = _currentSnapshot.RustdeskId,
                    ["windows_status"] = _currentSnapshot.WindowsStatus,
                    ["antivirus_name"] = _currentSnapshot.AntivirusName,
                    ["firewall_name"] = _currentSnapshot.FirewallName,
                    ["pending_updates"] = _currentSnapshot.PendingUpdates,
                    ["contpaqi_apps"] = _currentSnapshot.ContpaqiApps
                };

                using var req = new HttpRequestMessage(HttpMethod.Post, "lite/snapshot");
                req.Headers.Add("x-device-id", _state.MachineId);
                req.Headers.Add("x-device-secret", _state.DeviceSecret);
                req.Content = JsonContent.Create(snapshotPayload);

                var response = await _http.SendAsync(req);
                if (!response.IsSuccessStatusCode)
                {
                    // Fallback a heartbeat
                    using var fallbackReq = new HttpRequestMessage(HttpMethod.Post, "heartbeat");
                    fallbackReq.Headers.Add("x-device-id", _state.MachineId);
                    fallbackReq.Headers.Add("x-device-secret", _state.DeviceSecret);
                    // This fallback sends the snapshot object itself, so its field names follow
                    // the web defaults of JsonContent rather than the snake_case keys above.
                    fallbackReq.Content = JsonContent.Create(_currentSnapshot);
                    var fallback = await _http.SendAsync(fallbackReq);
                    return fallback.IsSuccessStatusCode;
                }

                // The time and readings are stored only after a successful post to the snapshot
                // endpoint.
                _state.LastSnapshotAt = DateTime.Now;
                _state.LastDiskFreeGb = _currentSnapshot.DiskFreeGb;
                _state.LastRamAvailableGb = _currentSnapshot.RamAvailableGb;
                MonitorStateStore.SaveState(_state);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // ================= ACCIONES DE UI =================

        private void BtnBackToDashboard_Click(object sender, RoutedEventArgs e) => ShowView(ViewDashboard);

        private void BtnOpenAuth_Click(object sender, RoutedEventArgs e) => ShowView(ViewLogin);
        private void BtnOpenRegister_Click(object sender, RoutedEventArgs e) => ShowView(ViewRegister);

        private void BtnOpenPortalWeb_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute lets the system open the address in the default browser; without it,
            // Process.Start would try to run the address as a file.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://app.nexo.example/portal/agendar",
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Sends the heartbeat command to the service first, then uploads the window's own
        /// snapshot. The footer reports only the result of the upload.
        /// </summary>
        private async void BtnManualSnapshot_Click(object sender, RoutedEventArgs e)
        {
            SetBusy(true, "Capturando estado de RAM, Disco y Procesador y sincronizando con Portal Nexo...");
            await _ipcClient.SendCommandAsync("FORCE_HEARTBEAT");
            // The summary numbers are read before UploadSnapshotToPortalAsync collects a new
            // snapshot, so they describe the previous reading.
            var ok = await UploadSnapshotToPortalAsync("MANUAL_DIAGNOSTIC", $"Diagnóstico bajo demanda: Disco Libre {_currentSnapshot.DiskFreeGb:0.00} GB, RAM Libre {_currentSnapshot.RamAvailableGb:0.00} GB, CPU {_currentSnapshot.CpuUsagePercent:0}%.");
            SetBusy(false, ok ? $"✅ Captura y Heartbeat subidos al Portal Nexo ({DateTime.Now:HH:mm:ss})." : "⚠️ Captura tomada localmente, no se pudo sincronizar con el portal.");
        }

        /// <summary>
        /// Runs full RustDesk configuration when no id is known, and otherwise only tests relay
        /// connectivity. It then opens RustDesk and uploads a SUPPORT_REQUESTED snapshot. The panel
        /// text changes only in its sent or not-sent prefix.
        /// </summary>
        private async void BtnOpenSupportView_Click(object sender, RoutedEventArgs e)
        {
            ShowView(ViewSupport);
            SetBusy(true, "Preparando recepción de soporte, verificando Relay de RustDesk y subiendo captura del equipo...");
            
            // Si el ID no existe, forzamos configuración ahora
            if (string.IsNullOrWhiteSpace(_currentSnapshot.RustdeskId))
            {
                var rdResult = await RustDeskConfigurator.EnsureInstalledAndConfiguredAsync();
                // The id from configuration replaces the snapshot's, even when it is empty, and
                // the summary below is built from it.
                _currentSnapshot.RustdeskId = rdResult.RustDeskId;
                UpdateTopResourceBar(rdResult.IsConfigured);
            }
            else
            {
                var relayOk = await RustDeskConfigurator.CheckRelayConnectivityAsync();
                UpdateTopResourceBar(relayOk);
            }

            // RustDesk is opened before the upload, so the user sees it without waiting for the
            // network.
            RustDeskConfigurator.LaunchRustDeskWindow();

            var ok = await UploadSnapshotToPortalAsync("SUPPORT_REQUESTED", $"Usuario solicitó recibir soporte remoto. ID RustDesk: {_currentSnapshot.RustdeskId ?? "N/A"} | Disco Libre: {_currentSnapshot.DiskFreeGb:0.00} GB | RAM Libre: {_currentSnapshot.RamAvailableGb:0.00} GB | CPU: {_currentSnapshot.CpuUsagePercent:0}%.");

            TxtSupportSnapshotStatus.Text = ok 
                ? $"✅ Estado del equipo enviado al Portal Nexo ({DateTime.Now:HH:mm}): Disco Libre {_currentSnapshot.DiskFreeGb:0.00} GB | RAM Libre {_currentSnapshot.RamAvailableGb:0.00} GB | CPU {_currentSnapshot.CpuUsagePercent:0}%."
                : $"Estado actual del equipo: Disco Libre {_currentSnapshot.DiskFreeGb:0.00} GB | RAM Libre {_currentSnapshot.RamAvailableGb:0.00} GB | CPU {_currentSnapshot.CpuUsagePercent:0}%.";

            SetBusy(false, "Listo para recibir soporte remoto.");
        }

        /// <summary>
        /// Does nothing when no id is known.
        /// </summary>
        private void BtnCopyRustDeskId_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_currentSnapshot.RustdeskId))
            {
                System.Windows.Clipboard.SetText(_currentSnapshot.RustdeskId);
                System.Windows.MessageBox.Show($"El ID de RustDesk ({_currentSnapshot.RustdeskId}) se copió al portapapeles.\n\nCompártelo únicamente con tu ejecutivo de soporte de confianza de Nexo.", "ID Copiado", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnLaunchRustDesk_Click(object sender, RoutedEventArgs e)
        {
            RustDeskConfigurator.LaunchRustDeskWindow();
        }

        private async void BtnReconfigureRustDesk_Click(object sender, RoutedEventArgs e)
        {
            SetBusy(true, "Reconfigurando servidor Relay y llave de RustDesk...");
            // Progress messages from the configurator are passed to the UI thread with
            // Dispatcher.Invoke, since the callback may run on another thread.
            var result = await RustDeskConfigurator.EnsureInstalledAndConfiguredAsync(msg =>
            {
                Dispatcher.Invoke(() => SetBusy(true, msg));
            });
            
            _currentSnapshot.RustdeskId = result.RustDeskId;
            UpdateTopResourceBar(result.IsConfigured);
            RustDeskConfigurator.LaunchRustDeskWindow();
            
            SetBusy(false, result.Status);
            System.Windows.MessageBox.Show(result.Status, "Configuración de RustDesk", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnOpenMaintenanceView_Click(object sender, RoutedEventArgs e) => ShowView(ViewMaintenance);

        /// <summary>
        /// Builds options from the four checkboxes and refuses to start with none selected. It
        /// uploads a BEFORE snapshot, runs the steps while streaming log lines into the textbox,
        /// adopts the runner's after-reading, and uploads an AFTER snapshot with before and after
        /// metadata. The button is re-enabled in finally whatever happens.
        /// </summary>
        private async void BtnRunMaintenance_Click(object sender, RoutedEventArgs e)
        {
            var options = new MaintenanceOptions
            {
                RunCleanmgr = ChkCleanmgr.IsChecked == true,
                RunClearRecycleBin = ChkRecycleBin.IsChecked == true,
                RunDism = ChkDism.IsChecked == true,
                RunSfc = ChkSfc.IsChecked == true
            };

            if (!options.RunCleanmgr && !options.RunClearRecycleBin && !options.RunDism && !options.RunSfc)
            {
                System.Windows.MessageBox.Show("Selecciona al menos una herramienta de mantenimiento.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            BtnRunMaintenance.IsEnabled = false;
            CardMaintenanceComparison.Visibility = Visibility.Collapsed;
            TxtMaintenanceLog.Clear();
            SetBusy(true, "Ejecutando mantenimiento automatizado y capturando comparativa del equipo...");

            try
            {
                // The result of this upload is ignored; only the AFTER upload decides the last
                // line of the comparison card.
                await UploadSnapshotToPortalAsync("MAINTENANCE_BEFORE", $"Inicio de mantenimiento automatizado: Disco Libre {_currentSnapshot.DiskFreeGb:0.00} GB, RAM Libre {_currentSnapshot.RamAvailableGb:0.00} GB, CPU {_currentSnapshot.CpuUsagePercent:0}%.");

                // Each log line arrives through the callback and is appended on the UI thread,
                // scrolled to the end.
                var result = await MaintenanceRunner.RunMaintenanceAsync(options, line =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        TxtMaintenanceLog.AppendText(line + Environment.NewLine);
                        TxtMaintenanceLog.ScrollToEnd();
                    });
                });

                // The runner's after-reading becomes the current snapshot, so the bar shows
                // post-maintenance values until the upload below collects a new one.
                _currentSnapshot = result.After;
                UpdateTopResourceBar();

                // Example: 10.00 GB free before and 12.50 GB after, with the runner reporting 2.50
                // GB freed, reads "10.00 GB → 12.50 GB (+2.50 GB liberados)", followed by each
                // step summary joined with " | ".
                var summary = $"Mantenimiento finalizado: Disco Libre {result.Before.DiskFreeGb:0.00} GB → {result.After.DiskFreeGb:0.00} GB (+{result.FreedDiskGb:0.00} GB liberados) | " +
                              $"RAM Libre {result.Before.RamAvailableGb:0.00} GB → {result.After.RamAvailableGb:0.00} GB | " +
                              string.Join(" | ", result.StepSummaries);

                // These keys are sent as written, since dictionary keys are not renamed. They
                // travel inside the "metadata" entry of the snapshot payload.
                var metadata = new Dictionary<string, object>
                {
                    ["beforeDiskFreeGb"] = result.Before.DiskFreeGb,
                    ["afterDiskFreeGb"] = result.After.DiskFreeGb,
                    ["freedDiskGb"] = result.FreedDiskGb,
                    ["beforeRamAvailableGb"] = result.Before.RamAvailableGb,
                    ["afterRamAvailableGb"] = result.After.RamAvailableGb,
                    ["steps"] = result.StepSummaries
                };

                var uploaded = await UploadSnapshotToPortalAsync("MAINTENANCE_AFTER", summary, metadata);
                // The heartbeat command goes out after the AFTER upload, whatever that upload
                // returned.
                await _ipcClient.SendCommandAsync("FORCE_HEARTBEAT");

                CardMaintenanceComparison.Visibility = Visibility.Visible;
                TxtMaintenanceComparison.Text = $"• Disco Libre C: Antes {result.Before.DiskFreeGb:0.00} GB  →  Después {result.After.DiskFreeGb:0.00} GB  (Espacio recuperado: +{result.FreedDiskGb:0.00} GB)\n" +
                                              $"• Memoria RAM Libre: Antes {result.Before.RamAvailableGb:0.00} GB  →  Después {result.After.RamAvailableGb:0.00} GB\n" +
                                              $"• Uso de Procesador (CPU): {result.Before.CpuUsagePercent:0}%  →  {result.After.CpuUsagePercent:0}%\n" +
                                              (uploaded ? "✅ El registro comparativo ha sido subido al Portal Nexo exitosamente." : "⚠️ Mantenimiento completado localmente.");

                SetBusy(false, "Mantenimiento automatizado finalizado.");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error durante el mantenimiento: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                SetBusy(false, "Error durante el mantenimiento.");
            }
            finally
            {
                BtnRunMaintenance.IsEnabled = true;
            }
        }

        // ================= AGENDA DE CITAS =================

        private async void BtnOpenAppointmentView_Click(object sender, RoutedEventArgs e)
        {
            // Switches view first, so the user sees the loading text while the request runs.
            ShowView(ViewAppointments);
            await LoadAppointmentDataAsync();
        }

        /// <summary>
        /// Shows the sign-in panel when there is no secret, when the request fails, or when the
        /// portal says the device is not linked. Otherwise it fills phone and slots and enables
        /// booking only when CanSchedule is true. The submit button stays disabled during the
        /// request and on every failure path.
        /// </summary>
        private async Task LoadAppointmentDataAsync()
        {
            if (string.IsNullOrWhiteSpace(_state.DeviceSecret))
            {
                PanelNeedAuthForAppointment.Visibility = Visibility.Visible;
                PanelAppointmentForm.Visibility = Visibility.Collapsed;
                return;
            }

            PanelNeedAuthForAppointment.Visibility = Visibility.Collapsed;
            PanelAppointmentForm.Visibility = Visibility.Visible;
            TxtHoursStatus.Text = "Consultando disponibilidad de horarios y saldo de horas en el Portal Nexo...";
            BtnSubmitAppointment.IsEnabled = false;

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, "lite/appointments");
                req.Headers.Add("x-device-id", _state.MachineId);
                req.Headers.Add("x-device-secret", _state.DeviceSecret);
                // The user id header is added only when a user is known, for example after login.
                // Anonymous or direct-token devices leave it out.
                if (!string.IsNullOrEmpty(_state.UserId))
                {
                    req.Headers.Add("x-user-id", _state.UserId);
                }

                var response = await _http.SendAsync(req);
                if (!response.IsSuccessStatusCode)
                {
                    PanelNeedAuthForAppointment.Visibility = Visibility.Visible;
                    PanelAppointmentForm.Visibility = Visibility.Collapsed;
                    return;
                }

                var info = await response.Content.ReadFromJsonAsync<LiteAppointmentsInfoDto>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (info == null || info.Linked != true)
                {
                    PanelNeedAuthForAppointment.Visibility = Visibility.Visible;
                    PanelAppointmentForm.Visibility = Visibility.Collapsed;
                    return;
                }

                // The name from this response is adopted only when none is stored, so a name from
                // login is never replaced.
                if (!string.IsNullOrWhiteSpace(info.AccountName) && string.IsNullOrWhiteSpace(_state.AccountName))
                {
                    _state.AccountId ??= "linked";
                    _state.AccountName = info.AccountName;
                    MonitorStateStore.SaveState(_state);
                    UpdateAccountHeaderUI();
                }

                // The portal's phone wins. The stored phone is the fallback, and an empty string
                // is used when neither exists.
                TxtAppointmentPhone.Text = string.IsNullOrWhiteSpace(info.ContactPhone) ? (_state.ContactPhone ?? "") : info.ContactPhone;
                CboAppointmentSlot.ItemsSource = info.Slots;
                // Preselects the first slot when any exist. With none, the combo stays empty and
                // submitting shows a warning.
                if (info.Slots.Count > 0) CboAppointmentSlot.SelectedIndex = 0;

                // CanSchedule is nullable, and only an explicit true enables booking.
                if (info.CanSchedule == true)
                {
                    BannerHoursStatus.Background = BrushFromHex("#ECFDF5");
                    BannerHoursStatus.BorderBrush = BrushFromHex("#6EE7B7");
                    TxtHoursStatus.Foreground = BrushFromHex("#065F46");
                    TxtHoursStatus.Text = $"✅ Cuenta: {info.AccountName} · Horas disponibles: {info.AvailableHours:0.0} hrs. Selecciona tu horario para crear la cita.";
                    BtnSubmitAppointment.IsEnabled = true;
                }
                else
                {
                    BannerHoursStatus.Background = BrushFromHex("#FEF2F2");
                    BannerHoursStatus.BorderBrush = BrushFromHex("#FCA5A5");
                    TxtHoursStatus.Foreground = BrushFromHex("#991B1B");
                    TxtHoursStatus.Text = $"⚠️ {info.Message} (Horas disponibles: {info.AvailableHours:0.0} hrs). Puedes adquirir un paquete en el Portal Web.";
                    BtnSubmitAppointment.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                // On an exception the panels keep the visibility set above, and the button stays
                // disabled.
                TxtHoursStatus.Text = "No se pudo consultar la agenda en línea: " + ex.Message;
            }
        }

        /// <summary>
        /// Checks that a slot object is selected and a description given, then posts the booking.
        /// On success it shows the folio and reloads availability. Error responses show the "error"
        /// field when the body is JSON with that property; otherwise a generic message is shown.
        /// </summary>
        private async void BtnSubmitAppointment_Click(object sender, RoutedEventArgs e)
        {
            if (CboAppointmentSlot.SelectedItem is not SchedulingSlotDto slot)
            {
                System.Windows.MessageBox.Show("Selecciona un horario disponible para tu cita.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var description = TxtAppointmentDescription.Text.Trim();
            if (string.IsNullOrWhiteSpace(description))
            {
                System.Windows.MessageBox.Show("Describe brevemente el problema o tema de la cita.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            BtnSubmitAppointment.IsEnabled = false;
            SetBusy(true, "Agendando tu cita en el Portal Nexo...");
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, "lite/appointments");
                req.Headers.Add("x-device-id", _state.MachineId);
                req.Headers.Add("x-device-secret", _state.DeviceSecret);
                if (!string.IsNullOrEmpty(_state.UserId))
                {
                    req.Headers.Add("x-user-id", _state.UserId);
                }
                req.Content = JsonContent.Create(new
                {
                    startsAt = slot.StartsAt,
                    endsAt = slot.EndsAt,
                    durationHours = slot.DurationHours,
                    advisorUri = slot.AdvisorUri,
                    eventTypeUri = slot.EventTypeUri,
                    requestedSystem = (CboAppointmentSystem.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "",
                    meetingType = (CboMeetingType.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "",
                    contactPhone = TxtAppointmentPhone.Text.Trim(),
                    description
                });

                var response = await _http.SendAsync(req);
                var raw = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    string err = "No se pudo agendar la cita.";
                    // A non-JSON body, a missing property or a parse error all fall back to the
                    // default message.
                    try { var eNode = System.Text.Json.JsonDocument.Parse(raw).RootElement; err = eNode.GetProperty("error").GetString() ?? err; } catch { }
                    System.Windows.MessageBox.Show(err, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    SetBusy(false, err);
                    BtnSubmitAppointment.IsEnabled = true;
                    return;
                }

                var appointment = System.Text.Json.JsonSerializer.Deserialize<RecentAppointmentDto>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // The folio takes InternalFolio first, then Id, then an empty string.
                var folio = appointment?.InternalFolio ?? appointment?.Id ?? "";
                // The button is not re-enabled here: the reload below sets it from the refreshed
                // CanSchedule.
                TxtAppointmentDescription.Clear();
                SetBusy(false, $"✅ Cita agendada ({slot.FullDisplay}) · Folio {folio}.");
                System.Windows.MessageBox.Show($"Tu cita quedó agendada: {slot.FullDisplay}.\n\nFolio: {folio}", "Cita Agendada", MessageBoxButton.OK, MessageBoxImage.Information);
                // Recargar horarios y saldo de horas tras la reservación.
                await LoadAppointmentDataAsync();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error al agendar la cita: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                SetBusy(false, "Error de conexión.");
                BtnSubmitAppointment.IsEnabled = true;
            }
        }

        // ================= REPORTES ESPECIALES & REPORTES A MEDIDA =================

        private async void BtnOpenSpecialReportsView_Click(object sender, RoutedEventArgs e)
        {
            // Switches view before the license check, so the busy text shows in the reports view.
            ShowView(ViewSpecialReports);
            await VerifyAndLoadSpecialReportsAsync();
        }

        private async void BtnRefreshReportsLicense_Click(object sender, RoutedEventArgs e)
        {
            await VerifyAndLoadSpecialReportsAsync();
        }

        /// <summary>
        /// Checks the reports license and builds the report list. A denial, a non-success status or
        /// an exception locks the panel through ApplyReportsLicenseState, with a badge giving the
        /// reason. Success lists the portal's reports, or a built-in default when it sends none,
        /// plus local custom reports whose names are not already listed, then loads companies
        /// silently.
        /// </summary>
        private async Task VerifyAndLoadSpecialReportsAsync()
        {
            SetBusy(true, "Verificando licencia de Reportes Especiales en el Portal Nexo...");
            
            // Enrollment is tried first. If it fails, the request still goes out with an empty
            // secret, and the portal's refusal locks the panel.
            if (string.IsNullOrEmpty(_state.DeviceSecret))
            {
                await EnrollAnonymousOnceAsync();
            }

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, "lite/reports");
                req.Headers.Add("x-device-id", _state.MachineId);
                req.Headers.Add("x-device-secret", _state.DeviceSecret ?? "");

                HttpResponseMessage response = await _http.SendAsync(req);
                if (!response.IsSuccessStatusCode)
                {
                    ApplyReportsLicenseState(false, "SIN LICENCIA ACTIVA", "No se pudo validar una licencia activa de Reportes Especiales para este equipo en el Portal Nexo.", new List<SpecialReportDto>());
                    SetBusy(false, "Licencia de Reportes Especiales no activa.");
                    return;
                }

                var dto = await response.Content.ReadFromJsonAsync<SpecialReportsLicenseResponseDto>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (dto == null || !dto.Allowed)
                {
                    // The badge tells an explicit Expired flag apart from any other denial,
                    // including a null body.
                    var badge = dto?.Expired == true ? "LICENCIA VENCIDA" : "NO HABILITADO";
                    var msg = dto?.Message ?? "El cliente no cuenta con una licencia activa de Reportes Especiales en el Portal Nexo.";
                    ApplyReportsLicenseState(false, badge, msg, new List<SpecialReportDto>());
                    SetBusy(false, msg);
                    return;
                }

                // The expiry is converted to local time and shown as day/month/year.
                var licenseBadgeText = dto.ExpiresAt.HasValue 
                    ? $"LICENCIA ACTIVA · Vence {dto.ExpiresAt.Value.ToLocalTime():dd/MM/yyyy}" 
                    : "LICENCIA ACTIVA";

                var reports = new List<SpecialReportDto>();
                if (dto.Reports != null && dto.Reports.Count > 0)
                {
                    reports.AddRange(dto.Reports);
                }
                else
                {
                    reports.Add(SpecialReportsManager.GetDefaultBuiltInReport());
                }

                // Inyectar reportes personalizados locales previamente agregados por el cliente
                foreach (var localRep in _state.LocalCustomReports)
                {
                    // Portal reports take precedence: a local report whose name matches one
                    // already listed, ignoring case, is skipped.
                    if (!reports.Any(r => r.Name.Equals(localRep.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        reports.Add(localRep);
                    }
                }

                ApplyReportsLicenseState(true, licenseBadgeText, dto.Message, reports);
                SetBusy(false, dto.Message);

                // Auto-cargar las empresas disponibles en la BD SQL seleccionada
                if (!string.IsNullOrWhiteSpace(CboSqlServer.Text))
                {
                    // Companies load only when a server name is present. Silent mode shows no busy
                    // text and no dialog.
                    await LoadCompaniesFromSdkAndSqlAsync(silent: true);
                }
            }
            catch (Exception ex)
            {
                ApplyReportsLicenseState(false, "SIN CONEXIÓN AL PORTAL", "No fue posible verificar la licencia de Reportes Especiales en el Portal Nexo: " + ex.Message, new List<SpecialReportDto>());
                SetBusy(false, "No se pudo verificar la licencia en línea.");
            }
        }

        /// <summary>
        /// Stores the flag and the list, then switches between the locked and unlocked panels.
        /// Setting ItemsSource to null first forces the combo to rebind even when the same list
        /// instance comes back. The locked branch leaves the combo's old items in place, hidden
        /// with the unlocked panel.
        /// </summary>
        private void ApplyReportsLicenseState(bool allowed, string badgeText, string reason, List<SpecialReportDto> reports)
        {
            _reportsLicenseAllowed = allowed;
            _availableReports = reports;

            TxtReportsLicenseBadge.Text = badgeText;
            if (allowed)
            {
                BadgeReportsLicense.Background = BrushFromHex("#DCFCE7");
                TxtReportsLicenseBadge.Foreground = BrushFromHex("#166534");

                PanelReportsLicenseLocked.Visibility = Visibility.Collapsed;
                PanelReportsUnlockedContent.Visibility = Visibility.Visible;
                BtnAddCustomReport.IsEnabled = true;

                CboSpecialReports.ItemsSource = null;
                CboSpecialReports.ItemsSource = _availableReports;
                if (_availableReports.Count > 0)
                {
                    CboSpecialReports.SelectedIndex = 0;
                }
            }
            else
            {
                BadgeReportsLicense.Background = BrushFromHex("#FEE2E2");
                TxtReportsLicenseBadge.Foreground = BrushFromHex("#991B1B");

                TxtReportsLockedReason.Text = reason;
                PanelReportsLicenseLocked.Visibility = Visibility.Visible;
                PanelReportsUnlockedContent.Visibility = Visibility.Collapsed;
                BtnAddCustomReport.IsEnabled = false;
            }
        }

        /// <summary>
        /// The null-conditional covers calls made before the company combo exists.
        /// </summary>
        private ContpaqiCompanyDto? GetSelectedContpaqiCompany()
        {
            return CboContpaqiCompany?.SelectedItem as ContpaqiCompanyDto;
        }

        /// <summary>
        /// Tag del sistema elegido; "TODOS" mientras el combo aún no existe (durante InitializeComponent).
        /// </summary>
        private string GetSelectedContpaqiSystemCode()
        {
            // The item's Tag, not its visible text, is the code that gets compared with the parts
            // of a company's SystemCode.
            return (CboContpaqiSystem?.SelectedItem as ComboBoxItem)?.Tag as string ?? "TODOS";
        }

        /// <summary>
        /// Copies the SQL fields and the system choice into the state and saves it. SQL actions
        /// call this first, so they read credentials from _state rather than from the controls.
        /// </summary>
        private void SaveCurrentSqlCredentials()
        {
            // Server and user are trimmed; the password is kept exactly as typed.
            _state.SqlServerInstance = CboSqlServer.Text.Trim();
            _state.SqlUser = TxtSqlUser.Text.Trim();
            _state.SqlPassword = TxtSqlPassword.Password;
            _state.SelectedContpaqiSystem = GetSelectedContpaqiSystemCode();
            // Only a real company is remembered: with no company or the general entry selected, the
            // last real one stays, so RefreshCompanyComboBoxFilter reselects it on the next load.
            var company = GetSelectedContpaqiCompany();
            if (company != null && !company.IsGeneralPlaceholder) _state.SelectedCompanyDatabase = company.DatabaseName;
            MonitorStateStore.SaveState(_state);
        }

        /// <summary>
        /// Saves the credentials, loads the company list and rebuilds the filtered combo. On any
        /// exception the list becomes a single general entry pointing at "master", so the combo is
        /// never left empty. Silent mode hides the busy text and dialogs in both outcomes.
        /// </summary>
        private async Task LoadCompaniesFromSdkAndSqlAsync(bool silent)
        {
            SaveCurrentSqlCredentials();
            if (!silent)
            {
                SetBusy(true, $"Conectando al catálogo SDK/SQL de empresas CONTPAQi en {_state.SqlServerInstance}...");
            }

            try
            {
                // Credentials come from the state that SaveCurrentSqlCredentials has just written.
                var (companies, resultMsg) = await SpecialReportsManager.LoadContpaqiCompaniesAsync(_state.SqlServerInstance, _state.SqlUser, _state.SqlPassword);
                _allLoadedCompanies = companies;
                RefreshCompanyComboBoxFilter();

                if (!silent)
                {
                    SetBusy(false, resultMsg);
                    System.Windows.MessageBox.Show(resultMsg, "Catálogo de Empresas CONTPAQi", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                _allLoadedCompanies = new List<ContpaqiCompanyDto>
                {
                    new ContpaqiCompanyDto { Id = 0, SystemCode = "TODOS", SystemDisplayName = "General", CompanyName = "(General / Todas las empresas - Sin BD específica)", DatabaseName = "master", IsGeneralPlaceholder = true }
                };
                RefreshCompanyComboBoxFilter();

                if (!silent)
                {
                    SetBusy(false, "No se pudieron cargar las empresas: " + ex.Message);
                    System.Windows.MessageBox.Show($"No se pudo cargar el catálogo de empresas de {_state.SqlServerInstance}:\n\n" + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private void RefreshCompanyComboBoxFilter()
        {
            // Returns early if the company combo does not exist yet.
            if (CboContpaqiCompany == null) return;

            var sysCode = GetSelectedContpaqiSystemCode();
            var filtered = _allLoadedCompanies.Where(c => c.IsGeneralPlaceholder || sysCode == "TODOS" || c.SystemCode.Split('_').Contains(sysCode, StringComparer.OrdinalIgnoreCase)).ToList();
            
            // An empty result still gets a general entry, so reports can run against the instance
            // itself.
            if (filtered.Count == 0)
            {
                filtered.Add(new ContpaqiCompanyDto { Id = 0, SystemCode = "TODOS", SystemDisplayName = "General", CompanyName = "(General / Todas las empresas - Sin BD específica)", DatabaseName = "master", IsGeneralPlaceholder = true });
            }

            CboContpaqiCompany.ItemsSource = filtered;
            
            // Selection order: the remembered database, if it is in the filtered list and is not
            // the general entry. Otherwise index 1 when a specific system is chosen and there are
            // at least two entries. Otherwise index 0.
            var matchingCompany = filtered.FirstOrDefault(c => !c.IsGeneralPlaceholder && c.DatabaseName.Equals(_state.SelectedCompanyDatabase, StringComparison.OrdinalIgnoreCase));
            if (matchingCompany != null)
            {
                CboContpaqiCompany.SelectedItem = matchingCompany;
            }
            else if (sysCode != "TODOS" && filtered.Count > 1)
            {
                CboContpaqiCompany.SelectedIndex = 1;
            }
            else
            {
                CboContpaqiCompany.SelectedIndex = 0;
            }

            // Refreshes the banner explicitly, in case the selection did not change.
            UpdateActiveCompanyVariableBanner();
        }

        /// <summary>
        /// Shows the active database, company and system names. When nothing or the general entry
        /// is selected, it falls back to "master", "General" and the selected system code.
        /// </summary>
        private void UpdateActiveCompanyVariableBanner()
        {
            if (TxtActiveCompanyVariables == null) return;

            var selected = GetSelectedContpaqiCompany();
            var sys = GetSelectedContpaqiSystemCode();
            var activeDb = selected != null && !selected.IsGeneralPlaceholder ? selected.DatabaseName : "master";
            var compName = selected != null && !selected.IsGeneralPlaceholder ? selected.CompanyName : "General";
            var sysName = selected != null && !selected.IsGeneralPlaceholder ? selected.SystemDisplayName : sys;

            // In an interpolated string "{{" prints one brace, so "{{{{" prints the literal double
            // braces around EMPRESA_BD.
            TxtActiveCompanyVariables.Text = $"💡 Variable activa para consultas a medida: {{{{EMPRESA_BD}}}} = {activeDb}  ·  @EmpresaNombre = {compName}  ·  @Sistema = {sysName}";
        }

        /// <summary>
        /// A new system choice rebuilds the company list, since its filter depends on the system
        /// code.
        /// </summary>
        private void CboContpaqiSystem_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshCompanyComboBoxFilter();
        }

        /// <summary>
        /// Remembers a real company only in memory; the next state save writes it to disk.
        /// </summary>
        private void CboContpaqiCompany_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = GetSelectedContpaqiCompany();
            if (selected != null && !selected.IsGeneralPlaceholder)
            {
                _state.SelectedCompanyDatabase = selected.DatabaseName;
            }
            UpdateActiveCompanyVariableBanner();
        }

        private async void BtnLoadCompaniesSdk_Click(object sender, RoutedEventArgs e)
        {
            await LoadCompaniesFromSdkAndSqlAsync(silent: false);
        }

        /// <summary>
        /// Reloads companies silently only after a successful test. The final dialog shows the test
        /// message either way.
        /// </summary>
        private async void BtnTestSqlConnection_Click(object sender, RoutedEventArgs e)
        {
            SaveCurrentSqlCredentials();
            SetBusy(true, $"Probando conexión SQL y cargando empresas de {_state.SqlServerInstance}...");

            var (ok, msg) = await SpecialReportsManager.TestConnectionAsync(_state.SqlServerInstance, _state.SqlUser, _state.SqlPassword);
            if (ok)
            {
                await LoadCompaniesFromSdkAndSqlAsync(silent: true);
            }

            SetBusy(false, msg);
            System.Windows.MessageBox.Show(msg, ok ? "Conexión SQL Exitosa" : "Error de Conexión SQL", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>
        /// Uses the report's description when it has one, otherwise a label built from its
        /// category.
        /// </summary>
        private void CboSpecialReports_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CboSpecialReports.SelectedItem is SpecialReportDto rep)
            {
                TxtReportsSubheader.Text = !string.IsNullOrWhiteSpace(rep.Description) 
                    ? rep.Description 
                    : $"Reporte SQL ({rep.SystemCategory})";
            }
        }

        /// <summary>
        /// Requires the license flag and a selected report, saves the credentials, then runs the
        /// report's SQL for the chosen company and system through SpecialReportsManager. The grid
        /// is bound to the table's default view, so the text filter later acts on what is shown.
        /// The button is re-enabled in finally.
        /// </summary>
        private async void BtnExecuteReport_Click(object sender, RoutedEventArgs e)
        {
            if (!_reportsLicenseAllowed)
            {
                System.Windows.MessageBox.Show("Tu cuenta o equipo no tiene una licencia activa de Reportes Especiales.", "Licencia Requerida", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (CboSpecialReports.SelectedItem is not SpecialReportDto selectedReport)
            {
                System.Windows.MessageBox.Show("Selecciona un reporte de la lista.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SaveCurrentSqlCredentials();
            var selectedCompany = GetSelectedContpaqiCompany();
            var sysCode = GetSelectedContpaqiSystemCode();
            // The label names the company and its database, or a general label when none or the
            // general entry is selected.
            var targetDbDisplay = selectedCompany != null && !selectedCompany.IsGeneralPlaceholder ? $"{selectedCompany.CompanyName} [{selectedCompany.DatabaseName}]" : "Instancia General";

            BtnExecuteReport.IsEnabled = false;
            SetBusy(true, $"Ejecutando \"{selectedReport.Name}\" sobre {targetDbDisplay}...");

            try
            {
                _currentReportTable = await SpecialReportsManager.ExecuteQueryAsync(
                    _state.SqlServerInstance, 
                    _state.SqlUser, 
                    _state.SqlPassword, 
                    selectedReport.SqlQuery, 
                    selectedCompany, 
                    sysCode);

                // The new table replaces the old one. Any filter text left in the box is not
                // applied to it until that text changes.
                GridReportResults.ItemsSource = _currentReportTable.DefaultView;
                TxtReportRowCount.Text = $"{_currentReportTable.Rows.Count} registro(s) obtenidos ({targetDbDisplay}).";
                SetBusy(false, $"✅ Reporte ejecutado ({_currentReportTable.Rows.Count} registros).");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"No se pudo ejecutar la consulta en {_state.SqlServerInstance} ({targetDbDisplay}):\n\n{ex.Message}", "Error al Ejecutar Reporte SQL", MessageBoxButton.OK, MessageBoxImage.Error);
                SetBusy(false, "Error al ejecutar la consulta SQL.");
            }
            finally
            {
                BtnExecuteReport.IsEnabled = true;
            }
        }

        /// <summary>
        /// Builds a DataView RowFilter that ORs a LIKE test over every column converted to string,
        /// so a row matches when any column contains the text. The count line changes to filtered
        /// rows against total rows.
        /// </summary>
        private void TxtReportFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_currentReportTable == null) return;

            // Single quotes are doubled first, because the text ends up inside a quoted literal of
            // the filter expression. For example, a'b becomes a''b.
            var filterText = TxtReportFilter.Text.Trim().Replace("'", "''");
            if (string.IsNullOrEmpty(filterText))
            {
                _currentReportTable.DefaultView.RowFilter = "";
                TxtReportRowCount.Text = $"{_currentReportTable.Rows.Count} registro(s) obtenidos.";
                return;
            }

            var likeText = EscapeLikeValue(filterText);
            var filterParts = new List<string>();
            foreach (DataColumn col in _currentReportTable.Columns)
            {
                // Column names go inside brackets. A backslash or closing bracket in the name is
                // escaped with a backslash, so it cannot end the bracketed name early.
                var colName = col.ColumnName.Replace("\\", "\\\\").Replace("]", "\\]");
                // Example: the filter text 50% on column Total gives CONVERT([Total],
                // 'System.String') LIKE '%50[%]%'.
                filterParts.Add($"CONVERT([{colName}], 'System.String') LIKE '%{likeText}%'");
            }

            _currentReportTable.DefaultView.RowFilter = string.Join(" OR ", filterParts);
            // For example, "3 de 120" when three of 120 rows pass the filter.
            TxtReportRowCount.Text = $"{_currentReportTable.DefaultView.Count} de {_currentReportTable.Rows.Count} registro(s).";
        }

        /// <summary>
        /// Wraps '[', ']', '*' and '%' in brackets, so the DataView LIKE reads them literally;
        /// every other character passes through. For example, "a*b" becomes "a[*]b" and "]" becomes
        /// "[]]".
        /// </summary>
        private static string EscapeLikeValue(string value)
        {
            var sb = new System.Text.StringBuilder(value.Length);
            foreach (var ch in value)
            {
                if (ch == '[' || ch == ']' || ch == '*' || ch == '%') sb.Append('[').Append(ch).Append(']');
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Opens the report dialog with the current SQL context. A created report replaces any
        /// local report of the same name, ignoring case, and the state is saved before the report
        /// is posted to the portal. Because it is saved first, the report stays local even if the
        /// post fails, and it returns on later license checks. Finally it is added to the combo and
        /// selected.
        /// </summary>
        private async void BtnAddCustomReport_Click(object sender, RoutedEventArgs e)
        {
            if (!_reportsLicenseAllowed)
            {
                System.Windows.MessageBox.Show("Necesitas tener habilitada la licencia de Reportes Especiales desde el Portal Nexo.", "Licencia Requerida", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SaveCurrentSqlCredentials();
            var addWin = new AddReportWindow(_state.SqlServerInstance, _state.SqlUser, _state.SqlPassword, GetSelectedContpaqiCompany(), GetSelectedContpaqiSystemCode()) { Owner = this };
            if (addWin.ShowDialog() == true && addWin.CreatedReport != null)
            {
                var newReport = addWin.CreatedReport;
                SetBusy(true, $"Guardando reporte \"{newReport.Name}\"...");

                _state.LocalCustomReports.RemoveAll(r => r.Name.Equals(newReport.Name, StringComparison.OrdinalIgnoreCase));
                _state.LocalCustomReports.Add(newReport);
                MonitorStateStore.SaveState(_state);

                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Post, "lite/reports");
                    req.Headers.Add("x-device-id", _state.MachineId);
                    req.Headers.Add("x-device-secret", _state.DeviceSecret ?? "");

                    var saveBody = new
                    {
                        name = newReport.Name,
                        description = newReport.Description,
                        systemCategory = newReport.SystemCategory,
                        sqlQuery = newReport.SqlQuery,
                        isFavorite = false
                    };
                    req.Content = JsonContent.Create(saveBody);
                    // The response is not examined, and any exception from the post is ignored.
                    await _http.SendAsync(req);
                }
                catch { }

                // Replacing by name keeps the combo list in step with the local list, so a report
                // is never listed twice.
                _availableReports.RemoveAll(r => r.Name.Equals(newReport.Name, StringComparison.OrdinalIgnoreCase));
                _availableReports.Add(newReport);
                // Resetting ItemsSource to null forces the combo to show the edited list, which is
                // the same instance.
                CboSpecialReports.ItemsSource = null;
                CboSpecialReports.ItemsSource = _availableReports;
                CboSpecialReports.SelectedItem = newReport;

                SetBusy(false, $"✅ Reporte \"{newReport.Name}\" agregado y listo para ejecutarse.");
            }
        }

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // The row check uses the full table, whatever filter is active.
            if (_currentReportTable == null || _currentReportTable.Rows.Count == 0)
            {
                System.Windows.MessageBox.Show("Primero ejecuta un reporte que contenga datos para poder exportarlo a CSV.", "Sin Datos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var selected = CboSpecialReports.SelectedItem as SpecialReportDto;
            var safeName = SanitizeFileName(selected?.Name ?? "Reporte_Especial");

            var sfd = new SaveFileDialog
            {
                Title = "Exportar Reporte a CSV",
                Filter = "Archivo CSV (Excel)|*.csv",
                FileName = $"{safeName}_{DateTime.Now:yyyyMMdd_HHmm}.csv"
            };

            if (sfd.ShowDialog() == true)
            {
                try
                {
                    // DefaultView.ToTable copies only the rows that pass the current RowFilter, so
                    // the file holds what the grid shows.
                    var viewTable = _currentReportTable.DefaultView.ToTable();
                    SpecialReportsManager.ExportToCsv(viewTable, sfd.FileName);
                    SetBusy(false, "✅ CSV exportado: " + sfd.FileName);
                    if (System.Windows.MessageBox.Show("¿Deseas ejecutar el archivo ahora?", "Exportación Completada", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        // UseShellExecute opens the file with whatever application is associated
                        // with its extension.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = sfd.FileName, UseShellExecute = true });
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Error al exportar CSV: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Same flow as the CSV export, with the report name also passed as the document title.
        /// </summary>
        private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            if (_currentReportTable == null || _currentReportTable.Rows.Count == 0)
            {
                System.Windows.MessageBox.Show("Primero ejecuta un reporte que contenga datos para poder exportarlo a PDF.", "Sin Datos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var selected = CboSpecialReports.SelectedItem as SpecialReportDto;
            var reportTitle = selected?.Name ?? "Reporte Especial";
            var safeName = SanitizeFileName(reportTitle);

            var sfd = new SaveFileDialog
            {
                Title = "Exportar Reporte a PDF",
                Filter = "Documento PDF|*.pdf",
                FileName = $"{safeName}_{DateTime.Now:yyyyMMdd_HHmm}.pdf"
            };

            if (sfd.ShowDialog() == true)
            {
                try
                {
                    var viewTable = _currentReportTable.DefaultView.ToTable();
                    SpecialReportsManager.ExportToPdf(viewTable, reportTitle, sfd.FileName);
                    SetBusy(false, "✅ PDF exportado: " + sfd.FileName);
                    if (System.Windows.MessageBox.Show("¿Deseas ejecutar el archivo ahora?", "Exportación Completada", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = sfd.FileName, UseShellExecute = true });
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Error al exportar PDF: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Replaces every character that is invalid in file names, then every space, with '_'.
        /// Example: "Ventas: Mes" becomes "Ventas__Mes". The export dialogs append the date and
        /// time as yyyyMMdd_HHmm.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name.Replace(' ', '_');
        }

        // ================= SERVICES MANAGER =================

        private void BtnOpenServicesView_Click(object sender, RoutedEventArgs e)
        {
            // Hides the onboarding banner, so it shows only when the view is reached through
            // CompleteAccountAndServicesOnboardingAsync.
            BannerOnboardingStep2.Visibility = Visibility.Collapsed;
            ShowView(ViewServices);
            RefreshServicesView();
        }

        /// <summary>
        /// Sends a heartbeat command and returns to the dashboard. The status line quotes the
        /// account name as currently stored.
        /// </summary>
        private async void BtnFinishOnboardingServices_Click(object sender, RoutedEventArgs e)
        {
            BannerOnboardingStep2.Visibility = Visibility.Collapsed;
            await _ipcClient.SendCommandAsync("FORCE_HEARTBEAT");
            ShowView(ViewDashboard);
            SetBusy(false, "✅ Cuenta (" + _state.AccountName + ") y servicios Watchdog configurados correctamente.");
        }

        /// <summary>
        /// Second onboarding step, run after any successful enrollment. If no watchdog services are
        /// configured yet, each installed monitored service other than GarviTroService is added,
        /// enabled through WATCHDOG_ENABLE, and the config is saved once. The services view then
        /// opens with a banner whose text depends on how many were preselected.
        /// </summary>
        private async Task CompleteAccountAndServicesOnboardingAsync()
        {
            BannerPostInstallWelcome.Visibility = Visibility.Collapsed;
            BtnSkipOrBackLogin.Content = "← Volver al Menú Principal";

            int autoSelected = 0;
            var cfg = LocalConfigManager.Load();
            // Preselection happens only on an empty list, so a device that already has choices
            // keeps them when it is linked again.
            if (cfg.WatchdogServices.Count == 0)
            {
                foreach (var (serviceKey, displayName) in ServiceResolver.MonitoredServiceDefinitions)
                {
                    // GarviTroService is skipped because the services view always shows its
                    // watchdog as on and not toggleable.
                    if (!serviceKey.Equals("GarviTroService", StringComparison.OrdinalIgnoreCase))
                    {
                        var info = ServiceResolver.Resolve(serviceKey, displayName);
                        if (info.State != ResolvedServiceState.NotInstalled)
                        {
                            cfg.WatchdogServices.Add(serviceKey);
                            autoSelected++;
                            await _ipcClient.SendCommandAsync($"WATCHDOG_ENABLE|{serviceKey}");
                        }
                    }
                }
                // The config is saved only when something was added.
                if (autoSelected > 0) LocalConfigManager.Save(cfg);
            }

            // Example: two installed services give "Preseleccionamos automáticamente 2
            // servicio(s)"; zero gives the review-only wording.
            TxtOnboardingStep2Desc.Text = autoSelected > 0 
                ? $"Cuenta vinculada a {_state.AccountName}. Preseleccionamos automáticamente {autoSelected} servicio(s) instalado(s) para monitoreo Watchdog 24/7. Ajusta las casillas si lo deseas y haz clic en Confirmar."
                : $"Cuenta vinculada a {_state.AccountName}. Revisa aquí los servicios críticos de SQL Server y CONTPAQi de este equipo y haz clic en Confirmar para continuar.";

            BannerOnboardingStep2.Visibility = Visibility.Visible;
            ShowView(ViewServices);
            RefreshServicesView();
            SetBusy(false, "✅ Cuenta vinculada a " + _state.AccountName + " · Paso 2 de 2: Confirma los servicios a vigilar.");
        }

        private void BtnRefreshServices_Click(object sender, RoutedEventArgs e)
        {
            RefreshServicesView();
            SetBusy(false, $"Servicios actualizados ({DateTime.Now:HH:mm:ss}).");
        }

        /// <summary>
        /// Reads the config on each call and picks a banner by priority: paused, then boot grace
        /// period, then active. It then builds one row per monitored service with a state badge, a
        /// subtitle and the flags the row template binds to. Errors are swallowed, leaving the
        /// previous list on screen.
        /// </summary>
        private void RefreshServicesView()
        {
            try
            {
                var cfg = LocalConfigManager.Load();
                // TickCount64 counts milliseconds since the system started. Example: 45,000 ms
                // gives 45 s, so with the default 90 s grace the banner says 45s remain.
                long uptimeSeconds = Environment.TickCount64 / 1000L;
                // A zero or negative grace value is treated as 90 seconds, as in
                // LoadSystemOptionsIntoUi.
                int graceSeconds = cfg.StartupGracePeriodSeconds > 0 ? cfg.StartupGracePeriodSeconds : 90;

                // The pause banner applies only while the pause end lies in the future; a past end
                // falls through to the other banners.
                if (cfg.WatchdogPausedUntil.HasValue && cfg.WatchdogPausedUntil.Value > DateTime.Now)
                {
                    var diff = cfg.WatchdogPausedUntil.Value - DateTime.Now;
                    BannerServicesWatchdogInfo.Background = BrushFromHex("#FFFBEB");
                    BannerServicesWatchdogInfo.BorderBrush = BrushFromHex("#FDE68A");
                    TxtServicesWatchdogBanner.Foreground = BrushFromHex("#92400E");
                    // Minutes left are rounded up, so 4 min 10 s shows as 5 min.
                    TxtServicesWatchdogBanner.Text = $"⏸️ Watchdog pausado temporalmente por {Math.Ceiling(diff.TotalMinutes)} min (hasta las {cfg.WatchdogPausedUntil.Value:HH:mm:ss}).";
                }
                else if (uptimeSeconds < graceSeconds)
                {
                    BannerServicesWatchdogInfo.Background = BrushFromHex("#EFF6FF");
                    BannerServicesWatchdogInfo.BorderBrush = BrushFromHex("#93C5FD");
                    TxtServicesWatchdogBanner.Foreground = BrushFromHex("#1E40AF");
                    TxtServicesWatchdogBanner.Text = $"⏳ Tiempo de gracia tras arranque de Windows: faltan {(graceSeconds - uptimeSeconds)}s para que SQL Server termine de recuperar bases antes de activar Watchdog.";
                }
                else
                {
                    BannerServicesWatchdogInfo.Background = BrushFromHex("#F5F3FF");
                    BannerServicesWatchdogInfo.BorderBrush = BrushFromHex("#DDD6FE");
                    TxtServicesWatchdogBanner.Foreground = BrushFromHex("#5B21B6");
                    TxtServicesWatchdogBanner.Text = $"🛡️ Watchdog 24/7 activo ({cfg.WatchdogServices.Count} servicio(s) vigilados · Gracia post-arranque: {graceSeconds}s).";
                }

                var rows = new List<ServiceRowViewModel>();
                foreach (var (serviceKey, displayName) in ServiceResolver.MonitoredServiceDefinitions)
                {
                    var info = ServiceResolver.Resolve(serviceKey, displayName);

                    System.Windows.Media.SolidColorBrush bg, fg;
                    string badge;
                    switch (info.State)
                    {
                        case ResolvedServiceState.Running:
                            (bg, fg, badge) = (BrushFromHex("#DCFCE7"), BrushFromHex("#166534"), "🟢 Corriendo");
                            break;
                        case ResolvedServiceState.Starting:
                            (bg, fg, badge) = (BrushFromHex("#FEF3C7"), BrushFromHex("#92400E"), "🟡 Iniciando...");
                            break;
                        case ResolvedServiceState.Stopped:
                            (bg, fg, badge) = (BrushFromHex("#FEE2E2"), BrushFromHex("#991B1B"), "🔴 Detenido");
                            break;
                        default:
                            (bg, fg, badge) = (BrushFromHex("#F1F5F9"), BrushFromHex("#64748B"), "⚪ No Instalado");
                            break;
                    }

                    // The subtitle prefers the real Windows service name, then the detected
                    // executable's file name, then a not-detected note.
                    var subtitle = !string.IsNullOrWhiteSpace(info.RealServiceName) 
                        ? $"Servicio Windows: {info.RealServiceName}" 
                        : (!string.IsNullOrWhiteSpace(info.ExecutablePath) ? $"Ejecutable detectado: {Path.GetFileName(info.ExecutablePath)}" : "No detectado en este equipo");

                    // GarviTroService always shows its watchdog as on and cannot be toggled. Other
                    // services can be toggled only when installed.
                    bool isGarviTroService = serviceKey.Equals("GarviTroService", StringComparison.OrdinalIgnoreCase);
                    bool isInstalled = info.State != ResolvedServiceState.NotInstalled;

                    // The action button offers restart for a running service and start otherwise.
                    // It is disabled while the service is starting or when it is not installed.
                    rows.Add(new ServiceRowViewModel
                    {
                        LogicalKey = serviceKey,
                        DisplayName = displayName,
                        Subtitle = subtitle,
                        StatusBadgeText = badge,
                        BadgeBg = bg,
                        BadgeFg = fg,
                        IsWatchdogEnabled = isGarviTroService || cfg.WatchdogServices.Contains(serviceKey),
                        CanToggleWatchdog = !isGarviTroService && isInstalled,
                        ActionButtonText = info.State == ResolvedServiceState.Running ? "🔄 Reiniciar" : "▶️ Iniciar",
                        CanStartOrRestart = isInstalled && info.State != ResolvedServiceState.Starting
                    });
                }

                ItemsServices.ItemsSource = rows;
            }
            catch { }
        }

        /// <summary>
        /// The checkbox's Tag carries the service key. The config is updated and saved before the
        /// service is told. Enabling also sets the Windows service to automatic start through
        /// sc.exe when a real service name is known, and sc.exe's own result is not checked.
        /// </summary>
        private async void ChkServiceWatchdog_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.CheckBox chk || chk.Tag is not string key) return;
            bool enable = chk.IsChecked == true;
            var cfg = LocalConfigManager.Load();
            if (enable)
            {
                // The Contains check keeps the key from appearing twice.
                if (!cfg.WatchdogServices.Contains(key)) cfg.WatchdogServices.Add(key);
            }
            else
            {
                cfg.WatchdogServices.Remove(key);
            }

            LocalConfigManager.Save(cfg);
            await _ipcClient.SendCommandAsync((enable ? "WATCHDOG_ENABLE" : "WATCHDOG_DISABLE") + "|" + key);
            
            if (enable)
            {
                var info = ServiceResolver.Resolve(key);
                if (!string.IsNullOrWhiteSpace(info.RealServiceName))
                {
                    try
                    {
                        // sc.exe needs the space after "start=", which is why the argument reads
                        // "start= auto".
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "sc.exe",
                            Arguments = $"config \"{info.RealServiceName}\" start= auto",
                            CreateNoWindow = true,
                            UseShellExecute = false
                        });
                    }
                    catch { }
                }
            }

            RefreshServicesView();
            SetBusy(false, enable ? "✅ Watchdog activado para " + key + "." : "Watchdog desactivado para " + key + ".");
        }

        /// <summary>
        /// Takes one of three paths. If GarviTroService is running and the target is another
        /// service, a command goes to it and the window waits 2.5 s. Otherwise a known Windows
        /// service is stopped and started through an elevated cmd.exe. Otherwise an existing
        /// executable is launched directly. If none applies, nothing runs, yet the status still
        /// says the command was sent.
        /// </summary>
        private async void BtnServiceStartOrRestart_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button btn || btn.Tag is not string key) return;

            btn.IsEnabled = false;
            var target = ServiceResolver.Resolve(key);
            var garviTroInfo = ServiceResolver.Resolve("GarviTroService");
            bool isGarviTroTarget = key.Equals("GarviTroService", StringComparison.OrdinalIgnoreCase);

            SetBusy(true, "Procesando acción sobre '" + target.DisplayName + "'...");

            try
            {
                // Con Servicio 24/7 activo y seleccionado, delegar al servicio elevado
                if (!isGarviTroTarget && garviTroInfo.State == ResolvedServiceState.Running)
                {
                    // A running target gets RESTART_SERVICE, anything else gets START_SERVICE,
                    // each followed by "|" and the key.
                    string command = target.State == ResolvedServiceState.Running ? "RESTART_SERVICE|" + key : "START_SERVICE|" + key;
                    await _ipcClient.SendCommandAsync(command);
                    // The fixed delay gives the service time to act before the list is refreshed.
                    await Task.Delay(2500);
                }
                else if (!string.IsNullOrWhiteSpace(target.RealServiceName))
                {
                    // For net stop, /y answers the prompt about dependent services, and '&' runs
                    // net start even when the stop fails.
                    string cmdArgs = target.State == ResolvedServiceState.Running
                        ? $"/c net stop \"{target.RealServiceName}\" /y & net start \"{target.RealServiceName}\""
                        : $"/c net start \"{target.RealServiceName}\"";

                    // The runas verb needs UseShellExecute and raises the elevation prompt.
                    // Declining the prompt makes Process.Start throw, and the catch below reports
                    // it.
                    var proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = cmdArgs,
                        UseShellExecute = true,
                        Verb = "runas",
                        WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                    });
                    // Waiting for exit lets the refresh below see the effect of the net commands.
                    if (proc != null) await proc.WaitForExitAsync();
                }
                else if (!string.IsNullOrWhiteSpace(target.ExecutablePath) && File.Exists(target.ExecutablePath))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = target.ExecutablePath,
                        WorkingDirectory = Path.GetDirectoryName(target.ExecutablePath) ?? "",
                        UseShellExecute = true
                    });
                    // Gives the launched program a moment to start before the list is refreshed.
                    await Task.Delay(1500);
                }

                RefreshServicesView();
                UpdateService247HeaderBadge();
                SetBusy(false, "✅ Comando enviado a '" + target.DisplayName + "'.");
            }
            catch (Exception ex)
            {
                SetBusy(false, "No se pudo controlar '" + target.DisplayName + "': " + ex.Message);
            }
            finally
            {
                btn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Each button passes its minute count; zero means resume.
        /// </summary>
        private async void BtnPauseWatchdog5_Click(object sender, RoutedEventArgs e) => await SetWatchdogPauseMinutesAsync(5);
        private async void BtnPauseWatchdog30_Click(object sender, RoutedEventArgs e) => await SetWatchdogPauseMinutesAsync(30);
        private async void BtnResumeWatchdog_Click(object sender, RoutedEventArgs e) => await SetWatchdogPauseMinutesAsync(0);

        /// <summary>
        /// Stores an absolute pause end, or null for zero or less, then sends SET_PAUSE with the
        /// minute count. Example: 30 at 10:00:00 stores 10:30:00, and the services banner counts
        /// down from 30 min.
        /// </summary>
        private async Task SetWatchdogPauseMinutesAsync(int minutes)
        {
            var cfg = LocalConfigManager.Load();
            cfg.WatchdogPausedUntil = minutes > 0 ? DateTime.Now.AddMinutes(minutes) : null;
            LocalConfigManager.Save(cfg);
            
            await _ipcClient.SendCommandAsync($"SET_PAUSE|{minutes}");
            RefreshServicesView();
            SetBusy(false, minutes <= 0 ? "▶️ Watchdog reanudado." : $"⏸️ Watchdog en pausa durante {minutes} minutos.");
        }

        // ================= UTILIDADES DEL SERVIDOR =================

        private void BtnOpenUtilitiesView_Click(object sender, RoutedEventArgs e)
        {
            // The server box takes the saved instance when there is one; otherwise it keeps what
            // it held.
            if (!string.IsNullOrWhiteSpace(_state.SqlServerInstance)) CboUtilSqlServer.Text = _state.SqlServerInstance;
            ShowView(ViewUtilities);
        }

        /// <summary>
        /// The dialog starts with the saved instance, or with the box's text when none is saved.
        /// </summary>
        private void BtnOpenSqlAttachDialog_Click(object sender, RoutedEventArgs e)
        {
            var win = new SqlAttachWindow(string.IsNullOrWhiteSpace(_state.SqlServerInstance) ? CboUtilSqlServer.Text : _state.SqlServerInstance, _state.SqlUser, _state.SqlPassword) { Owner = this };
            win.ShowDialog();

            // A non-blank instance picked in the dialog becomes the new default for both server
            // boxes and the report credentials. A blank password from the dialog keeps the stored
            // one.
            if (!string.IsNullOrWhiteSpace(win.SelectedServerInstance))
            {
                _state.SqlServerInstance = win.SelectedServerInstance;
                _state.SqlUser = win.SelectedSqlUser;
                if (!string.IsNullOrWhiteSpace(win.SelectedSqlPassword)) _state.SqlPassword = win.SelectedSqlPassword;
                MonitorStateStore.SaveState(_state);

                CboSqlServer.Text = _state.SqlServerInstance;
                CboUtilSqlServer.Text = _state.SqlServerInstance;
                TxtSqlUser.Text = _state.SqlUser;
                TxtSqlPassword.Password = _state.SqlPassword;
            }
        }

        /// <summary>
        /// Needs a server and a new password. On success the new sa credentials become the saved
        /// SQL credentials and the password box is cleared. The result message goes to the footer
        /// and to a dialog either way.
        /// </summary>
        private async void BtnChangeSaPassword_Click(object sender, RoutedEventArgs e)
        {
            var server = CboUtilSqlServer.Text.Trim();
            var newPwd = TxtUtilNewSaPassword.Password;
            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(newPwd))
            {
                System.Windows.MessageBox.Show("Ingresa la instancia de SQL Server y la nueva contraseña para el usuario 'sa'.", "Datos Requeridos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SetBusy(true, $"Cambiando contraseña 'sa' en {server} mediante Autenticación Windows...");
            var (ok, msg) = await ServerUtilitiesRunner.ChangeSqlSaPasswordWindowsAuthAsync(server, newPwd);

            SetBusy(false, msg);
            if (ok)
            {
                _state.SqlServerInstance = server;
                _state.SqlUser = "sa";
                _state.SqlPassword = newPwd;
                MonitorStateStore.SaveState(_state);

                CboSqlServer.Text = server;
                TxtSqlUser.Text = "sa";
                TxtSqlPassword.Password = newPwd;
                TxtUtilNewSaPassword.Clear();
            }
            System.Windows.MessageBox.Show(msg, ok ? "Contraseña SQL Actualizada" : "Aviso SQL Server", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        private void BtnClassicSqlBatch_Click(object sender, RoutedEventArgs e)
        {
            // Exceptions from starting it are shown in an error dialog.
            try { ServerUtilitiesRunner.LaunchClassicSqlPasswordBatch(); }
            catch (Exception ex) { System.Windows.MessageBox.Show("No se pudo abrir la consola clásica: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// The returned message is shown in a dialog; an exception, including a cancelled prompt,
        /// shows a warning instead.
        /// </summary>
        private async void BtnOpenFirewallPorts_Click(object sender, RoutedEventArgs e)
        {
            SetBusy(true, "Aplicando reglas de Firewall para SQL Server y todos los sistemas CONTPAQi...");
            try
            {
                var msg = await ServerUtilitiesRunner.OpenContpaqiAndSqlFirewallPortsAsync();
                SetBusy(false, "✅ Puertos de Firewall configurados.");
                System.Windows.MessageBox.Show(msg, "Firewall Configurado", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SetBusy(false, "Acción cancelada o con error.");
                System.Windows.MessageBox.Show("No se completó la apertura de puertos: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The runner's message becomes the footer text and the dialog text.
        /// </summary>
        private async void BtnForceContpaqiAdmin_Click(object sender, RoutedEventArgs e)
        {
            SetBusy(true, "Configurando ejecución como Administrador (~ RUNASADMIN) en ejecutables CONTPAQi...");
            try
            {
                var msg = await ServerUtilitiesRunner.ForceContpaqiRunAsAdminAsync();
                SetBusy(false, msg);
                System.Windows.MessageBox.Show(msg, "Compatibilidad CONTPAQi", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SetBusy(false, "Acción cancelada.");
                System.Windows.MessageBox.Show("No se pudo aplicar RUNASADMIN: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void BtnDisableUac_Click(object sender, RoutedEventArgs e)
        {
            // Nothing changes unless the user answers Yes.
            var confirm = System.Windows.MessageBox.Show("¿Deseas deshabilitar el Control de Cuentas de Usuario (UAC - EnableLUA=0)?\n\nSe requerirá reiniciar el equipo posteriormente para que surta efecto.", "Confirmar Ajuste UAC", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                var msg = await ServerUtilitiesRunner.DisableUacAsync();
                SetBusy(false, msg);
                System.Windows.MessageBox.Show(msg, "UAC Deshabilitado", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("No se pudo modificar UAC: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The message from the runner is shown in the footer and in a dialog.
        /// </summary>
        private async void BtnHideServerManager_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var msg = await ServerUtilitiesRunner.HideServerManagerAtLogonAsync();
                SetBusy(false, msg);
                System.Windows.MessageBox.Show(msg, "Server Manager Configurado", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("No se pudo configurar Server Manager: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ================= OPCIONES DE SISTEMA =================

        private void InitializeRestartTimeCombos()
        {
            // Items are two-digit strings whose index equals their value, so later code reads the
            // hour and minute from SelectedIndex. For example, index 7 holds "07".
            for (int h = 0; h < 24; h++) CboRestartHour.Items.Add(h.ToString("D2"));
            for (int m = 0; m < 60; m++) CboRestartMinute.Items.Add(m.ToString("D2"));
            
            CboRestartHour.SelectedIndex = 3; // Default 03:00
            CboRestartMinute.SelectedIndex = 0;
        }

        /// <summary>
        /// Reloads the options before showing them, so remote settings received meanwhile are
        /// reflected.
        /// </summary>
        private void BtnOpenSystemOptionsView_Click(object sender, RoutedEventArgs e)
        {
            LoadSystemOptionsIntoUi();
            ShowView(ViewSystemOptions);
        }

        /// <summary>
        /// Copies the auto-restart flag, time, days and grace period from the config into the
        /// controls. It then writes a summary that prefers an enabled local schedule, then a
        /// schedule from remote settings, then a disabled message.
        /// </summary>
        private void LoadSystemOptionsIntoUi()
        {
            var cfg = LocalConfigManager.Load();
            ChkAutoRestartEnabled.IsChecked = cfg.AutoRestartEnabled;

            // An unparsable time leaves the combos where they are, which is 03:00 on first load.
            if (!string.IsNullOrWhiteSpace(cfg.AutoRestartTime) && TimeSpan.TryParse(cfg.AutoRestartTime, out var time))
            {
                CboRestartHour.SelectedIndex = Math.Clamp(time.Hours, 0, 23);
                CboRestartMinute.SelectedIndex = Math.Clamp(time.Minutes, 0, 59);
            }

            // Null days means every day. Sunday is 0 and Saturday is 6, the same numbering as
            // DayOfWeek.
            var days = cfg.AutoRestartDays ?? new List<int> { 0, 1, 2, 3, 4, 5, 6 };
            ChkDaySun.IsChecked = days.Contains(0);
            ChkDayMon.IsChecked = days.Contains(1);
            ChkDayTue.IsChecked = days.Contains(2);
            ChkDayWed.IsChecked = days.Contains(3);
            ChkDayThu.IsChecked = days.Contains(4);
            ChkDayFri.IsChecked = days.Contains(5);
            ChkDaySat.IsChecked = days.Contains(6);

            // Shows 90 when the stored grace value is zero or negative, the same default the
            // services banner uses.
            TxtStartupGraceSeconds.Text = (cfg.StartupGracePeriodSeconds > 0 ? cfg.StartupGracePeriodSeconds : 90).ToString();
            UpdateRestart12hPreview();

            if (cfg.AutoRestartEnabled && !string.IsNullOrWhiteSpace(cfg.AutoRestartTime))
            {
                var lastRun = string.IsNullOrWhiteSpace(cfg.LastAutoRestartDate) ? "Nunca ejecutado aún" : "Último reinicio automático: " + cfg.LastAutoRestartDate;
                TxtRestartScheduleSummary.Text = $"✅ Reinicio automático ACTIVO a las {cfg.AutoRestartTime} hrs ({lastRun}).";
            }
            else if (!string.IsNullOrWhiteSpace(_remoteSettings?.AutoRestartSchedule))
            {
                TxtRestartScheduleSummary.Text = "☁️ Horario asignado desde Portal Nexo: " + _remoteSettings.AutoRestartSchedule + " hrs.";
            }
            else
            {
                TxtRestartScheduleSummary.Text = "Estado actual: Reinicio automático desactivado.";
            }
        }

        private void RestartTimeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateRestart12hPreview();
        }

        private void UpdateRestart12hPreview()
        {
            // Returns early if any of the three controls does not exist yet.
            if (TxtRestart12hPreview == null || CboRestartHour == null || CboRestartMinute == null) return;
            
            int hour = CboRestartHour.SelectedIndex >= 0 ? CboRestartHour.SelectedIndex : 3;
            int minute = CboRestartMinute.SelectedIndex >= 0 ? CboRestartMinute.SelectedIndex : 0;
            
            // Example: hour 0 shows 12 AM, hour 12 shows 12 PM, and hour 15 with minute 5 shows
            // 03:05 PM.
            string ampm = hour >= 12 ? "PM" : "AM";
            int dispHour = hour % 12;
            if (dispHour == 0) dispHour = 12;
            
            TxtRestart12hPreview.Text = $"Equivale a {dispHour:D2}:{minute:D2} {ampm}";
        }

        /// <summary>
        /// Reads the time from the combo indexes, using 03:00 when none is selected, and requires
        /// at least one day when enabled. It saves the config, sends SET_RESTART_CONFIG to the
        /// service and reloads the view.
        /// </summary>
        private async void BtnSaveRestartConfig_Click(object sender, RoutedEventArgs e)
        {
            int h = CboRestartHour.SelectedIndex >= 0 ? CboRestartHour.SelectedIndex : 3;
            int m = CboRestartMinute.SelectedIndex >= 0 ? CboRestartMinute.SelectedIndex : 0;
            bool enabled = ChkAutoRestartEnabled.IsChecked == true;

            var days = new List<int>();
            if (ChkDaySun.IsChecked == true) days.Add(0);
            if (ChkDayMon.IsChecked == true) days.Add(1);
            if (ChkDayTue.IsChecked == true) days.Add(2);
            if (ChkDayWed.IsChecked == true) days.Add(3);
            if (ChkDayThu.IsChecked == true) days.Add(4);
            if (ChkDayFri.IsChecked == true) days.Add(5);
            if (ChkDaySat.IsChecked == true) days.Add(6);

            if (enabled && days.Count == 0)
            {
                System.Windows.MessageBox.Show("Selecciona al menos un día de la semana para el reinicio automático.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Grace falls back to 90 when the text is not a number, then is clamped to 15 through
            // 600. Example: "5" becomes 15, "1000" becomes 600 and "abc" becomes 90.
            if (!int.TryParse(TxtStartupGraceSeconds.Text.Trim(), out int graceSeconds)) graceSeconds = 90;
            graceSeconds = Math.Clamp(graceSeconds, 15, 600);
            TxtStartupGraceSeconds.Text = graceSeconds.ToString();

            var hhmm = $"{h:D2}:{m:D2}";
            var cfg = LocalConfigManager.Load();
            cfg.AutoRestartEnabled = enabled;
            cfg.AutoRestartTime = hhmm;
            cfg.AutoRestartDays = days;
            cfg.StartupGracePeriodSeconds = graceSeconds;
            LocalConfigManager.Save(cfg);

            var strDays = string.Join(",", days);
            // Example command: SET_RESTART_CONFIG|True|03:00|0,1,2|90. bool.ToString writes True
            // or False with a capital letter.
            await _ipcClient.SendCommandAsync($"SET_RESTART_CONFIG|{enabled}|{hhmm}|{strDays}|{graceSeconds}");
            // Reloading reads the saved config back, so the summary shows what was stored.
            LoadSystemOptionsIntoUi();

            SetBusy(false, enabled ? "✅ Reinicio programado guardado a las " + hhmm + " hrs." : "Reinicio programado desactivado.");
            System.Windows.MessageBox.Show(enabled 
                ? $"Programación guardada correctamente:\n\n• Horario: {hhmm} ({TxtRestart12hPreview.Text})\n• Tiempo de gracia SQL post-arranque: {graceSeconds} seg." 
                : "El reinicio automático programado ha quedado desactivado.", "Configuración Guardada", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Asks the service to abort and also runs shutdown /a, which cancels a pending system
        /// shutdown. A failure to start it is ignored, and the confirmation dialog shows
        /// regardless.
        /// </summary>
        private async void BtnAbortReboot_Click(object sender, RoutedEventArgs e)
        {
            await _ipcClient.SendCommandAsync("ABORT_REBOOT");
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "shutdown.exe",
                    Arguments = "/a",
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
            }
            catch { }
            
            SetBusy(false, "🛑 Solicitud de cancelación de reinicio enviada (shutdown /a).");
            System.Windows.MessageBox.Show("Se envió la orden para cancelar cualquier reinicio programado en cuenta regresiva.", "Reinicio Cancelado", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private async void BtnForceHeartbeat_Click(object sender, RoutedEventArgs e)
        {
            SetBusy(true, "Sincronizando Heartbeat 24/7 con el Portal Nexo...");
            await _ipcClient.SendCommandAsync("FORCE_HEARTBEAT");
            // The delay only paces the status text; no reply from the service is read.
            await Task.Delay(1200);
            SetBusy(false, $"✅ Heartbeat enviado al Portal Nexo ({DateTime.Now:HH:mm:ss}).");
        }

        private async void BtnStartHeartbeat_Click(object sender, RoutedEventArgs e)
        {
            await _ipcClient.SendCommandAsync("START_HEARTBEAT");
            SetBusy(false, "▶️ Heartbeat 24/7 reanudado.");
        }

        private async void BtnStopHeartbeat_Click(object sender, RoutedEventArgs e)
        {
            await _ipcClient.SendCommandAsync("STOP_HEARTBEAT");
            SetBusy(false, "⏸️ Heartbeat 24/7 pausado temporalmente.");
        }

        private async void BtnImmediateReboot_Click(object sender, RoutedEventArgs e)
        {
            var res = System.Windows.MessageBox.Show("¿Estás seguro de programar el reinicio inmediato de este equipo en 60 segundos?\n\nPodrás cancelarlo con el botón 'Cancelar Reinicio en Curso'.", "Confirmar Reinicio del Equipo", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (res != MessageBoxResult.Yes) return;
            // The 60 seconds appear only in the messages; this method just sends REBOOT_PC.
            await _ipcClient.SendCommandAsync("REBOOT_PC");
            SetBusy(false, "⚠️ El equipo se reiniciará en 60 segundos.");
        }

        // ======== LOGIN / REGISTRO / SELECT TÉCNICO ========

        private async void BtnDirectTokenSubmit_Click(object sender, RoutedEventArgs e)
        {
            // Enrolls with the token typed by the user and an empty auth object, so account
            // details come from the enroll response or the link lookup. Success moves on to
            // onboarding step two.
            var token = TxtDirectEnrollToken.Text.Trim();
            if (string.IsNullOrWhiteSpace(token)) { System.Windows.MessageBox.Show("Ingresa un token de enrolamiento válido generado en el Portal Nexo.", "Token Requerido", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            BtnDirectTokenSubmit.IsEnabled = false;
            SetBusy(true, "Vinculando equipo y servicio 24/7 mediante Token directo...");
            try
            {
                if (await EnrollWithTokenAsync(token, new AuthResponseDto { }))
                {
                    TxtDirectEnrollToken.Clear();
                    await CompleteAccountAndServicesOnboardingAsync();
                }
                else
                {
                    System.Windows.MessageBox.Show("El token ingresado no es válido, expiró o ya fue utilizado.", "No se pudo vincular", MessageBoxButton.OK, MessageBoxImage.Warning);
                    SetBusy(false, "Token inválido o agotado.");
                }
            }
            catch (Exception ex) { System.Windows.MessageBox.Show("Error al vincular con token: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); SetBusy(false, "Error de conexión."); }
            finally { BtnDirectTokenSubmit.IsEnabled = true; }
        }

        /// <summary>
        /// Posts email and password to auth/login. A response that requires account selection opens
        /// the technician view and keeps the user id for BtnTechConfirm_Click. A response with an
        /// enrollment token enrolls the device and continues onboarding. Any other successful
        /// response changes nothing.
        /// </summary>
        private async void BtnLoginSubmit_Click(object sender, RoutedEventArgs e)
        {
            var email = TxtLoginEmail.Text.Trim();
            var pwd = TxtLoginPassword.Password;
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(pwd)) { System.Windows.MessageBox.Show("Ingresa tu correo electrónico y contraseña del Portal Nexo.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            BtnLoginSubmit.IsEnabled = false;
            SetBusy(true, "Autenticando con el Portal Nexo...");
            try
            {
                var response = await _http.PostAsJsonAsync("auth/login", new { email, password = pwd });
                var raw = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    string err = "Credenciales inválidas.";
                    try { var eNode = System.Text.Json.JsonDocument.Parse(raw).RootElement; err = eNode.GetProperty("error").GetString() ?? err; } catch { }
                    System.Windows.MessageBox.Show(err, "Error de acceso", MessageBoxButton.OK, MessageBoxImage.Error); SetBusy(false, err); return;
                }

                var auth = System.Text.Json.JsonSerializer.Deserialize<AuthResponseDto>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // A null body ends here; the finally block still re-enables the button.
                if (auth == null) return;

                // The first account is preselected when the list is not empty.
                if (auth.RequiresAccountSelection == true && auth.Accounts != null)
                {
                    _pendingTechUserId = auth.UserId ?? "";
                    CboTechAccounts.ItemsSource = auth.Accounts;
                    if (auth.Accounts.Count > 0) CboTechAccounts.SelectedIndex = 0;
                    ShowView(ViewTechSelect);
                    SetBusy(false, "Selecciona el cliente para asignar este equipo.");
                    return;
                }

                if (!string.IsNullOrEmpty(auth.EnrollmentToken))
                {
                    SetBusy(true, "Registrando equipo y sincronizando servicio 24/7 en tu cuenta Nexo...");
                    if (await EnrollWithTokenAsync(auth.EnrollmentToken, auth))
                    {
                        await CompleteAccountAndServicesOnboardingAsync();
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("La autenticación fue válida, pero no se pudo completar el enrolamiento del dispositivo.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                        SetBusy(false, "No se pudo completar el enrolamiento.");
                    }
                }
            }
            catch (Exception ex) { System.Windows.MessageBox.Show("Error de conexión: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); SetBusy(false, "Error de conexión."); }
            finally { BtnLoginSubmit.IsEnabled = true; }
        }

        private async void BtnTechConfirm_Click(object sender, RoutedEventArgs e)
        {
            // SelectedValue, converted to string, is sent as the accountId together with the
            // stored user id.
            if (CboTechAccounts.SelectedValue == null) { System.Windows.MessageBox.Show("Selecciona un cliente.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var accountId = CboTechAccounts.SelectedValue.ToString();

            BtnTechConfirm.IsEnabled = false;
            SetBusy(true, "Generando token y vinculando equipo al cliente...");
            try
            {
                // The generated token goes through the same enrollment and onboarding as a login
                // token. Every failure ends in the same warning below.
                var response = await _http.PostAsJsonAsync("auth/generate-token", new { userId = _pendingTechUserId, accountId });
                var raw = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) { System.Windows.MessageBox.Show("No se pudo generar el token de vinculación.", "Error", MessageBoxButton.OK, MessageBoxImage.Error); SetBusy(false, "No se pudo generar el token de vinculación."); return; }
                var auth = System.Text.Json.JsonSerializer.Deserialize<AuthResponseDto>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (auth != null && !string.IsNullOrEmpty(auth.EnrollmentToken))
                {
                    if (await EnrollWithTokenAsync(auth.EnrollmentToken, auth))
                    {
                        await CompleteAccountAndServicesOnboardingAsync();
                        return;
                    }
                }
                System.Windows.MessageBox.Show("No se pudo completar el enrolamiento del dispositivo en el cliente seleccionado.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                SetBusy(false, "No se pudo completar el enrolamiento.");
            }
            catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); SetBusy(false, "Error de conexión."); }
            finally { BtnTechConfirm.IsEnabled = true; }
        }

        private async void BtnRegisterSubmit_Click(object sender, RoutedEventArgs e)
        {
            // The account name is sent both as account and as company name, and createSelfDevice
            // is always true.
            var req = new
            {
                accountName = TxtRegAccountName.Text.Trim(),
                companyName = TxtRegAccountName.Text.Trim(),
                rfc = TxtRegRfc.Text.Trim(),
                name = TxtRegContact.Text.Trim(),
                phone = TxtRegPhone.Text.Trim(),
                email = TxtRegEmail.Text.Trim(),
                notes = "Registrado desde Nexo Monitor",
                password = TxtRegPassword.Password,
                createSelfDevice = true
            };

            // Account name, rfc, contact name and email are required, and the password needs at
            // least 8 characters; the phone is optional.
            if (string.IsNullOrWhiteSpace(req.accountName) || string.IsNullOrWhiteSpace(req.rfc) || 
                string.IsNullOrWhiteSpace(req.name) || string.IsNullOrWhiteSpace(req.email) || req.password.Length < 8)
            {
                System.Windows.MessageBox.Show("Completa todos los campos (la contraseña debe tener al menos 8 caracteres).", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning); return;
            }

            BtnRegisterSubmit.IsEnabled = false;
            SetBusy(true, "Creando tu cuenta en el Portal Nexo y registrando características del equipo...");

            try
            {
                var response = await _http.PostAsJsonAsync("auth/register", req);
                var raw = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    string err = "No se pudo completar el registro.";
                    try { var eNode = System.Text.Json.JsonDocument.Parse(raw).RootElement; err = eNode.GetProperty("error").GetString() ?? err; } catch { }
                    System.Windows.MessageBox.Show(err, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning); SetBusy(false, err); return;
                }

                var auth = System.Text.Json.JsonSerializer.Deserialize<AuthResponseDto>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (auth != null && !string.IsNullOrEmpty(auth.EnrollmentToken))
                {
                    // Fields missing from the register response are filled from the form, so
                    // enrollment stores them.
                    auth.AccountName ??= req.accountName;
                    auth.UserName ??= req.name;
                    auth.UserEmail ??= req.email;
                    auth.Phone ??= req.phone;
                    
                    // Onboarding runs only when enrollment succeeds; any other outcome falls
                    // through to the warning about the created account.
                    if (await EnrollWithTokenAsync(auth.EnrollmentToken, auth))
                    {
                        await CompleteAccountAndServicesOnboardingAsync();
                        return;
                    }
                }
                System.Windows.MessageBox.Show("La cuenta se creó, pero no se pudo completar el enrolamiento del dispositivo.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                SetBusy(false, "No se pudo completar el enrolamiento.");
            }
            catch (Exception ex) { System.Windows.MessageBox.Show("Error al registrar cuenta: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); SetBusy(false, "Error al registrar cuenta."); }
            finally { BtnRegisterSubmit.IsEnabled = true; }
        }
    }
}
