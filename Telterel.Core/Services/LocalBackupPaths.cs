/*
 * Builds the backup folder paths under the machine-wide application data folder, with one
 * subfolder per retention tier. Each property rebuilds its path every time it is read.
 */
namespace Telterel.Core.Services;

/// <summary>
/// Rutas de backups locales. Los backups viven en
/// <c>%CommonApplicationData%\Telterel\backups</c>.
///
/// Estructura (rotación local sencilla):
/// <list type="bullet">
///   <item><description>hourly/ — últimas 24 horas (uno cada hora).</description></item>
///   <item><description>daily/ — últimos 30 días (uno por día).</description></item>
///   <item><description>monthly/ — últimos 12 meses (uno por mes).</description></item>
/// </list>
/// </summary>
public static class LocalBackupPaths
{
    /// <summary>
    /// CommonApplicationData is shared by all users and is usually ProgramData on Windows.
    /// </summary>
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Telterel", "backups");

    public static string Hourly => Path.Combine(Root, "hourly");

    public static string Daily => Path.Combine(Root, "daily");

    public static string Monthly => Path.Combine(Root, "monthly");
}
