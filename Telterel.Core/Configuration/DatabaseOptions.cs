/*
 * Database file location bound from the host's "Database" section. Without a configured path the
 * machine-wide application data folder holds Telterel\telterel.db, and the folder is created.
 */
namespace Telterel.Core.Configuration;

public sealed class DatabaseOptions
{
    public string? Path { get; set; }

    public string ResolvePath()
    {
        if (!string.IsNullOrWhiteSpace(Path))
            return Path;

        var folder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Telterel");
        Directory.CreateDirectory(folder);
        return System.IO.Path.Combine(folder, "telterel.db");
    }
}
