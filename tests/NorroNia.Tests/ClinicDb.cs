using NorroNia.Infrastructure.Persistence;

namespace NorroNia.Tests;

/// <summary>La factoría de la base es estática: las pruebas que la usan van en serie.</summary>
[CollectionDefinition("ClinicDb", DisableParallelization = true)]
public class ClinicDbCollection { }

public static class ClinicDb
{
    /// <summary>Carpeta de datos nueva y vacía, ya configurada.</summary>
    public static string Fresh()
    {
        var folder = NewFolder();
        ClinicDbContextFactory.Configure(folder);
        return folder;
    }

    /// <summary>Ruta dentro de la copia del repositorio.</summary>
    public static string RepoPath(params string[] parts)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "NorroNia.slnx"))) root = Path.GetDirectoryName(root)!;
        return Path.Combine(new[] { root }.Concat(parts).ToArray());
    }

    public static string NewFolder() =>
        Path.Combine(Path.GetTempPath(), "norronia-tests", Guid.NewGuid().ToString("N"));
}
