/*
 * Finds the legacy sales database under a folder the user picked, even when the real source sits
 * one or more levels below that pick. It also chooses the latest yearly database in the legacy
 * folder. The candidate search feeds both the single-path and the folder resolvers. The yearly
 * name falls back to the current year when no suitable file exists.
 */
namespace Telterel.Core.Sync;

/// <summary>
/// Descubre <c>ventas.mdb</c> y la carpeta legacy en un directorio indicado o en sus
/// subcarpetas. También resuelve el <c>AAAA.mdb</c> del año más reciente de la carpeta legacy.
/// </summary>
public static class LegacyFolderDiscovery
{
    public const string VentasMdbFileName = "ventas.mdb";

    /// <summary>
    /// Rutas de <c>ventas.mdb</c> encontradas bajo <paramref name="rootFolder"/> (incluyendo la
    /// propia carpeta), ordenadas por fecha de modificación descendente —la más reciente primero—,
    /// para desempatar cuando hay varias (p. ej. bajo <c>\Legacy\</c> y <c>\xRespaldo\</c>).
    /// Devuelve siempre una lista, vacía si no existe ninguna o si la carpeta es ilegible
    /// (sin excepciones por rutas vacías o inexistentes).
    /// </summary>
    public static IReadOnlyList<string> FindVentasMdbCandidates(string rootFolder)
    {
        if (string.IsNullOrWhiteSpace(rootFolder) || !Directory.Exists(rootFolder))
        {
            return Array.Empty<string>();
        }

        // Unreadable subfolders are skipped, so they hide no match found elsewhere; other IO errors
        // propagate.
        try
        {
            return Directory.EnumerateFiles(rootFolder, VentasMdbFileName,
                    new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                .OrderByDescending(File.GetLastWriteTimeUtc) // -UTC: sin el tick DST de +1h en hora local.
                .ToList();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// La mejor coincidencia de <see cref="FindVentasMdbCandidates"/>: la más recientemente
    /// modificada, o <c>null</c> si no hay ninguna.
    /// </summary>
    public static string? ResolveVentasMdbPath(string selectedFolder) =>
        FindVentasMdbCandidates(selectedFolder).FirstOrDefault();

    /// <summary>
    /// La carpeta que contiene el <c>ventas.mdb</c> encontrado; eso incluye una carpeta hija o
    /// subcarpeta cuando se seleccionó el contenedor y el origen real vive un nivel más abajo.
    /// </summary>
    public static string? ResolveLegacyRootFolder(string selectedFolder)
    {
        var mdbPath = ResolveVentasMdbPath(selectedFolder);
        return mdbPath is null ? null : Path.GetDirectoryName(mdbPath);
    }

    /// <summary>
    /// Returns a bare file name, never a path. A missing folder, or a folder with no file whose
    /// first four characters parse as an integer, gives the current local year plus .mdb.
    /// </summary>
    public static string ResolveYearMdbFileName(string legacyRoot)
    {
        if (!Directory.Exists(legacyRoot))
        {
            return $"{DateTime.Now.Year}.mdb";
        }

        // Four-digit names sort the same way ordinally as they do numerically, so the greatest
        // name is the latest year. A name such as abcd.mdb is dropped by the parse check.
        var best = Directory.GetFiles(legacyRoot, "????.mdb")
            .Select(Path.GetFileName)
            .Where(name => name is not null && int.TryParse(name.AsSpan(0, 4), out _))
            .OrderByDescending(name => name, StringComparer.Ordinal) // Mayor año = más reciente.
            .FirstOrDefault();

        return best ?? $"{DateTime.Now.Year}.mdb";
    }
}
