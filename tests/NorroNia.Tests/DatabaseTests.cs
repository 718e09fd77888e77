using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using NorroNia.Domain.Entities;
using NorroNia.Infrastructure.Persistence;
using NorroNia.Infrastructure.Repositories;

namespace NorroNia.Tests;

[Collection("ClinicDb")]
public class DatabaseTests
{
    [Fact]
    public async Task NewDataFolderIsBornEncryptedAndReopensWithItsKey()
    {
        var folder = ClinicDb.Fresh();
        await new PatientRepository().AddAsync(new Patient { FirstName = "Ana", LastName = "Ruiz" });
        ClinicDbContextFactory.CloseAll();

        Assert.True(File.Exists(Path.Combine(folder, DatabaseKey.FileName)));
        Assert.False(ClinicDbContextFactory.IsPlainSqlite(ClinicDbContextFactory.DatabasePath));
        var header = Encoding.ASCII.GetString(File.ReadAllBytes(ClinicDbContextFactory.DatabasePath), 0, 15);
        Assert.NotEqual("SQLite format 3", header);
        using (var plain = new SqliteConnection($"Data Source={ClinicDbContextFactory.DatabasePath};Pooling=False"))
        {
            plain.Open();
            using var cmd = plain.CreateCommand();
            cmd.CommandText = "SELECT count(*) FROM Patients";
            Assert.ThrowsAny<SqliteException>(() => cmd.ExecuteScalar());
        }

        ClinicDbContextFactory.Configure(folder);
        var patients = await new PatientRepository().GetAllAsync();
        Assert.Equal("Ana Ruiz", Assert.Single(patients).FullName);
    }

    [Fact]
    public void KeyFileOfAnotherUserOrMissingKeyIsRefused()
    {
        var folder = ClinicDb.Fresh();
        using (var db = ClinicDbContextFactory.Create()) { }
        ClinicDbContextFactory.CloseAll();

        var keyPath = Path.Combine(folder, DatabaseKey.FileName);
        var original = File.ReadAllBytes(keyPath);
        var foreign = (byte[])original.Clone();
        foreign[^1] ^= 0x5A;
        File.WriteAllBytes(keyPath, foreign);
        var other = Assert.Throws<InvalidOperationException>(() => ClinicDbContextFactory.Configure(folder));
        Assert.Contains("otro usuario", other.Message);

        File.Delete(keyPath);
        var missing = Assert.Throws<InvalidOperationException>(() => ClinicDbContextFactory.Configure(folder));
        Assert.Contains("Falta la clave", missing.Message);
    }

    /// <summary>clinic.db sin cifrar de una instalación anterior, con un paciente.</summary>
    private static (string Folder, string Path) PlainDatabase(bool walJournal)
    {
        var folder = ClinicDb.NewFolder();
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "clinic.db");
        var options = new DbContextOptionsBuilder<ClinicDbContext>().UseSqlite($"Data Source={path};Pooling=False").Options;
        using var old = new ClinicDbContext(options);
        old.Database.EnsureCreated();
        old.Patients.Add(new Patient { FirstName = "Luis", LastName = "Gómez", Dni = "12345678Z" });
        old.SaveChanges();
        if (!walJournal) old.Database.ExecuteSqlRaw("PRAGMA journal_mode=DELETE");
        return (folder, path);
    }

    [Fact]
    public async Task PlainDatabaseOfAnOlderInstallIsMigratedEncrypted()
    {
        var (folder, path) = PlainDatabase(walJournal: true);
        Assert.True(ClinicDbContextFactory.IsPlainSqlite(path));

        ClinicDbContextFactory.Configure(folder);

        Assert.False(ClinicDbContextFactory.IsPlainSqlite(path));
        Assert.False(File.Exists(path + ".cifrando"));
        Assert.False(File.Exists(path + "-wal"));
        var found = await new PatientRepository().SearchAsync("12345678");
        Assert.Equal("Luis Gómez", Assert.Single(found).FullName);
    }

    [Fact]
    public async Task MigrationStoppedByALockedLeftoverKeepsTheEncryptedCopyInPlace()
    {
        var (folder, path) = PlainDatabase(walJournal: false);
        // Un resto del diario que no se deja borrar, como si otro proceso lo tuviera bloqueado.
        var leftover = path + "-shm";
        File.WriteAllText(leftover, "");
        static int Chattr(string flag, string file)
        {
            using var process = System.Diagnostics.Process.Start("chattr", new[] { flag, file });
            process.WaitForExit();
            return process.ExitCode;
        }
        if (Chattr("+i", leftover) != 0) return; // sistema de ficheros sin atributo inmutable
        try
        {
            Assert.ThrowsAny<Exception>(() => ClinicDbContextFactory.Configure(folder));
        }
        finally
        {
            Chattr("-i", leftover);
        }

        ClinicDbContextFactory.Configure(folder);
        Assert.False(ClinicDbContextFactory.IsPlainSqlite(path));
        Assert.Equal("Luis Gómez", Assert.Single(await new PatientRepository().GetAllAsync()).FullName);
    }

    [Fact]
    public async Task CheckpointAndCloseAllOnAnOpenDatabase()
    {
        ClinicDb.Fresh();
        var repo = new PatientRepository();
        await repo.AddAsync(new Patient { FirstName = "Eva" });
        ClinicDbContextFactory.Checkpoint();
        ClinicDbContextFactory.CloseAll();
        Assert.Equal(1, await repo.CountAsync());
    }
}
