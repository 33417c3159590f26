/*
 * Provides a dialog for writing a custom SQL report, test-running it and returning it to the
 * caller. The constructor stores SQL connection details plus an optional company and system
 * filter. Those values feed both the test run through SpecialReportsManager.ExecuteQueryAsync and
 * the report built on save. Variable buttons insert their Tag text at the caret. The query is only
 * validated by the test button; saving checks just that name and query are non-empty.
 * CreatedReport stays null unless Save passes that check, and DialogResult tells the caller which
 * button closed the window.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarviTro.Tray
{
    public partial class AddReportWindow : Window
    {
        private readonly string _sqlServer;
        private readonly string _sqlUser;
        private readonly string _sqlPassword;
        private readonly ContpaqiCompanyDto? _selectedCompany;
        private readonly string _selectedSystem;

        /// <summary>
        /// Set only in BtnSave_Click, after both name and query are non-blank; cancel or closing
        /// the window leaves it null.
        /// </summary>
        public SpecialReportDto? CreatedReport { get; private set; }

        public AddReportWindow(string sqlServer, string sqlUser, string sqlPassword, ContpaqiCompanyDto? selectedCompany = null, string? selectedSystem = null)
        {
            InitializeComponent();
            _sqlServer = sqlServer;
            _sqlUser = sqlUser;
            _sqlPassword = sqlPassword;
            _selectedCompany = selectedCompany;
            _selectedSystem = selectedSystem ?? "TODOS";

            // A company flagged IsGeneralPlaceholder is handled like no company here and in the
            // test label, which then names "master".
            if (_selectedCompany != null && !_selectedCompany.IsGeneralPlaceholder)
            {
                TxtTestStatus.Text = $"Empresa activa para pruebas: {_selectedCompany.CompanyName} (BD: {_selectedCompany.DatabaseName}).";
            }
        }

        private void BtnInsertVariable_Click(object sender, RoutedEventArgs e)
        {
            // Only Button senders with a string Tag act; the Tag text is exactly what gets
            // inserted, and other senders are ignored.
            if (sender is Button btn && btn.Tag is string variable)
            {
                int caretIndex = TxtSqlQuery.CaretIndex;
                TxtSqlQuery.Text = TxtSqlQuery.Text.Insert(caretIndex, variable);
                // The caret is moved past the inserted text, so consecutive inserts land in click
                // order. For example, caret 7 and a 4-character token leave the caret at 11.
                TxtSqlQuery.CaretIndex = caretIndex + variable.Length;
                TxtSqlQuery.Focus();
            }
        }

        private async void BtnTestQuery_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed text is what is tested, matching what Save stores.
            string sql = TxtSqlQuery.Text.Trim();

            if (string.IsNullOrWhiteSpace(sql))
            {
                MessageBox.Show("Escribe o pega una consulta SQL primero.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // targetDb only feeds the status messages; the query call receives the company object
            // itself, not this name.
            string targetDb = (_selectedCompany != null && !_selectedCompany.IsGeneralPlaceholder)
                ? _selectedCompany.DatabaseName
                : "master";

            TxtTestStatus.Text = $"Ejecutando prueba contra {_sqlServer} (BD: {targetDb})...";
            TxtTestStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0284C7"));

            try
            {
                // Any exception, whether from the connection or the SQL, lands in the catch and is
                // shown in red instead of propagating from this async void handler.
                DataTable dt = await SpecialReportsManager.ExecuteQueryAsync(_sqlServer, _sqlUser, _sqlPassword, sql, _selectedCompany, _selectedSystem);
                TxtTestStatus.Text = $"✅ Consulta válida en [{targetDb}]: devolvió {dt.Rows.Count} fila(s) y {dt.Columns.Count} columna(s).";
                TxtTestStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#047857"));
            }
            catch (Exception ex)
            {
                TxtTestStatus.Text = "❌ Error en la consulta SQL: " + ex.Message;
                TxtTestStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            string name = TxtReportName.Text.Trim();
            string sql = TxtSqlQuery.Text.Trim();
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(sql))
            {
                MessageBox.Show("El reporte necesita un nombre y una consulta SQL.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The Id is "local-" followed by 32 hex digits, because format "N" drops the dashes.
            // The description may be empty; only name and query are required.
            CreatedReport = new SpecialReportDto
            {
                Id = "local-" + Guid.NewGuid().ToString("N"),
                Name = name,
                Description = TxtReportDescription.Text.Trim(),
                SystemCategory = _selectedSystem,
                SqlQuery = sql,
                IsBuiltIn = false
            };
            // Setting DialogResult is only allowed when the window was opened with ShowDialog; WPF
            // throws otherwise.
            this.DialogResult = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
