/*
 * Drives a WPF window that attaches SQL Server databases from local .mdf files or .zip archives.
 * Files found by a folder scan, picked by hand, or matched against a company catalog table become
 * candidates in _availableItems. Queued candidates join _attachedAndPending, which also holds the
 * user databases the server reports as online. BtnExecuteAttach_Click runs CREATE DATABASE … FOR
 * ATTACH or FOR ATTACH_REBUILD_LOG for each pending item over one connection. It then reloads the
 * online list, so attached items drop out of the queue and failed ones stay queued for another
 * try. Each SQL call opens its own connection from BuildConnectionString, using the current
 * server, user and password fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace GarviTro.Tray;

public partial class SqlAttachWindow : Window
{
    /// <summary>
    /// Exposes the trimmed server and user text and the untrimmed password as they stand in the
    /// controls when read.
    /// </summary>
    public string SelectedServerInstance => CboSqlServer.Text.Trim();
    public string SelectedSqlUser => TxtSqlUser.Text.Trim();
    public string SelectedSqlPassword => TxtSqlPass.Password;

    /// <summary>
    /// Candidates on disk that are neither online nor queued; rebuilt on every scan.
    /// </summary>
    private readonly List<AttachCandidateItem> _availableItems = new();
    /// <summary>
    /// Mixes queued items (IsPending) with entries for databases already online
    /// (IsAlreadyAttached); lookups by name are case-insensitive.
    /// </summary>
    private readonly List<AttachCandidateItem> _attachedAndPending = new();
    /// <summary>
    /// Replaced as a whole on each successful connect; scans and queueing skip any name in it.
    /// </summary>
    private HashSet<string> _onlineDatabases = new(StringComparer.OrdinalIgnoreCase);

    public SqlAttachWindow(string initialServer, string initialUser, string initialPassword)
    {
        InitializeComponent();

        // A blank server falls back to the named instance and a blank user to "sa"; a null
        // password becomes empty, which later selects Windows authentication.
        CboSqlServer.Text = string.IsNullOrWhiteSpace(initialServer) ? "localhost\\COMPAC" : initialServer;
        TxtSqlUser.Text = string.IsNullOrWhiteSpace(initialUser) ? "sa" : initialUser;
        TxtSqlPass.Password = initialPassword ?? "";

        // The default company folder is used only when the current text is not an existing folder
        // and the default exists.
        if (!Directory.Exists(TxtFolderPath.Text))
        {
            string defaultDir = @"C:\Compacw\Empresas";
            if (Directory.Exists(defaultDir)) TxtFolderPath.Text = defaultDir;
        }

        // On load, the folder is scanned first so the list fills even if the server is down; the
        // silent connect then reports failure only in the status line.
        Loaded += async (_, _) =>
        {
            RefreshLocalFiles();
            if (!string.IsNullOrWhiteSpace(CboSqlServer.Text))
            {
                await ConnectAndLoadDatabasesAsync(silentError: true);
            }
        };
    }

    private void ChkAttachLdf_Changed(object sender, RoutedEventArgs e)
    {
        // Returns early while either checkbox is still null, so the handler does nothing until
        // both controls exist.
        if (ChkRebuildLog == null || ChkAttachLdf == null) return;
        // Attaching the existing log and rebuilding it exclude each other, so checking one clears
        // the other.
        if (ChkAttachLdf.IsChecked == true) ChkRebuildLog.IsChecked = false;
    }

    private void ChkRebuildLog_Changed(object sender, RoutedEventArgs e)
    {
        if (ChkRebuildLog == null || ChkAttachLdf == null) return;
        if (ChkRebuildLog.IsChecked == true) ChkAttachLdf.IsChecked = false;
    }

    private string BuildConnectionString()
    {
        var csb = new SqlConnectionStringBuilder
        {
            DataSource = CboSqlServer.Text.Trim(),
            InitialCatalog = "master",
            TrustServerCertificate = true,
            Encrypt = false,
            ConnectTimeout = 10
        };

        // An empty password switches to Windows integrated security and ignores the user field;
        // otherwise SQL login is used with "sa" when the user box is blank.
        if (string.IsNullOrWhiteSpace(TxtSqlPass.Password))
        {
            csb.IntegratedSecurity = true;
        }
        else
        {
            csb.IntegratedSecurity = false;
            csb.UserID = string.IsNullOrWhiteSpace(TxtSqlUser.Text) ? "sa" : TxtSqlUser.Text.Trim();
            csb.Password = TxtSqlPass.Password;
        }

        return csb.ConnectionString;
    }

    // ─────────────────────────────────────────────────────────────────────
    // BROWSE LOCAL FOLDERS & FILES
    // ─────────────────────────────────────────────────────────────────────
    private void BtnBrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Selecciona la carpeta con bases de datos .mdf o respaldos .zip"
        };
        if (Directory.Exists(TxtFolderPath.Text)) dialog.InitialDirectory = TxtFolderPath.Text;
        if (dialog.ShowDialog(this) == true)
        {
            TxtFolderPath.Text = dialog.FolderName;
            RefreshLocalFiles();
        }
    }

    private void BtnBrowseFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Selecciona archivo(s) .mdf o .zip",
            Filter = "Bases SQL o Respaldos ZIP (*.mdf;*.zip)|*.mdf;*.zip|Todos los archivos (*.*)|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) == true && dialog.FileNames.Length > 0)
        {
            // The folder box follows the first picked file's directory, but only the picked files
            // are listed, not the rest of that folder.
            TxtFolderPath.Text = Path.GetDirectoryName(dialog.FileNames[0]) ?? TxtFolderPath.Text;
            RefreshLocalFiles(dialog.FileNames);
        }
    }

    private void BtnRefreshFiles_Click(object sender, RoutedEventArgs e) => RefreshLocalFiles();

    private void RefreshLocalFiles(string[]? explicitFiles = null)
    {
        // The list is cleared before the try, so a scan error leaves it empty rather than stale.
        _availableItems.Clear();
        try
        {
            IEnumerable<string> files = Array.Empty<string>();
            // Explicitly picked files skip the extension filter and the 500-file cap; any other
            // extension is treated as an .mdf candidate.
            if (explicitFiles is { Length: > 0 })
            {
                files = explicitFiles;
            }
            else if (Directory.Exists(TxtFolderPath.Text))
            {
                // The scan is recursive, skips subfolders that can't be read and stops after the
                // first 500 .mdf or .zip files, which limits the cost of large folder trees.
                files = Directory.EnumerateFiles(TxtFolderPath.Text, "*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                    .Where(f => f.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    .Take(500)
                    .ToList();
            }

            // A file named after a system database is never offered, whatever folder it sits in.
            var systemDbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "master", "model", "msdb", "tempdb"
            };

            foreach (var f in files)
            {
                // The database name is the file name without extension, so "D:\Data\Co1.zip" and
                // "D:\Data\Co1.mdf" both become Co1.
                string dbName = Path.GetFileNameWithoutExtension(f);
                if (systemDbs.Contains(dbName)) continue;
                if (_onlineDatabases.Contains(dbName)) continue; // Ya conectada
                if (_attachedAndPending.Any(p => p.DbName.Equals(dbName, StringComparison.OrdinalIgnoreCase))) continue; // Ya pendiente

                _availableItems.Add(new AttachCandidateItem
                {
                    DbName = dbName,
                    SourcePath = f,
                    IsZip = f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                });
            }

            BindLists();
            TxtStatus.Text = $"Se encontraron {_availableItems.Count} archivo(s) disponibles para adjuntar.";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "Error al explorar carpeta: " + ex.Message;
        }
    }

    private void BindLists()
    {
        // The lists are plain List objects that raise no change notifications, so each list is
        // rebound to a fresh sorted copy.
        LstAvailable.ItemsSource = null;
        LstAvailable.ItemsSource = _availableItems.OrderBy(x => x.DbName).ToList();
        TxtAvailableHeader.Text = $"Archivos Disponibles ({_availableItems.Count})";

        LstAttachedAndPending.ItemsSource = null;
        // Pending items sort first (true before false), then by name.
        LstAttachedAndPending.ItemsSource = _attachedAndPending.OrderByDescending(x => x.IsPending).ThenBy(x => x.DbName).ToList();

        int pCount = _attachedAndPending.Count(x => x.IsPending);
        // The header counts online databases from the server set, not from list entries.
        TxtAttachedHeader.Text = $"Bases en SQL Server ({_onlineDatabases.Count}) · Pendientes ({pCount})";
    }

    // ─────────────────────────────────────────────────────────────────────
    // CONNECT & LOAD ONLINE DATABASES
    // ─────────────────────────────────────────────────────────────────────
    private async void BtnConnectSql_Click(object sender, RoutedEventArgs e)
    {
        await ConnectAndLoadDatabasesAsync(silentError: false);
    }

    private async Task ConnectAndLoadDatabasesAsync(bool silentError)
    {
        TxtStatus.Text = "Conectando a " + CboSqlServer.Text + "...";
        try
        {
            await using var conn = new SqlConnection(BuildConnectionString());
            await conn.OpenAsync();

            var online = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // database_id > 4 excludes the four system databases, so only user databases are
            // loaded.
            await using var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE database_id > 4 ORDER BY name;", conn);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                online.Add(reader.GetString(0));
            }

            // The set is replaced only after a full read; a failed connect keeps the previous set
            // and lists.
            _onlineDatabases = online;

            // Sincronizar estado Pendiente vs Online
            var remainingPending = _attachedAndPending.Where(x => x.IsPending && !_onlineDatabases.Contains(x.DbName)).ToList();
            _attachedAndPending.Clear();
            _attachedAndPending.AddRange(remainingPending);

            foreach (var name in _onlineDatabases)
            {
                _attachedAndPending.Add(new AttachCandidateItem { DbName = name, IsAlreadyAttached = true });
            }

            // Rescans the folder so newly online databases leave the available list.
            RefreshLocalFiles();
            TxtStatus.Text = $"✅ Conectado a {CboSqlServer.Text}. {_onlineDatabases.Count} base(s) de usuario detectadas.";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "⚠️ No se pudo conectar a SQL Server: " + ex.Message;
            if (!silentError) MessageBox.Show("No fue posible conectar a " + CboSqlServer.Text + ":\n\n" + ex.Message, "Error SQL Server", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ─────────────────────────────────────────────────────────────────────
    // QUEUE ITEMS
    // ─────────────────────────────────────────────────────────────────────
    private void BtnQueueSelected_Click(object sender, RoutedEventArgs e)
    {
        // Only items selected in the available list are moved; an empty selection changes nothing.
        var sel = LstAvailable.SelectedItems.Cast<AttachCandidateItem>().ToList();
        if (sel.Count == 0) return;

        foreach (var item in sel)
        {
            _availableItems.Remove(item);
            item.IsPending = true;
            // If an entry with the same name is already queued or online, the item is still
            // removed from the available list but not queued again, so a second file with the same
            // name in another subfolder leaves both lists.
            if (!_attachedAndPending.Any(x => x.DbName.Equals(item.DbName, StringComparison.OrdinalIgnoreCase)))
            {
                _attachedAndPending.Add(item);
            }
        }
        BindLists();
    }

    private void BtnQueueAll_Click(object sender, RoutedEventArgs e)
    {
        if (_availableItems.Count == 0) return;
        // Iterates a copy because the loop removes items from _availableItems.
        foreach (var item in _availableItems.ToList())
        {
            _availableItems.Remove(item);
            item.IsPending = true;
            if (!_attachedAndPending.Any(x => x.DbName.Equals(item.DbName, StringComparison.OrdinalIgnoreCase)))
            {
                _attachedAndPending.Add(item);
            }
        }
        BindLists();
    }

    private void BtnRemovePending_Click(object sender, RoutedEventArgs e)
    {
        // Entries for databases already online are ignored; only pending ones go back to the
        // available list.
        var sel = LstAttachedAndPending.SelectedItems.Cast<AttachCandidateItem>().Where(x => x.IsPending).ToList();
        if (sel.Count == 0) return;

        foreach (var item in sel)
        {
            _attachedAndPending.Remove(item);
            item.IsPending = false;
            _availableItems.Add(item);
        }
        BindLists();
    }

    // ─────────────────────────────────────────────────────────────────────
    // SMART AUTO-DETECTION (GeneralesSQL / nomGenerales CATALOGS)
    // ─────────────────────────────────────────────────────────────────────
    private async void BtnAutoContabilidad_Click(object sender, RoutedEventArgs e)
    {
        await DetectMissingContpaqiDatabasesAsync(isNominas: false);
    }

    private async void BtnAutoNominas_Click(object sender, RoutedEventArgs e)
    {
        await DetectMissingContpaqiDatabasesAsync(isNominas: true);
    }

    private async Task DetectMissingContpaqiDatabasesAsync(bool isNominas)
    {
        try
        {
            await using var conn = new SqlConnection(BuildConnectionString());
            await conn.OpenAsync();

            string catalogDb = isNominas ? "nomGenerales" : "GeneralesSQL";
            // catalogDb comes only from the two fixed names above, so the interpolated literal is
            // one of those two values.
            string checkSql = $"SELECT COUNT(*) FROM sys.databases WHERE name = '{catalogDb}'";
            await using (var cmdCheck = new SqlCommand(checkSql, conn))
            {
                int exists = Convert.ToInt32(await cmdCheck.ExecuteScalarAsync());
                if (exists == 0)
                {
                    MessageBox.Show($"La base maestra '{catalogDb}' aún no está adjunta en esta instancia. Adjúntala primero desde la lista de archivos.", "Catálogo No Encontrado", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }

            // Read before the catalog query so the instance's data folder can join the search
            // folders.
            string defaultSqlPath = await GetSqlDefaultDataPathAsync(conn);
            var companyNamesFromCatalog = new List<string>();

            string queryCatalog = isNominas
                ? "SELECT RutaEmpresa FROM [nomGenerales].[dbo].[NOM10000] WHERE RutaEmpresa IS NOT NULL"
                : "SELECT aliasBDD FROM [GeneralesSQL].[dbo].[listaempresas] WHERE aliasBDD IS NOT NULL";

            await using (var cmdQuery = new SqlCommand(queryCatalog, conn))
            await using (var reader = await cmdQuery.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    // For payroll the catalog column RutaEmpresa is read; as in the reports'
                    // company list, its last folder is the database name searched for as
                    // "<value>.mdf" (a value without a slash is the name itself).
                    string val = reader[0]?.ToString()?.Trim().TrimEnd('\\', '/') ?? "";
                    // Example: "D:\Data\Co1\" is trimmed to "D:\Data\Co1", the last separator is
                    // at index 7, and the substring from index 8 is "Co1". With no separator both
                    // LastIndexOf calls give -1, so the substring starts at 0.
                    val = val.Substring(Math.Max(val.LastIndexOf('\\'), val.LastIndexOf('/')) + 1).Trim();
                    if (!string.IsNullOrWhiteSpace(val)) companyNamesFromCatalog.Add(val);
                }
            }

            // Folder order sets priority: the chosen folder, then the instance data path, then the
            // two fixed company folders; Distinct drops duplicates, and the first folder with a
            // match wins.
            var searchFolders = new List<string>();
            if (Directory.Exists(TxtFolderPath.Text)) searchFolders.Add(TxtFolderPath.Text);
            if (!string.IsNullOrWhiteSpace(defaultSqlPath) && Directory.Exists(defaultSqlPath)) searchFolders.Add(defaultSqlPath);
            if (Directory.Exists(@"C:\Compac\Empresas")) searchFolders.Add(@"C:\Compac\Empresas");
            if (Directory.Exists(@"C:\Compacw\Empresas")) searchFolders.Add(@"C:\Compacw\Empresas");

            int addedCount = 0;
            // Names repeated in the catalog are handled once; names already online or queued are
            // skipped before any disk search.
            foreach (string dbName in companyNamesFromCatalog.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (_onlineDatabases.Contains(dbName)) continue; // Ya adjunta online
                if (_attachedAndPending.Any(x => x.DbName.Equals(dbName, StringComparison.OrdinalIgnoreCase))) continue; // Ya pendiente

                string? foundPath = null;
                foreach (string folder in searchFolders.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Searches for the exact file name "<dbName>.mdf" through all subfolders.
                        // Subfolders that can't be read are skipped; any other error in one
                        // folder moves on to the next folder.
                        foundPath = Directory.EnumerateFiles(folder, $"{dbName}.mdf", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }).FirstOrDefault();
                        if (foundPath != null) break;
                    }
                    catch { /* Ignora accesos denegados o carpetas LIMITADAS */ }
                }

                if (foundPath != null)
                {
                    // A matching scanned candidate is removed from the available list so the same
                    // database is not listed twice.
                    _availableItems.RemoveAll(x => x.DbName.Equals(dbName, StringComparison.OrdinalIgnoreCase));
                    // The new item records the found .mdf path as its source.
                    _attachedAndPending.Add(new AttachCandidateItem { DbName = dbName, SourcePath = foundPath, IsPending = true });
                    addedCount++;
                }
            }

            BindLists();

            // A zero count covers both cases, all companies attached and no .mdf found, without
            // telling them apart.
            string msg = addedCount > 0
                ? $"Se agregaron {addedCount} base(s) faltantes de {(isNominas ? "CONTPAQi Nóminas" : "CONTPAQi Contabilidad/Bancos")} a la cola [PENDIENTE]. Haz clic en '▶️ Adjuntar Pendientes' para completarlas."
                : $"Todas las empresas registradas en {catalogDb} ya están adjuntas o no se encontraron archivos .mdf pendientes.";

            MessageBox.Show(msg, "Detección CONTPAQi", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error al consultar catálogo CONTPAQi: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns the server's default data path only if it is an existing folder on this machine; a
    /// null result, a missing folder or any error falls back to the fixed company path without
    /// checking that it exists.
    /// </summary>
    private static async Task<string> GetSqlDefaultDataPathAsync(SqlConnection conn)
    {
        try
        {
            await using var cmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS NVARCHAR(400));", conn);
            string? p = (await cmd.ExecuteScalarAsync())?.ToString();
            if (!string.IsNullOrWhiteSpace(p) && Directory.Exists(p)) return p;
        }
        catch { /* fallback */ }
        return @"C:\Compac\Empresas";
    }

    // ─────────────────────────────────────────────────────────────────────
    // EXECUTE CREATE DATABASE (FOR ATTACH / FOR ATTACH_REBUILD_LOG)
    // ─────────────────────────────────────────────────────────────────────
    private async void BtnExecuteAttach_Click(object sender, RoutedEventArgs e)
    {
        // A snapshot of pending items, so the reload at the end can rebuild _attachedAndPending
        // without affecting the loop.
        var pending = _attachedAndPending.Where(x => x.IsPending).ToList();
        if (pending.Count == 0)
        {
            MessageBox.Show("Agrega al menos una base de datos a la lista de [PENDIENTE] antes de continuar.", "Sin Pendientes", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Disabled during the run so a second click cannot start an overlapping attach; the
        // finally block re-enables it on every path.
        BtnExecuteAttach.IsEnabled = false;
        int okCount = 0;
        var errors = new List<string>();

        try
        {
            await using var conn = new SqlConnection(BuildConnectionString());
            await conn.OpenAsync();

            // The local folder check runs on this machine, so the data path is used for extraction
            // only when it exists here.
            string defaultDataDir = await GetSqlDefaultDataPathAsync(conn);

            foreach (var item in pending)
            {
                TxtStatus.Text = $"Adjuntando {item.DbName}...";

                try
                {
                    string mdfPath = item.SourcePath;

                    // ── 1. DESCOMPRESIÓN AUTOMÁTICA DE ZIP ──
                    if (item.IsZip)
                    {
                        // Each archive extracts into a subfolder named after the database under
                        // the data path, overwriting files left by an earlier run.
                        string extractDir = Path.Combine(defaultDataDir, item.DbName);
                        Directory.CreateDirectory(extractDir);

                        System.IO.Compression.ZipFile.ExtractToDirectory(item.SourcePath, extractDir, overwriteFiles: true);

                        // Searches all extracted subfolders and takes the first .mdf found; an
                        // archive without one fails only this item.
                        string? found = Directory.EnumerateFiles(extractDir, "*.mdf", SearchOption.AllDirectories).FirstOrDefault();
                        if (string.IsNullOrWhiteSpace(found))
                        {
                            throw new FileNotFoundException($"El archivo ZIP '{Path.GetFileName(item.SourcePath)}' no contiene ningún archivo .mdf.");
                        }
                        mdfPath = found;
                    }

                    // ── 2. RESOLUCIÓN DE ARCHIVOS .MDF Y .LDF ──
                    string sourceDir = Path.GetDirectoryName(mdfPath) ?? defaultDataDir;
                    string sourceBaseName = Path.GetFileNameWithoutExtension(mdfPath);

                    // The log is looked for beside the .mdf, first as "<name>_log.ldf" and then as
                    // "<name>.ldf". Example: for D:\Data\Co1.mdf it tries D:\Data\Co1_log.ldf,
                    // then D:\Data\Co1.ldf.
                    string ldfPath = Path.Combine(sourceDir, sourceBaseName + "_log.ldf");
                    if (!File.Exists(ldfPath))
                    {
                        ldfPath = Path.Combine(sourceDir, sourceBaseName + ".ldf");
                    }

                    // The database name keeps its brackets by doubling any "]", and the paths stay
                    // inside the N'...' literals by doubling any single quote.
                    string safeDbName = item.DbName.Replace("]", "]]");
                    string safeMdfPath = mdfPath.Replace("'", "''");
                    string sqlAttach;

                    // The log is rebuilt unless attaching the log is checked, rebuilding is
                    // unchecked and the .ldf file exists; only then are both files attached.
                    if (ChkRebuildLog.IsChecked == true || ChkAttachLdf.IsChecked != true || !File.Exists(ldfPath))
                    {
                        sqlAttach = $"CREATE DATABASE [{safeDbName}] ON (FILENAME = N'{safeMdfPath}') FOR ATTACH_REBUILD_LOG;";
                    }
                    else
                    {
                        string safeLdfPath = ldfPath.Replace("'", "''");
                        sqlAttach = $"CREATE DATABASE [{safeDbName}] ON (FILENAME = N'{safeMdfPath}'), (FILENAME = N'{safeLdfPath}') FOR ATTACH;";
                    }

                    // Each attach may take up to 180 seconds before the command times out.
                    await using var cmdAttach = new SqlCommand(sqlAttach, conn) { CommandTimeout = 180 };
                    await cmdAttach.ExecuteNonQueryAsync();
                    okCount++;
                }
                catch (Exception exAttach)
                {
                    // A failing item is recorded and the loop goes on, so one bad file does not
                    // stop the rest.
                    errors.Add($"• {item.DbName}: {exAttach.Message}");
                }
            }

            // Recargar estatus online
            await ConnectAndLoadDatabasesAsync(silentError: true);

            string report = $"Proceso finalizado: {okCount} de {pending.Count} base(s) adjuntadas correctamente.";
            if (errors.Count > 0)
                report += "\n\nDetalles de errores:\n" + string.Join("\n", errors.Take(8));

            TxtStatus.Text = $"✅ {okCount} base(s) adjuntadas.";
            MessageBox.Show(report, "Resultado de Adjuntar Bases SQL", MessageBoxButton.OK, errors.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            // Reached when the connection cannot be opened or reading the data path fails; no item
            // has been tried in that case.
            MessageBox.Show("Error de conexión a SQL Server: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnExecuteAttach.IsEnabled = true;
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Returns true as the dialog result whether or not anything was attached.
        DialogResult = true;
        Close();
    }
}
