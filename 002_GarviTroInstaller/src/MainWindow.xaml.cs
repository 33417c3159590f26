using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace GarviTro.Installer
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            this.Loaded += MainWindow_Loaded;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var args = Environment.GetCommandLineArgs();
            if (args.Length > 1 && args[1].Equals("--uninstall", StringComparison.OrdinalIgnoreCase))
            {
                TxtHeaderTitle.Text = "Desinstalando GarviTro";
                ShowView(ViewProgress);
                PbInstall.IsIndeterminate = true;
                TxtStepTitle.Text = "Eliminando servicios y accesos...";
                TxtProgressStatus.Text = "Deteniendo servicio residente y limpiando archivos locales...";
                
                await InstallerLogic.UninstallAsync();
                
                MessageBox.Show("GarviTro se ha desinstalado correctamente.", "Desinstalación", MessageBoxButton.OK, MessageBoxImage.Information);
                Application.Current.Shutdown();
                return;
            }

            if (args.Length > 1 && args[1].Equals("--update", StringComparison.OrdinalIgnoreCase))
            {
                TxtHeaderTitle.Text = "Actualizando GarviTro";
                ShowView(ViewProgress);
                PbInstall.IsIndeterminate = true;
                TxtStepTitle.Text = "Aplicando actualización...";
                TxtProgressStatus.Text = "Actualizando binarios del Servicio 24/7 y Centro GarviTro...";

                await InstallerLogic.SilentUpdateAsync();
                
                Application.Current.Shutdown();
                return;
            }

            await RunDirectInstallAsync();
        }

        private void ShowView(FrameworkElement target)
        {
            ViewProgress.Visibility = Visibility.Collapsed;
            ViewSuccess.Visibility = Visibility.Collapsed;
            ViewError.Visibility = Visibility.Collapsed;
            target.Visibility = Visibility.Visible;
        }

        private async Task RunDirectInstallAsync()
        {
            ShowView(ViewProgress);
            PbInstall.IsIndeterminate = false;

            try
            {
                // Paso 1: RustDesk
                PbInstall.Value = 20;
                TxtStepTitle.Text = "Paso 1 de 3 · Soporte Remoto Seguro (RustDesk)";
                TxtProgressStatus.Text = "Verificando e instalando RustDesk preconfigurado con el Relay de Contoso...";
                await InstallerLogic.InstallRustDeskAsync();

                // Paso 2: Agente local y Centro GarviTro
                PbInstall.Value = 65;
                TxtStepTitle.Text = "Paso 2 de 3 · Servicio 24/7 y Centro GarviTro";
                TxtProgressStatus.Text = "Instalando servicio de monitoreo residente, utilerías y acceso directo en Escritorio...";
                await InstallerLogic.InstallGarviTroAgentAsync(true);

                // Paso 3: Lanzamiento automático
                PbInstall.Value = 100;
                TxtStepTitle.Text = "Paso 3 de 3 · Abriendo GarviTro";
                TxtProgressStatus.Text = "¡Instalación lista! Abriendo ventana de vinculación de cuenta y servicios...";
                ShowView(ViewSuccess);

                await Task.Delay(1400);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                TxtErrorMsg.Text = ex.Message;
                ShowView(ViewError);
            }
        }

        private async void BtnRetry_Click(object sender, RoutedEventArgs e)
        {
            await RunDirectInstallAsync();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
