/*
 * Defines and runs SQL Server audit reports over several accounting and payroll catalogs, then
 * writes the resulting tables to CSV or to a hand-built PDF. A caller typically builds connection
 * strings with BuildConnectionString, lists the available company databases with
 * LoadContpaqiCompaniesAsync, and runs a report through ExecuteQueryAsync. ExecuteQueryAsync first
 * rewrites placeholder tokens with ApplyReportVariables, then connects to the chosen company
 * database and loads the result into a DataTable. ExportToCsv or ExportToPdf then render that
 * table, and both add FooterLegend at the bottom. No state is shared between calls apart from the
 * constants.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace GarviTro.Tray;

/// <summary>
/// Stateless static helper. Each method takes everything it needs as arguments and opens and
/// disposes its own connections and streams.
/// </summary>
public static class SpecialReportsManager
{
    /// <summary>
    /// Printed as the last CSV line and as the footer text on every PDF page.
    /// </summary>
    public const string FooterLegend = "Generado con GarviTro Reportes";

    /// <summary>
    /// Built-in audit batch. It creates a temp table, fills it from up to three source catalogs,
    /// then returns it sorted by system and user. Each source is added only when its user table
    /// exists. The insert sits inside EXEC, so names are resolved at run time and the batch still
    /// runs when a database is absent. That is also why every quote inside is doubled. Each source
    /// adds at most 1000 rows. Dates that fail TRY_CAST or fall outside the checked year ranges are
    /// shown as "no date". Password rotation is inferred only from whether the history columns are
    /// empty.
    /// </summary>
    public const string DefaultContpaqiUsersAuditSql = @"SET NOCOUNT ON;

IF OBJECT_ID('tempdb..#AuditoriaUsuariosContpaqi') IS NOT NULL
    DROP TABLE #AuditoriaUsuariosContpaqi;

CREATE TABLE #AuditoriaUsuariosContpaqi (
    [Sistema] NVARCHAR(100),
    [Usuario] NVARCHAR(100),
    [Nombre] NVARCHAR(250),
    [Perfil] NVARCHAR(200),
    [Estatus Cuenta] NVARCHAR(60),
    [Fecha Alta] NVARCHAR(30),
    [Dias Desde Alta] INT,
    [Expira Cuenta o Clave] NVARCHAR(20),
    [Fecha Vencimiento] NVARCHAR(30),
    [Vigencia Clave] NVARCHAR(120),
    [Antiguedad y Rotacion Password] NVARCHAR(250)
);

-- 1. CONTPAQi Comercial (RepositorioAdminPAQ)
IF OBJECT_ID('[RepositorioAdminPAQ].[dbo].[CAC10000]') IS NOT NULL
BEGIN
    EXEC(N'
        INSERT INTO #AuditoriaUsuariosContpaqi (
            [Sistema], [Usuario], [Nombre], [Perfil], [Estatus Cuenta],
            [Fecha Alta], [Dias Desde Alta], [Expira Cuenta o Clave],
            [Fecha Vencimiento], [Vigencia Clave], [Antiguedad y Rotacion Password]
        )
        SELECT TOP (1000)
            N''CONTPAQi Comercial'' AS [Sistema],
            ISNULL(LTRIM(RTRIM(CAST(u.[CLAVE] AS NVARCHAR(100)))), N'''') AS [Usuario],
            ISNULL(LTRIM(RTRIM(CAST(u.[NOMBRE] AS NVARCHAR(250)))), N'''') AS [Nombre],
            ISNULL(
                NULLIF(LTRIM(RTRIM(ISNULL(CAST(p.[PERFIL] AS NVARCHAR(100)), N'''') +
                    CASE WHEN LTRIM(RTRIM(ISNULL(CAST(p.[DESCRIPCION] AS NVARCHAR(100)), N''''))) <> N''''
                         THEN N'' - '' + LTRIM(RTRIM(CAST(p.[DESCRIPCION] AS NVARCHAR(100))))
                         ELSE N'''' END)), N''''),
                N''Nivel '' + CAST(ISNULL(u.[NIVEL], 0) AS NVARCHAR(20))
            ) AS [Perfil],
            CASE
                WHEN TRY_CAST(u.[FECHAVENCIMIENTO] AS DATETIME) IS NOT NULL
                     AND YEAR(TRY_CAST(u.[FECHAVENCIMIENTO] AS DATETIME)) BETWEEN 1905 AND 2098
                     AND TRY_CAST(u.[FECHAVENCIMIENTO] AS DATETIME) < GETDATE()
                THEN N''Vencido''
                ELSE N''Activo''
            END AS [Estatus Cuenta],
            CASE
                WHEN TRY_CAST(u.[FECHAALTA] AS DATETIME) IS NOT NULL AND YEAR(TRY_CAST(u.[FECHAALTA] AS DATETIME)) > 1901
                THEN CONVERT(NVARCHAR(10), TRY_CAST(u.[FECHAALTA] AS DATETIME), 120)
                ELSE N''Sin registro''
            END AS [Fecha Alta],
            CASE
                WHEN TRY_CAST(u.[FECHAALTA] AS DATETIME) IS NOT NULL AND YEAR(TRY_CAST(u.[FECHAALTA] AS DATETIME)) > 1901
                THEN DATEDIFF(DAY, TRY_CAST(u.[FECHAALTA] AS DATETIME), GETDATE())
                ELSE 0
            END AS [Dias Desde Alta],
            CASE
                WHEN TRY_CAST(u.[FECHAVENCIMIENTO] AS DATETIME) IS NOT NULL
                     AND YEAR(TRY_CAST(u.[FECHAVENCIMIENTO] AS DATETIME)) BETWEEN 1905 AND 2098
                THEN N''Si''
                ELSE N''No''
            END AS [Expira Cuenta o Clave],
            CASE
                WHEN TRY_CAST(u.[FECHAVENCIMIENTO] AS DATETIME) IS NOT NULL
                     AND YEAR(TRY_CAST(u.[FECHAVENCIMIENTO] AS DATETIME)) BETWEEN 1905 AND 2098
                THEN CONVERT(NVARCHAR(10), TRY_CAST(u.[FECHAVENCIMIENTO] AS DATETIME), 120)
                ELSE N''No expira''
            END AS [Fecha Vencimiento],
            CASE
                WHEN TRY_CAST(u.[FECHAVENCIMIENTO] AS DATETIME) IS NOT NULL
                     AND YEAR(TRY_CAST(u.[FECHAVENCIMIENTO] AS DATETIME)) BETWEEN 1905 AND 2098
                THEN
                    CASE
                        WHEN DATEDIFF(DAY, GETDATE(), TRY_CAST(u.[FECHAVENCIMIENTO] AS DATETIME)) < 0
                        THEN N''Vencio hace '' + CAST(ABS(DATEDIFF(DAY, GETDATE(), TRY_CAST(u.[FECHAVENCIMIENTO] AS DATETIME))) AS NVARCHAR(20)) + N'' dias''
                        ELSE N''Vence en '' + CAST(DATEDIFF(DAY, GETDATE(), TRY_CAST(u.[FECHAVENCIMIENTO] AS DATETIME)) AS NVARCHAR(20)) + N'' dias''
                    END
                ELSE N''Permanente''
            END AS [Vigencia Clave],
            CASE
                WHEN LTRIM(RTRIM(ISNULL(CAST(u.[OLDPASSWORD1] AS NVARCHAR(200)), N''''))) = N''''
                     AND LTRIM(RTRIM(ISNULL(CAST(u.[OLDPASSWORD2] AS NVARCHAR(200)), N''''))) = N''''
                THEN N''Misma clave desde alta ('' +
                     CAST(ISNULL(DATEDIFF(DAY, NULLIF(TRY_CAST(u.[FECHAALTA] AS DATETIME), ''1899-12-30''), GETDATE()), 0) AS NVARCHAR(20)) + N'' dias)''
                WHEN LTRIM(RTRIM(ISNULL(CAST(u.[OLDPASSWORD2] AS NVARCHAR(200)), N''''))) = N''''
                THEN N''1 cambio previo de clave registrado''
                ELSE N''2+ cambios previos de clave registrados''
            END AS [Antiguedad y Rotacion Password]
        FROM [RepositorioAdminPAQ].[dbo].[CAC10000] u
        OUTER APPLY (
            SELECT TOP (1) c.[PERFIL], c.[DESCRIPCION]
            FROM [RepositorioAdminPAQ].[dbo].[CAC30000] c
            WHERE c.[IDPERFIL] = u.[NIVEL]
              AND (c.[IDSISTEMA] = u.[IDSISTEMA] OR c.[IDSISTEMA] IS NULL)
        ) p
    ');
END;

-- 2. CONTPAQi Nominas (nomGenerales)
IF OBJECT_ID('[nomGenerales].[dbo].[CAC10000]') IS NOT NULL
BEGIN
    EXEC(N'
        INSERT INTO #AuditoriaUsuariosContpaqi (
            [Sistema], [Usuario], [Nombre], [Perfil], [Estatus Cuenta],
            [Fecha Alta], [Dias Desde Alta], [Expira Cuenta o Clave],
            [Fecha Vencimiento], [Vigencia Clave], [Antiguedad y Rotacion Password]
        )
        SELECT TOP (1000)
            N''CONTPAQi Nominas'' AS [Sistema],
            ISNULL(LTRIM(RTRIM(CAST(u.[Clave] AS NVARCHAR(100)))), N'''') AS [Usuario],
            ISNULL(LTRIM(RTRIM(CAST(u.[Nombre] AS NVARCHAR(250)))), N'''') AS [Nombre],
            ISNULL(
                NULLIF(LTRIM(RTRIM(ISNULL(CAST(p.[Perfil] AS NVARCHAR(100)), N'''') +
                    CASE WHEN LTRIM(RTRIM(ISNULL(CAST(p.[Descripcion] AS NVARCHAR(100)), N''''))) <> N''''
                         THEN N'' - '' + LTRIM(RTRIM(CAST(p.[Descripcion] AS NVARCHAR(100))))
                         ELSE N'''' END)), N''''),
                N''Nivel '' + CAST(ISNULL(u.[Nivel], 0) AS NVARCHAR(20))
            ) AS [Perfil],
            CASE
                WHEN TRY_CAST(u.[FechaVencimiento] AS DATETIME) IS NOT NULL
                     AND YEAR(TRY_CAST(u.[FechaVencimiento] AS DATETIME)) BETWEEN 1905 AND 2098
                     AND TRY_CAST(u.[FechaVencimiento] AS DATETIME) < GETDATE()
                THEN N''Vencido''
                ELSE N''Activo''
            END AS [Estatus Cuenta],
            CASE
                WHEN TRY_CAST(u.[FechaAlta] AS DATETIME) IS NOT NULL AND YEAR(TRY_CAST(u.[FechaAlta] AS DATETIME)) > 1901
                THEN CONVERT(NVARCHAR(10), TRY_CAST(u.[FechaAlta] AS DATETIME), 120)
                ELSE N''Sin registro''
            END AS [Fecha Alta],
            CASE
                WHEN TRY_CAST(u.[FechaAlta] AS DATETIME) IS NOT NULL AND YEAR(TRY_CAST(u.[FechaAlta] AS DATETIME)) > 1901
                THEN DATEDIFF(DAY, TRY_CAST(u.[FechaAlta] AS DATETIME), GETDATE())
                ELSE 0
            END AS [Dias Desde Alta],
            CASE
                WHEN TRY_CAST(u.[FechaVencimiento] AS DATETIME) IS NOT NULL
                     AND YEAR(TRY_CAST(u.[FechaVencimiento] AS DATETIME)) BETWEEN 1905 AND 2098
                THEN N''Si''
                ELSE N''No''
            END AS [Expira Cuenta o Clave],
            CASE
                WHEN TRY_CAST(u.[FechaVencimiento] AS DATETIME) IS NOT NULL
                     AND YEAR(TRY_CAST(u.[FechaVencimiento] AS DATETIME)) BETWEEN 1905 AND 2098
                THEN CONVERT(NVARCHAR(10), TRY_CAST(u.[FechaVencimiento] AS DATETIME), 120)
                ELSE N''No expira''
            END AS [Fecha Vencimiento],
            CASE
                WHEN TRY_CAST(u.[FechaVencimiento] AS DATETIME) IS NOT NULL
                     AND YEAR(TRY_CAST(u.[FechaVencimiento] AS DATETIME)) BETWEEN 1905 AND 2098
                THEN
                    CASE
                        WHEN DATEDIFF(DAY, GETDATE(), TRY_CAST(u.[FechaVencimiento] AS DATETIME)) < 0
                        THEN N''Vencio hace '' + CAST(ABS(DATEDIFF(DAY, GETDATE(), TRY_CAST(u.[FechaVencimiento] AS DATETIME))) AS NVARCHAR(20)) + N'' dias''
                        ELSE N''Vence en '' + CAST(DATEDIFF(DAY, GETDATE(), TRY_CAST(u.[FechaVencimiento] AS DATETIME)) AS NVARCHAR(20)) + N'' dias''
                    END
                ELSE N''Permanente''
            END AS [Vigencia Clave],
            CASE
                WHEN LTRIM(RTRIM(ISNULL(CAST(u.[password0] AS NVARCHAR(200)), N''''))) = N''''
                     AND LTRIM(RTRIM(ISNULL(CAST(u.[password1] AS NVARCHAR(200)), N''''))) = N''''
                THEN N''Misma clave desde alta ('' +
                     CAST(ISNULL(DATEDIFF(DAY, NULLIF(TRY_CAST(u.[FechaAlta] AS DATETIME), ''1899-12-30''), GETDATE()), 0) AS NVARCHAR(20)) + N'' dias)''
                ELSE N''Con historial de rotacion (password0..3)''
            END AS [Antiguedad y Rotacion Password]
        FROM [nomGenerales].[dbo].[CAC10000] u
        OUTER APPLY (
            SELECT TOP (1) c.[Perfil], c.[Descripcion]
            FROM [nomGenerales].[dbo].[CAC30000] c
            WHERE CAST(c.[Perfil] AS NVARCHAR(50)) = CAST(u.[Nivel] AS NVARCHAR(50))
              AND (c.[IdSistema] = u.[IdSistema] OR c.[IdSistema] IS NULL)
        ) p
    ');
END;

-- 3. CONTPAQi Contabilidad y Bancos (GeneralesSQL)
IF OBJECT_ID('[GeneralesSQL].[dbo].[Usuarios]') IS NOT NULL
BEGIN
    EXEC(N'
        INSERT INTO #AuditoriaUsuariosContpaqi (
            [Sistema], [Usuario], [Nombre], [Perfil], [Estatus Cuenta],
            [Fecha Alta], [Dias Desde Alta], [Expira Cuenta o Clave],
            [Fecha Vencimiento], [Vigencia Clave], [Antiguedad y Rotacion Password]
        )
        SELECT TOP (1000)
            N''Contabilidad y Bancos'' +
                CASE
                    WHEN ISNULL(u.[UsuarioContPAQ], 0) = 1 AND ISNULL(u.[UsuarioCheqPAQ], 0) = 1 THEN N'' (Conta+Bancos)''
                    WHEN ISNULL(u.[UsuarioContPAQ], 0) = 1 THEN N'' (Contabilidad)''
                    WHEN ISNULL(u.[UsuarioCheqPAQ], 0) = 1 THEN N'' (Bancos)''
                    ELSE N''''
                END AS [Sistema],
            ISNULL(LTRIM(RTRIM(CAST(u.[Codigo] AS NVARCHAR(100)))), N'''') AS [Usuario],
            ISNULL(LTRIM(RTRIM(CAST(u.[Nombre] AS NVARCHAR(250)))), N'''') AS [Nombre],
            ISNULL(LTRIM(RTRIM(CAST(p.[Nombre] AS NVARCHAR(150)))), N''Perfil ID '' + CAST(ISNULL(u.[IdPerfil], 0) AS NVARCHAR(20))) AS [Perfil],
            CASE
                WHEN ISNULL(u.[EsBaja], 0) = 1 THEN N''Baja / Inactivo''
                ELSE N''Activo''
            END AS [Estatus Cuenta],
            CASE
                WHEN TRY_CAST(u.[FechaRegistro] AS DATETIME) IS NOT NULL AND YEAR(TRY_CAST(u.[FechaRegistro] AS DATETIME)) > 1901
                THEN CONVERT(NVARCHAR(10), TRY_CAST(u.[FechaRegistro] AS DATETIME), 120)
                ELSE N''Sin registro''
            END AS [Fecha Alta],
            CASE
                WHEN TRY_CAST(u.[FechaRegistro] AS DATETIME) IS NOT NULL AND YEAR(TRY_CAST(u.[FechaRegistro] AS DATETIME)) > 1901
                THEN DATEDIFF(DAY, TRY_CAST(u.[FechaRegistro] AS DATETIME), GETDATE())
                ELSE 0
            END AS [Dias Desde Alta],
            CASE
                WHEN ISNULL(u.[ExpiraClave], 0) = 1 THEN N''Si''
                ELSE N''No''
            END AS [Expira Cuenta o Clave],
            CASE
                WHEN ISNULL(u.[ExpiraClave], 0) = 1
                     AND TRY_CAST(u.[FechaVencimientoClave] AS DATETIME) IS NOT NULL
                     AND YEAR(TRY_CAST(u.[FechaVencimientoClave] AS DATETIME)) > 1901
                THEN CONVERT(NVARCHAR(10), TRY_CAST(u.[FechaVencimientoClave] AS DATETIME), 120)
                ELSE N''No expira''
            END AS [Fecha Vencimiento],
            CASE
                WHEN ISNULL(u.[ExpiraClave], 0) = 1
                     AND TRY_CAST(u.[FechaVencimientoClave] AS DATETIME) IS NOT NULL
                     AND YEAR(TRY_CAST(u.[FechaVencimientoClave] AS DATETIME)) > 1901
                THEN
                    CASE
                        WHEN DATEDIFF(DAY, GETDATE(), TRY_CAST(u.[FechaVencimientoClave] AS DATETIME)) < 0
                        THEN N''Vencio hace '' + CAST(ABS(DATEDIFF(DAY, GETDATE(), TRY_CAST(u.[FechaVencimientoClave] AS DATETIME))) AS NVARCHAR(20)) + N'' dias''
                        ELSE N''Vence en '' + CAST(DATEDIFF(DAY, GETDATE(), TRY_CAST(u.[FechaVencimientoClave] AS DATETIME)) AS NVARCHAR(20)) + N'' dias''
                    END
                ELSE N''Sin expiracion''
            END AS [Vigencia Clave],
            CASE
                WHEN ISNULL(u.[ClaveTemporal], 0) = 1 THEN N''Clave temporal pendiente de cambio''
                WHEN TRY_CAST(u.[FechaUltimaActividad] AS DATETIME) IS NOT NULL AND YEAR(TRY_CAST(u.[FechaUltimaActividad] AS DATETIME)) > 1901
                THEN N''Ult. actividad: '' + CONVERT(NVARCHAR(10), TRY_CAST(u.[FechaUltimaActividad] AS DATETIME), 120) +
                     N'' (Alta hace '' + CAST(ISNULL(DATEDIFF(DAY, TRY_CAST(u.[FechaRegistro] AS DATETIME), GETDATE()), 0) AS NVARCHAR(20)) + N'' dias)''
                ELSE N''Cuenta con '' + CAST(ISNULL(DATEDIFF(DAY, TRY_CAST(u.[FechaRegistro] AS DATETIME), GETDATE()), 0) AS NVARCHAR(20)) + N'' dias desde alta''
            END AS [Antiguedad y Rotacion Password]
        FROM [GeneralesSQL].[dbo].[Usuarios] u
        LEFT JOIN [GeneralesSQL].[dbo].[Perfiles] p ON p.[Id] = u.[IdPerfil]
    ');
END;

SELECT
    [Sistema],
    [Usuario],
    [Nombre],
    [Perfil],
    [Estatus Cuenta],
    [Fecha Alta],
    [Dias Desde Alta],
    [Expira Cuenta o Clave],
    [Fecha Vencimiento],
    [Vigencia Clave],
    [Antiguedad y Rotacion Password]
FROM #AuditoriaUsuariosContpaqi
ORDER BY [Sistema], [Usuario];";

    /// <summary>
    /// Wraps the audit SQL in a DTO with a fixed Id and IsBuiltIn set. A new instance is built on
    /// each call, so callers may modify it without affecting later calls.
    /// </summary>
    public static SpecialReportDto GetDefaultBuiltInReport()
    {
        return new SpecialReportDto
        {
            Id = "builtin-contpaqi-users-audit",
            Name = "Auditoría de Usuarios, Perfiles y Contraseñas CONTPAQi (Todos los Sistemas)",
            Description = "Valida usuarios dados de alta, perfil asignado, estatus de cuenta, fecha de alta, expiración y antigüedad/rotación de contraseña en Comercial (RepositorioAdminPAQ), Nóminas (nomGenerales) y Contabilidad/Bancos (GeneralesSQL).",
            SystemCategory = "AUDITORIA_USUARIOS",
            SqlQuery = DefaultContpaqiUsersAuditSql,
            IsBuiltIn = true
        };
    }

    /// <summary>
    /// Builds the connection string shared by every query in this class. The catalog defaults to
    /// master when it is blank, and the connect timeout is 12 seconds. TrustServerCertificate is
    /// set, so the server certificate is accepted without chain validation.
    /// </summary>
    public static string BuildConnectionString(string serverInstance, string user, string password, string initialCatalog = "master")
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = serverInstance.Trim(),
            InitialCatalog = string.IsNullOrWhiteSpace(initialCatalog) ? "master" : initialCatalog.Trim(),
            TrustServerCertificate = true,
            ConnectTimeout = 12
        };

        // A blank user switches to Windows integrated authentication, and the password argument is
        // then ignored entirely.
        if (string.IsNullOrWhiteSpace(user))
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.IntegratedSecurity = false;
            builder.UserID = user.Trim();
            // A null password becomes an empty string, so SQL authentication is still attempted
            // rather than failing on a null value.
            builder.Password = password ?? "";
        }

        return builder.ConnectionString;
    }

    /// <summary>
    /// Returns friendly labels derived from registry subkey names. Any registry failure is
    /// swallowed, so the result may be empty or partial, but the call never throws.
    /// </summary>
    public static List<string> DetectInstalledContpaqiSdkSystems()
    {
        var systems = new List<string>();
        try
        {
            // Reads the 32-bit (WOW6432Node) view of HKLM. The key is null when the vendor key is
            // absent, and then no labels are added.
            using var sdkKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Computación en Acción, SA CV");
            if (sdkKey != null)
            {
                foreach (var subName in sdkKey.GetSubKeyNames())
                {
                    // The first matching rule wins for each subkey. For example, a name containing
                    // both "COMERCIAL" and "SDK" counts only as Comercial. Only an exact "CONTPAQ
                    // i" maps to Contabilidad.
                    if (subName.Contains("COMERCIAL", StringComparison.OrdinalIgnoreCase))
                        systems.Add("Comercial");
                    else if (subName.Equals("CONTPAQ i", StringComparison.OrdinalIgnoreCase))
                        systems.Add("Contabilidad");
                    else if (subName.Contains("BANCOS", StringComparison.OrdinalIgnoreCase))
                        systems.Add("Bancos");
                    else if (subName.Contains("NÓMINAS", StringComparison.OrdinalIgnoreCase) || subName.Contains("NOMINAS", StringComparison.OrdinalIgnoreCase))
                        systems.Add("Nóminas");
                    else if (subName.Contains("SDK", StringComparison.OrdinalIgnoreCase))
                        systems.Add("SDK");
                }
            }
        }
        catch { }
        // Several subkeys can map to the same label, so duplicates are removed here, ignoring
        // case.
        return systems.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Lists selectable companies, always starting with a general placeholder. Only a failure to
    /// open the master connection or to list databases propagates. Each source catalog's own query
    /// errors are swallowed, so one bad source never hides the others.
    /// </summary>
    public static async Task<(List<ContpaqiCompanyDto> Companies, string Status)> LoadContpaqiCompaniesAsync(string serverInstance, string user, string password)
    {
        // The placeholder has Id 0, catalog master and IsGeneralPlaceholder set.
        // ApplyReportVariables and ExecuteQueryAsync treat it as "no specific company".
        var companies = new List<ContpaqiCompanyDto>
        {
            new ContpaqiCompanyDto
            {
                Id = 0,
                SystemCode = "TODOS",
                SystemDisplayName = "General",
                CompanyName = "(General / Todas las empresas - Sin BD específica)",
                DatabaseName = "master",
                DataPath = "",
                IsGeneralPlaceholder = true
            }
        };

        // Every lookup runs on this single master connection. Sources are queried by three-part
        // names instead of switching catalogs.
        string connStr = BuildConnectionString(serverInstance, user, password, "master");
        using var conn = new SqlConnection(connStr);
        await conn.OpenAsync();

        // Get list of physical databases that are ONLINE on server
        var onlineDbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The case-insensitive set of ONLINE databases gates each source below. It also drops any
        // company whose database is offline, missing or restoring.
        using (var dbCmd = new SqlCommand("SELECT name FROM sys.databases WHERE state_desc = 'ONLINE'", conn))
        using (var dbReader = await dbCmd.ExecuteReaderAsync())
        {
            while (await dbReader.ReadAsync())
            {
                onlineDbs.Add(dbReader.GetString(0));
            }
        }

        // 1. CONTPAQi Comercial (CompacWAdmin) - check that DB is online
        if (onlineDbs.Contains("CompacWAdmin"))
        {
            // A failure here, such as missing permissions or an unexpected column type, skips only
            // the Comercial companies.
            try
            {
                // If the Empresas table is absent, the IF makes the batch return no rows, so the
                // loop simply adds nothing.
                using var cmd = new SqlCommand(@"
                    IF OBJECT_ID('[CompacWAdmin].[dbo].[Empresas]') IS NOT NULL
                    SELECT CIDEMPRESA, ISNULL(CNOMBREEMPRESA, ''), ISNULL(CRUTADATOS, '')
                    FROM [CompacWAdmin].[dbo].[Empresas]
                    ORDER BY CNOMBREEMPRESA;", conn);
                // The reader is disposed when this try block ends, before the next source runs a
                // command on the same connection. Without that, a connection that does not allow
                // multiple active result sets would reject the next command.
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Convert.ToInt32 accepts whatever integer or numeric type the column actually
                    // uses.
                    int id = Convert.ToInt32(reader.GetValue(0));
                    string nombre = (reader.GetString(1) ?? "").Trim();
                    // Trailing separators are stripped so that the last path segment is the folder
                    // name, which is taken as the database name.
                    string rutaDatos = (reader.GetString(2) ?? "").Trim().TrimEnd('\\', '/');
                    
                    string parsedDbName = "";
                    if (!string.IsNullOrEmpty(rutaDatos))
                    {
                        // Example: "C:\Empresas\adDemo\" trims to "C:\Empresas\adDemo". The last
                        // separator is at index 11, so the database name is "adDemo".
                        int lastSlash = Math.Max(rutaDatos.LastIndexOf('\\'), rutaDatos.LastIndexOf('/'));
                        parsedDbName = lastSlash >= 0 ? rutaDatos.Substring(lastSlash + 1).Trim() : rutaDatos;
                    }

                    // Skip corrupt / placeholder lists
                    if (!string.IsNullOrWhiteSpace(parsedDbName) &&
                        !parsedDbName.Equals("Predeterminada", StringComparison.OrdinalIgnoreCase) &&
                        !nombre.Contains("(Predeterminada)", StringComparison.OrdinalIgnoreCase) &&
                        onlineDbs.Contains(parsedDbName))
                    {
                        // Added only when the derived name is non-blank, is not the
                        // "Predeterminada" default entry, and is an online database. A blank
                        // company name falls back to the database name.
                        companies.Add(new ContpaqiCompanyDto
                        {
                            Id = id,
                            SystemCode = "COMERCIAL",
                            SystemDisplayName = "Comercial",
                            CompanyName = string.IsNullOrWhiteSpace(nombre) ? parsedDbName : nombre,
                            DatabaseName = parsedDbName,
                            DataPath = rutaDatos
                        });
                    }
                }
            }
            catch { }
        }

        // 2. Contabilidad and Bancos (GeneralesSQL) - check target empresa db exists and is online
        if (onlineDbs.Contains("GeneralesSQL"))
        {
            // Errors from this source are swallowed independently of the Comercial and Nóminas
            // lookups.
            try
            {
                using var cmd = new SqlCommand(@"
                    IF OBJECT_ID('[GeneralesSQL].[dbo].[ListaEmpresas]') IS NOT NULL
                    SELECT Id, ISNULL(Nombre, ''), ISNULL(AliasBDD, ''), ISNULL(RutaDatos, '')
                    FROM [GeneralesSQL].[dbo].[ListaEmpresas]
                    ORDER BY Nombre;", conn);
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    int id = Convert.ToInt32(reader.GetValue(0));
                    string nombre = (reader.GetString(1) ?? "").Trim();
                    // This source gives the database name directly in AliasBDD, so no path parsing
                    // is needed, unlike the other two sources.
                    string dbName = (reader.GetString(2) ?? "").Trim();
                    string rutaDatos = (reader.GetString(3) ?? "").Trim();

                    // Skip corrupt / placeholder lists
                    if (!string.IsNullOrWhiteSpace(dbName) &&
                        !dbName.Equals("Predeterminada", StringComparison.OrdinalIgnoreCase) &&
                        onlineDbs.Contains(dbName))
                    {
                        // A company name that is blank, or is the literal text "null", is
                        // displayed as the database name instead.
                        companies.Add(new ContpaqiCompanyDto
                        {
                            Id = id,
                            SystemCode = "CONTABILIDAD_BANCOS",
                            SystemDisplayName = "Conta/Bancos",
                            CompanyName = string.IsNullOrWhiteSpace(nombre) || nombre.Equals("null", StringComparison.OrdinalIgnoreCase) ? dbName : nombre,
                            DatabaseName = dbName,
                            DataPath = rutaDatos
                        });
                    }
                }
            }
            catch { }
        }

        // 3. Nominas (nomGenerales) - check that DB is online
        if (onlineDbs.Contains("nomGenerales"))
        {
            // Errors from this source are swallowed independently of the other lookups.
            try
            {
                using var cmd = new SqlCommand(@"
                    IF OBJECT_ID('[nomGenerales].[dbo].[NOM10000]') IS NOT NULL
                    SELECT IDEmpresa, ISNULL(NombreEmpresa, ''), ISNULL(RutaEmpresa, '')
                    FROM [nomGenerales].[dbo].[NOM10000]
                    ORDER BY NombreEmpresa;", conn);
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    int id = Convert.ToInt32(reader.GetValue(0));
                    string nombre = (reader.GetString(1) ?? "").Trim();
                    string rutaEmpresa = (reader.GetString(2) ?? "").Trim().TrimEnd('\\', '/');
                    
                    // A path with no separators is used whole as the database name. Otherwise the
                    // last segment is taken, as for Comercial.
                    string parsedDbName = rutaEmpresa;
                    if (rutaEmpresa.Contains('\\') || rutaEmpresa.Contains('/'))
                    {
                        int lastSlash = Math.Max(rutaEmpresa.LastIndexOf('\\'), rutaEmpresa.LastIndexOf('/'));
                        parsedDbName = lastSlash >= 0 ? rutaEmpresa.Substring(lastSlash + 1).Trim() : rutaEmpresa;
                    }

                    // Skip corrupt / placeholder lists
                    if (!string.IsNullOrWhiteSpace(parsedDbName) &&
                        !parsedDbName.Equals("Predeterminada", StringComparison.OrdinalIgnoreCase) &&
                        !nombre.Contains("(Predeterminada)", StringComparison.OrdinalIgnoreCase) &&
                        onlineDbs.Contains(parsedDbName))
                    {
                        // The same filters as Comercial apply before this entry is added: a
                        // non-blank name, not "Predeterminada", not flagged in the company name,
                        // and online.
                        companies.Add(new ContpaqiCompanyDto
                        {
                            Id = id,
                            SystemCode = "NOMINAS",
                            SystemDisplayName = "Nóminas",
                            CompanyName = string.IsNullOrWhiteSpace(nombre) ? parsedDbName : nombre,
                            DatabaseName = parsedDbName,
                            DataPath = rutaEmpresa
                        });
                    }
                }
            }
            catch { }
        }

        // Registry detection runs after the SQL lookups and only enriches the status text. It
        // never affects the company list.
        var sdkSystems = DetectInstalledContpaqiSdkSystems();
        // Example: the placeholder plus 2 Comercial and 1 Nóminas companies gives a list of 4 and
        // a reported count of 3.
        int count = companies.Count - 1; // exclude placeholder
        // The SDK suffix is omitted when no local systems were detected.
        string sdkMsg = sdkSystems.Count > 0 ? $" · SDK/Sistemas locales: {string.Join(", ", sdkSystems)}" : "";
        return (companies, $"✅ {count} empresa(s) CONTPAQi cargadas desde la instancia{sdkMsg}.");
    }

    /// <summary>
    /// Tests a connection by running the full company load and discarding the list. It reports
    /// failure only when something propagates out of the load, mainly an open failure. Errors from
    /// individual sources still count as success.
    /// </summary>
    public static async Task<(bool Success, string Message)> TestConnectionAsync(string serverInstance, string user, string password)
    {
        try
        {
            var (companies, status) = await LoadContpaqiCompaniesAsync(serverInstance, user, password);
            return (true, $"Conectado a {serverInstance}. {status}");
        }
        catch (Exception ex)
        {
            return (false, $"No se pudo conectar a {serverInstance}: {ex.Message}");
        }
    }

    /// <summary>
    /// Substitutes report tokens into SQL text by plain string replacement, not by parameters, so
    /// each value is escaped for the SQL context it is expected to land in.
    /// </summary>
    public static string ApplyReportVariables(string sqlQuery, ContpaqiCompanyDto? selectedCompany, string? selectedSystemFilter = null)
    {
        // Inside bracketed identifiers, "]" is doubled. Example: "ad]X" becomes "ad]]X", so
        // "[{EMPRESA_BD}]" stays one identifier. The placeholder, null or a blank database name
        // yields master.
        string targetCatalog = (selectedCompany != null && !selectedCompany.IsGeneralPlaceholder && !string.IsNullOrWhiteSpace(selectedCompany.DatabaseName))
            ? selectedCompany.DatabaseName.Replace("]", "]]")
            : "master";

        // Single quotes are doubled for use inside string literals. Example: "O'Brien SA" becomes
        // "O''Brien SA". The placeholder or null yields "Todas las empresas".
        string compName = (selectedCompany != null && !selectedCompany.IsGeneralPlaceholder) ? selectedCompany.CompanyName.Replace("'", "''") : "Todas las empresas";
        // The placeholder, or a null company, produces "0". Invariant culture keeps the digits
        // free of group separators.
        string compId = (selectedCompany?.Id ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
        string sysFilter = (selectedCompany != null && !selectedCompany.IsGeneralPlaceholder)
            ? selectedCompany.SystemDisplayName
            : (string.IsNullOrWhiteSpace(selectedSystemFilter) || selectedSystemFilter == "TODOS" ? "Todos" : selectedSystemFilter);

        // Double-brace forms are replaced before single-brace ones. Reversing the order would turn
        // "{{EMPRESA_BD}}" into "{master}", leaving stray braces. Matching ignores case.
        return sqlQuery.Replace("{{EMPRESA_BD}}", targetCatalog, StringComparison.OrdinalIgnoreCase)
                         .Replace("{EMPRESA_BD}", targetCatalog, StringComparison.OrdinalIgnoreCase)
                         .Replace("{{BD_EMPRESA}}", targetCatalog, StringComparison.OrdinalIgnoreCase)
                         .Replace("{BD_EMPRESA}", targetCatalog, StringComparison.OrdinalIgnoreCase)
                         .Replace("{{EMPRESA_NOMBRE}}", compName, StringComparison.OrdinalIgnoreCase)
                         .Replace("{EMPRESA_NOMBRE}", compName, StringComparison.OrdinalIgnoreCase)
                         .Replace("{{EMPRESA_ID}}", compId, StringComparison.OrdinalIgnoreCase)
                         .Replace("{EMPRESA_ID}", compId, StringComparison.OrdinalIgnoreCase)
                         .Replace("{{SISTEMA}}", sysFilter.Replace("'", "''"), StringComparison.OrdinalIgnoreCase)
                         .Replace("{SISTEMA}", sysFilter.Replace("'", "''"), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs report SQL against the selected company's database and returns every result row in
    /// memory. Connection, authentication and SQL errors propagate to the caller.
    /// </summary>
    public static async Task<DataTable> ExecuteQueryAsync(string serverInstance, string user, string password, string sqlQuery, ContpaqiCompanyDto? selectedCompany = null, string? selectedSystemFilter = null)
    {
        // The raw, unescaped name is used here because it goes into the connection builder as the
        // initial catalog, not into SQL text. Unqualified table names then resolve in the company
        // database.
        string targetCatalog = (selectedCompany != null && !selectedCompany.IsGeneralPlaceholder && !string.IsNullOrWhiteSpace(selectedCompany.DatabaseName))
            ? selectedCompany.DatabaseName
            : "master";

        // Tokens are substituted before the command is created, so the server only ever sees the
        // final text.
        string finalSql = ApplyReportVariables(sqlQuery, selectedCompany, selectedSystemFilter);

        string connStr = BuildConnectionString(serverInstance, user, password, targetCatalog);
        using var conn = new SqlConnection(connStr);
        await conn.OpenAsync();

        using var cmd = new SqlCommand(finalSql, conn);
        // Allows 90 seconds for the query, much longer than the 12-second connect timeout.
        cmd.CommandTimeout = 90;

        // Add parameters
        cmd.Parameters.AddWithValue("@EmpresaBD", targetCatalog);
        // Only a null company gives "General". The placeholder passes its own CompanyName text.
        cmd.Parameters.AddWithValue("@EmpresaNombre", selectedCompany?.CompanyName ?? "General");
        cmd.Parameters.AddWithValue("@EmpresaId", selectedCompany?.Id ?? 0);
        // The parameter carries the system code, such as "COMERCIAL", while the {SISTEMA} token
        // receives the display name. Reports must use the form they expect.
        cmd.Parameters.AddWithValue("@Sistema", selectedCompany != null && !selectedCompany.IsGeneralPlaceholder
            ? selectedCompany.SystemCode
            : (selectedSystemFilter ?? "TODOS"));

        // DataTable.Load consumes the reader's result set. The reader, command and connection are
        // all disposed when the method returns.
        using var reader = await cmd.ExecuteReaderAsync();
        var table = new DataTable();
        table.Load(reader);
        return table;
    }

    /// <summary>
    /// Writes the header row, one line per data row and a footer line. The whole text is built in
    /// memory first, then written in one call, replacing any existing file.
    /// </summary>
    public static void ExportToCsv(DataTable table, string filePath)
    {
        var sb = new StringBuilder();

        // Header
        for (int i = 0; i < table.Columns.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(EscapeCsvField(table.Columns[i].ColumnName));
        }
        sb.AppendLine();

        // Rows
        foreach (DataRow row in table.Rows)
        {
            for (int i = 0; i < table.Columns.Count; i++)
            {
                if (i > 0) sb.Append(',');
                // Invariant conversion keeps decimals such as 1.5 as "1.5" in every locale. DBNull
                // converts to an empty string.
                string val = Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture) ?? "";
                sb.Append(EscapeCsvField(val));
            }
            sb.AppendLine();
        }

        // A blank line separates the data from the footer legend.
        sb.AppendLine();
        sb.AppendLine(EscapeCsvField(FooterLegend));
        // Written as UTF-8 with a byte-order mark, so accented headers and values decode correctly
        // in spreadsheet tools.
        File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Quotes a field only when it contains a quote, comma or line break, and doubles any inner
    /// quotes. Example: 5"x  becomes "5""x". Plain "Perez" is returned unchanged.
    /// </summary>
    private static string EscapeCsvField(string value)
    {
        if (value.Contains('"') || value.Contains(',') || value.Contains('\n') || value.Contains('\r'))
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        return value;
    }

    /// <summary>
    /// Lays out a landscape table across as many pages as the rows need. Every cell is truncated to
    /// a single line. Each page's content stream is built as text, then handed to WritePdfDocument.
    /// </summary>
    public static void ExportToPdf(DataTable table, string reportTitle, string filePath)
    {
        // With no columns the column loops below do nothing and the page shows only the title.
        int numCols = table.Columns.Count;
        // The page is 792 points wide with 28-point margins on each side. Every drawn element uses
        // x = 28 as its left edge.
        double usableWidth = 792.0 - 56.0; // 736 points

        // Dynamic Column Weights
        var colMaxWeights = new double[numCols];
        // Each column is weighted by the longer of its header and its longest value in the first
        // 40 rows, clamped to 8..38 characters.
        double totalWeight = 0.0;
        for (int c = 0; c < numCols; c++)
        {
            int maxChars = table.Columns[c].ColumnName.Length;
            int check = Math.Min(table.Rows.Count, 40);
            for (int r = 0; r < check; r++)
            {
                string val = Convert.ToString(table.Rows[r][c]) ?? "";
                if (val.Length > maxChars) maxChars = val.Length;
            }
            colMaxWeights[c] = Math.Clamp(maxChars, 8, 38);
            totalWeight += colMaxWeights[c];
        }

        var scaledWidths = new double[numCols];
        for (int c = 0; c < numCols; c++)
        {
            // Widths are proportional to the weights. Example: weights 8, 20 and 38 total 66,
            // giving about 89.2, 223.0 and 423.8 points.
            scaledWidths[c] = (colMaxWeights[c] / totalWeight) * usableWidth;
        }

        // Paging Calculation
        var pagesContent = new List<string>();
        int rowIdx = 0;
        int totalRows = table.Rows.Count;
        const double firstPageMaxY = 472.0;
        const double otherPageMaxY = 500.0;
        int firstPageDataRows = (int)Math.Floor(firstPageMaxY / 16.0); // 29 rows
        int otherPageDataRows = (int)Math.Floor(otherPageMaxY / 16.0); // 31 rows

        // Example: 100 rows give 1 + ceil(71 / 31) = 4 pages, holding 29, 31, 31 and 9 rows. This
        // estimate agrees with the drawing loop below. The first page starts rows at 527 and later
        // pages at 558, and rows stop at the 48-point bottom margin.
        int totalPages = totalRows <= firstPageDataRows ? 1 : 1 + (int)Math.Ceiling((totalRows - firstPageDataRows) / (double)Math.Max(1, otherPageDataRows));

        for (int p = 1; p <= totalPages; p++)
        {
            var sb = new StringBuilder();
            // PDF y grows upward, so layout starts near the top of the 612-point-high page and
            // moves down.
            double currentY = 574.0;

            // Title & Metadata (Page 1 Only)
            if (p == 1)
            {
                sb.AppendLine("BT");
                sb.AppendLine("/F2 13 Tf");
                sb.AppendLine("0.06 0.09 0.16 rg");
                // "Td" moves to the text baseline. The title is cut to 95 characters so it fits
                // the page width.
                sb.AppendLine($"{F(28)} {F(currentY)} Td");
                sb.AppendLine($"({EscapePdfText(Truncate(reportTitle, 95))}) Tj");
                sb.AppendLine("ET");

                currentY -= 15;
                // DateTime.Now uses local time. Like all text, this line passes through
                // EscapePdfText, so only ASCII reaches the stream.
                string metaLine = $"Fecha de generacion: {DateTime.Now:dd/MM/yyyy HH:mm}   |   Total de registros: {totalRows}";
                sb.AppendLine("BT");
                sb.AppendLine("/F1 8.5 Tf");
                sb.AppendLine("0.39 0.45 0.55 rg");
                sb.AppendLine($"{F(28)} {F(currentY)} Td");
                sb.AppendLine($"({EscapePdfText(metaLine)}) Tj");
                sb.AppendLine("ET");

                currentY -= 16;
            }

            // Table Header
            double headerRectY = currentY - 16;
            sb.AppendLine("0.12 0.16 0.23 rg"); // Dark Slate
            sb.AppendLine($"{F(28)} {F(headerRectY)} {F(usableWidth)} {F(16)} re f");

            double colX = 28.0;
            for (int c = 0; c < numCols; c++)
            {
                // Wraps/Cut for Header
                int charLimitWidth = Math.Max(4, (int)Math.Floor(scaledWidths[c] / 4.3));
                string hdr = Truncate(table.Columns[c].ColumnName, charLimitWidth);
                
                sb.AppendLine("BT");
                sb.AppendLine("/F2 7.5 Tf"); // Bold
                sb.AppendLine("1 1 1 rg");
                // Text sits 4.5 points above the band's bottom edge and 3 points in from the
                // column edge, roughly centred in each 16-point row.
                sb.AppendLine($"{F(colX + 3)} {F(headerRectY + 4.5)} Td");
                sb.AppendLine($"({EscapePdfText(hdr)}) Tj");
                sb.AppendLine("ET");

                colX += scaledWidths[c];
            }

            currentY = headerRectY;

            // Body Rows
            int rowsOnThisPage = 0;
            // Rows stop once the next one would fall below y = 48. This keeps clear of the footer
            // rule at 34 and the footer text at 22.
            while (rowIdx < totalRows && (currentY - 16) >= 48.0)
            {
                double rowY = currentY - 16;

                // Zebra Striping (even rows)
                if (rowsOnThisPage % 2 == 1)
                {
                    // The band is filled before the rule and text, because later PDF operators
                    // paint on top of earlier ones.
                    sb.AppendLine("0.96 0.97 0.98 rg"); // Light gray band
                    sb.AppendLine($"{F(28)} {F(rowY)} {F(usableWidth)} {F(16)} re f");
                }

                // Horizontal rules
                sb.AppendLine("0.88 0.91 0.94 RG 0.4 w");
                // Each row gets a thin rule along its bottom edge, drawn across the full usable
                // width.
                sb.AppendLine($"{F(28)} {F(rowY)} m {F(28 + usableWidth)} {F(rowY)} l S");

                // Draw cells
                DataRow dRow = table.Rows[rowIdx];
                double cellX = 28.0;
                for (int c = 0; c < numCols; c++)
                {
                    // Body text is smaller, so about 4.1 points per character is assumed. Example:
                    // 89.2 / 4.1 gives 21 characters.
                    int charLimitWidth = Math.Max(4, (int)Math.Floor(scaledWidths[c] / 4.1));
                    string cellVal = Convert.ToString(dRow[c]) ?? "";
                    string cellClipped = Truncate(cellVal, charLimitWidth);

                    sb.AppendLine("BT");
                    sb.AppendLine("/F1 7.2 Tf");
                    sb.AppendLine("0.12 0.16 0.23 rg");
                    sb.AppendLine($"{F(cellX + 3)} {F(rowY + 4.5)} Td");
                    sb.AppendLine($"({EscapePdfText(cellClipped)}) Tj");
                    sb.AppendLine("ET");

                    cellX += scaledWidths[c];
                }

                // Moving down by one row, and advancing the shared row index, lets the next page
                // continue where this one stopped.
                currentY = rowY;
                rowIdx++;
                rowsOnThisPage++;
            }

            // Footer Legend & Page Numbering
            sb.AppendLine("0.82 0.85 0.90 RG 0.5 w");
            // The footer is drawn on every page, including a page that has only the header when
            // the table is empty.
            sb.AppendLine($"{F(28)} 34 m {F(28 + usableWidth)} 34 l S");

            sb.AppendLine("BT");
            sb.AppendLine("/F1 7.5 Tf");
            sb.AppendLine("0.45 0.50 0.58 rg");
            sb.AppendLine($"{F(28)} 22 Td");
            sb.AppendLine($"({EscapePdfText(FooterLegend)}) Tj");
            sb.AppendLine("ET");

            string pageIndicator = $"Pagina {p} de {totalPages}";
            sb.AppendLine("BT");
            sb.AppendLine("/F1 7.5 Tf");
            sb.AppendLine("0.45 0.50 0.58 rg");
            // The page counter is placed at a fixed x of 699, near the right margin.
            sb.AppendLine($"{F(699)} 22 Td");
            sb.AppendLine($"({EscapePdfText(pageIndicator)}) Tj");
            sb.AppendLine("ET");

            pagesContent.Add(sb.ToString());
        }

        // Page size is passed as 792 wide by 612 tall, which is what makes the pages landscape.
        WritePdfDocument(filePath, pagesContent, 792.0, 612.0);
    }

    /// <summary>
    /// Formats a number with at most two decimals and always a dot, because PDF operators need "."
    /// whatever the locale. Example: 223.0303 becomes "223.03", and 16 becomes "16".
    /// </summary>
    private static string F(double val) => val.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Collapses line breaks to spaces and trims, then shortens over-long text to maxChars - 2
    /// characters plus "..". Example: "Administrador" with a limit of 10 becomes "Administ..". Null
    /// or empty input returns "".
    /// </summary>
    private static string Truncate(string input, int maxChars)
    {
        if (string.IsNullOrEmpty(input)) return "";
        string clean = input.Replace("\r", " ").Replace("\n", " ").Trim();
        if (clean.Length > maxChars)
        {
            // Math.Max keeps at least one character, so a limit below 3 yields a 3-character
            // result.
            return clean.Substring(0, Math.Max(1, maxChars - 2)) + "..";
        }
        return clean;
    }

    /// <summary>
    /// Makes text safe for a PDF literal string. Parentheses and backslashes are escaped because
    /// they delimit and escape literals. Printable ASCII is kept, and characters 160-255 become
    /// three-digit octal escapes: é (233) becomes \351. Everything else becomes a space, so the
    /// output is always pure ASCII.
    /// </summary>
    private static string EscapePdfText(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(text.Length + 8);
        foreach (char c in text)
        {
            if (c == '(' || c == ')' || c == '\\') sb.Append('\\').Append(c);
            else if (c >= 32 && c <= 126) sb.Append(c);
            else if (c >= 160 && c <= 255) sb.Append('\\').Append(Convert.ToString(c, 8).PadLeft(3, '0'));
            else sb.Append(' ');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Writes a minimal PDF with these objects: 1 catalog, 2 page tree, 3 and 4 fonts, then a page
    /// and its content stream for each page, at 5 + 2i and 6 + 2i. The whole file is assembled in
    /// memory so that stream positions give exact byte offsets for the cross-reference table.
    /// </summary>
    private static void WritePdfDocument(string filePath, List<string> pagesContent, double width, double height)
    {
        using var ms = new MemoryStream();
        // ASCII is safe here because every dynamic string passed through EscapePdfText. That also
        // makes the byte count used for /Length exact.
        var encoding = System.Text.Encoding.ASCII;
        void WriteRaw(string s)
        {
            byte[] bytes = encoding.GetBytes(s);
            ms.Write(bytes, 0, bytes.Length);
        }

        // Example: 3 pages need 4 + 6 = 10 objects. Slot 0 of the offset array stays unused,
        // matching the free entry 0 in the cross-reference table.
        int totalObjects = 4 + (pagesContent.Count * 2);
        var offsets = new long[totalObjects + 1];

        WriteRaw("%PDF-1.4\n");

        // Catalog
        offsets[1] = ms.Position;
        WriteRaw("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");

        // Pages root
        var kidsBuilder = new StringBuilder();
        for (int i = 0; i < pagesContent.Count; i++)
        {
            // Must match the page object numbers assigned in the writing loop below, or the page
            // tree would point at the wrong objects.
            int objNum = 5 + (i * 2);
            kidsBuilder.Append($"{objNum} 0 R ");
        }

        offsets[2] = ms.Position;
        WriteRaw($"2 0 obj\n<< /Type /Pages /Kids [ {kidsBuilder}] /Count {pagesContent.Count} >>\nendobj\n");

        // Font 1 (Regular)
        offsets[3] = ms.Position;
        // WinAnsiEncoding makes the octal escapes for codes 160-255 display as the matching
        // accented Latin characters.
        WriteRaw("3 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>\nendobj\n");

        // Font 2 (Bold)
        offsets[4] = ms.Position;
        WriteRaw("4 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>\nendobj\n");

        // Pages & Content Streams
        for (int i = 0; i < pagesContent.Count; i++)
        {
            int pageObjNum = 5 + (i * 2);
            int streamObjNum = pageObjNum + 1;
            string content = pagesContent[i];
            // The length is taken from the same encoding that writes the stream, so /Length
            // matches the bytes between "stream" and "endstream".
            int streamByteLen = encoding.GetByteCount(content);

            offsets[pageObjNum] = ms.Position;
            WriteRaw($"{pageObjNum} 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {F(width)} {F(height)}] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {streamObjNum} 0 R >>\nendobj\n");

            offsets[streamObjNum] = ms.Position;
            WriteRaw($"{streamObjNum} 0 obj\n<< /Length {streamByteLen} >>\nstream\n{content}endstream\nendobj\n");
        }

        // Recorded just before the table is written, because startxref must give the byte position
        // where "xref" begins.
        long xrefOffset = ms.Position;
        WriteRaw($"xref\n0 {totalObjects + 1}\n");
        WriteRaw("0000000000 65535 f \n");
        for (int i = 1; i <= totalObjects; i++)
        {
            // Each entry is 10-digit offset, space, 5-digit generation, space, "n", space,
            // newline, which is exactly 20 bytes as cross-reference entries require.
            WriteRaw($"{offsets[i]:0000000000} 00000 n \n");
        }

        WriteRaw($"trailer\n<< /Size {totalObjects + 1} /Root 1 0 R >>\nstartxref\n{xrefOffset}\n%%EOF");

        // The file is created only after the whole document is built, and any existing file at the
        // path is overwritten.
        File.WriteAllBytes(filePath, ms.ToArray());
    }
}
