using System.IO;

namespace GarviTro.Tray;

// View model minimal para poblar la lista de candidatos de adjunto.
// IsAlreadyAttached marca las filas cuya BD ya esta adjunta.
public class AttachCandidateItem
{
    /// <summary>
    /// Empty by default so DisplayLabel never formats a null name.
    /// </summary>
    public string DbName { get; set; } = "";
    public string SourcePath { get; set; } = "";

    // True cuando SourcePath no es un MDF crudo sino un .zip; su etiqueta de
    // display se marca con un emoji de zip.
    public bool IsZip { get; set; }

    // True cuando la fila representa un registro pendiente y no algo ya en
    // disco; SourcePath apunta al destino donde se materializara el archivo.
    public bool IsPending { get; set; }

    // True cuando la BD indicada ya esta adjunta en la instancia local de
    // SQL Server.
    public bool IsAlreadyAttached { get; set; }

    /// <summary>
    /// Precedence: an attached row shows only its name, even if pending or zip; pending comes next,
    /// and only raw or zip rows show the file name. Example: "⏳ [PENDIENTE] Ventas (ventas.mdf)".
    /// </summary>
    public string DisplayLabel =>
        IsAlreadyAttached
            ? $"✅ {DbName}"
            : IsPending
                ? $"⏳ [PENDIENTE] {DbName} ({System.IO.Path.GetFileName(SourcePath)})"
                : $"{(IsZip ? "🗜️" : "📄")} {DbName}  —  {Path.GetFileName(SourcePath)}";
}
