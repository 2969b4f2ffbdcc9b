/*
 * Locates and reads the JSON files the import helper writes under the machine-wide application
 * data folder, in Telterel\import. Both readers return null when the file is missing, cannot be
 * read or does not deserialize. A poll that meets a half-written file therefore yields null
 * instead of throwing.
 */
using Telterel.Shared.Dtos;
using System.IO;
using System.Text.Json;

namespace Telterel.Client.Services;

internal static class ImportProgressFiles
{
    public static string ImportDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Telterel",
            "import");

    public static string ProgressFilePath => Path.Combine(ImportDirectory, "progress.json");

    /// <summary>
    /// Read by LegacyImportLauncher only after the helper process has exited.
    /// </summary>
    public static string ResultFilePath => Path.Combine(ImportDirectory, "last-result.json");

    public static ImportProgressDto? ReadProgress()
    {
        if (!File.Exists(ProgressFilePath))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(ProgressFilePath);
            return JsonSerializer.Deserialize<ImportProgressDto>(json);
        }
        catch
        {
            return null;
        }
    }

    public static LegacyImportResultDto? ReadResult()
    {
        if (!File.Exists(ResultFilePath))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(ResultFilePath);
            return JsonSerializer.Deserialize<LegacyImportResultDto>(json);
        }
        catch
        {
            return null;
        }
    }
}
