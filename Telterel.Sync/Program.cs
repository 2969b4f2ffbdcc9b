/*
 * Entry of Telterel.Sync, the legacy import program that the client's LegacyImportLauncher runs as
 * `Telterel.Sync --once --import <folder> --db <telterel.db>`. It removes the previous result,
 * migrates the database, runs the import and writes progress.json while it goes and
 * last-result.json at the end, in CommonApplicationData/Telterel/import where the client reads
 * them. A failure still writes a result, with Success false and the message, and exits with 1.
 */
using System.Text.Json;
using Telterel.Core.Configuration;
using Telterel.Core.Data;
using Telterel.Shared.Dtos;

namespace Telterel.Sync;

public static class Program
{
    private static readonly string ImportDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Telterel", "import");

    public static async Task<int> Main(string[] args)
    {
        Directory.CreateDirectory(ImportDirectory);
        var resultadoPath = Path.Combine(ImportDirectory, "last-result.json");
        File.Delete(resultadoPath);

        LegacyImportResultDto resultado;
        try
        {
            var carpeta = Argumento(args, "--import") ?? throw new ArgumentException("Falta --import <carpeta>.");
            // Without --db the import goes to the client's default database.
            var factory = new SqliteConnectionFactory(new DatabaseOptions { Path = Argumento(args, "--db") }.ResolvePath());
            await new SchemaMigrator(factory).MigrateAsync();
            resultado = await new ImportadorLegacy(factory, EscribirProgreso)
                .ImportarAsync(carpeta, Path.Combine(ImportDirectory, "snapshots"));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            EscribirProgreso(new ImportProgressDto("Error", 0, ex.Message, true));
            resultado = new LegacyImportResultDto(0, 0, 0, 0, 0, [], "", false, ex.Message);
        }

        await File.WriteAllTextAsync(resultadoPath, JsonSerializer.Serialize(resultado));
        return resultado.Success ? 0 : 1;
    }

    private static string? Argumento(string[] args, string nombre)
    {
        var i = Array.IndexOf(args, nombre);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    private static void EscribirProgreso(ImportProgressDto progreso) =>
        File.WriteAllText(Path.Combine(ImportDirectory, "progress.json"), JsonSerializer.Serialize(progreso));
}
