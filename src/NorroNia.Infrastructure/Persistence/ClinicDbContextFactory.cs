using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace NorroNia.Infrastructure.Persistence;

public static class ClinicDbContextFactory
{
    /// <summary>
    /// An empty root means Configure has not run, and Create rejects that.
    /// </summary>
    private static string _storageRoot = string.Empty;
    private static string _key = string.Empty;
    private static bool _schemaReady;
    private static readonly object SchemaLock = new();

    public static void Configure(string storageRoot)
    {
        _storageRoot = storageRoot;
        // This is reset so that Create repeats the schema setup against the new root.
        _schemaReady = false;
        Directory.CreateDirectory(_storageRoot);
        var path = DatabasePath;
        // This must be read before the key call, because whether a key may be created depends on
        // it.
        var isPlain = IsPlainSqlite(path);
        // Una base de datos nueva nace cifrada: su clave no existe hasta que se cree.
        _key = DatabaseKey.GetOrCreate(_storageRoot, !File.Exists(path) || isPlain);
        // After this call, DatabasePath holds the encrypted copy.
        if (isPlain) EncryptExistingDatabase();
    }

    public static string DatabasePath => Path.Combine(_storageRoot, "clinic.db");
    /// <summary>Clave de cifrado real, para SqliteConnection u otras conexiones que NO pasen por Create().</summary>
    public static string Key => _key;

    private static string ConnectionString(string path, string? key)
        => new SqliteConnectionStringBuilder { DataSource = path, Password = key ?? "" }.ToString();

    /// <summary>Una cabecera SQLite3 plana es visible, una base cifrada no.</summary>
    public static bool IsPlainSqlite(string path)
    {
        // A missing file, or one shorter than the header, counts as not plain and is never
        // migrated.
        if (!File.Exists(path) || new FileInfo(path).Length < 16) return false;
        var header = new byte[16];
        // The sharing flags let the header be read while other handles keep the database open.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            fs.ReadExactly(header);
        return Encoding.ASCII.GetString(header) == "SQLite format 3\0";
    }

    /// <summary>
    /// Migra una base de datos existente, de una versión anterior sin cifrar, a una cifrada.
    /// Se crea la copia cifrada, se comprueba y se sustituye la original. Si algo falla antes de la
    /// sustitución, la base original intacta sigue en su sitio.
    /// </summary>
    private static void EncryptExistingDatabase()
    {
        var plainPath = DatabasePath;
        var encryptedPath = DatabasePath + ".cifrando";
        // VACUUM INTO needs a target that does not exist yet. A copy left by an interrupted run is
        // removed first.
        if (File.Exists(encryptedPath)) File.Delete(encryptedPath);

        // La base original puede tener cambios aún en el registro WAL.
        using (var source = new SqliteConnection(ConnectionString(plainPath, null) + ";Pooling=False"))
        {
            source.Open();
            using (var checkpoint = source.CreateCommand())
            {
                checkpoint.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                checkpoint.ExecuteNonQuery();
            }
            using (var export = source.CreateCommand())
            {
                // The key travels as a URI parameter so the copy is written encrypted. Single
                // quotes are doubled for the SQL literal.
                export.CommandText = $"VACUUM INTO '{(new Uri(encryptedPath).AbsoluteUri + "?key=" + _key).Replace("'", "''")}';";
                export.ExecuteNonQuery();
            }
        }

        // Comprobación: la copia ha de abrirse con la clave y contener tablas.
        using (var check = new SqliteConnection(ConnectionString(encryptedPath, _key) + ";Pooling=False"))
        {
            check.Open();
            using var count = check.CreateCommand();
            count.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table';";
            // A copy with no tables is rejected here, before the swap, so the original stays in
            // place.
            if (Convert.ToInt32(count.ExecuteScalar()) == 0)
                throw new InvalidOperationException("No se pudo cifrar la base de datos: la copia cifrada está vacía.");
        }

        // Liberar todas las conexiones antes de manipular los ficheros.
        SqliteConnection.ClearAllPools();
        // La copia cifrada ocupa el sitio de la original en un solo paso; la original queda aparte para borrarla.
        var replacedPath = plainPath + ".plano";
        // If File.Replace throws, the plain file remains. On success, the plain file is kept at
        // replacedPath.
        File.Replace(encryptedPath, plainPath, replacedPath);
        // The plain backup and the old journal files are zeroed, then deleted.
        foreach (var leftover in new[] { replacedPath, plainPath + "-wal", plainPath + "-shm" })
        {
            if (!File.Exists(leftover)) continue;
            Overwrite(leftover);
            File.Delete(leftover);
        }
    }

    /// <summary>Sobrescribe el fichero con ceros antes de borrarlo, para que no quede el contenido en claro en disco.</summary>
    private static void Overwrite(string path)
    {
        try
        {
            // The final write is shortened. For example, 150 KiB is written as 64, 64 and 22 KiB.
            // Overshooting `written` only ends the loop.
            var length = new FileInfo(path).Length;
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Write);
            var zero = new byte[64 * 1024];
            long written = 0;
            while (written < length)
            {
                fs.Write(zero, 0, (int)Math.Min(zero.Length, length - written));
                written += zero.Length;
            }
            // Flush(true) pushes the zeros to disk before the caller deletes the file.
            fs.Flush(true);
        }
        catch { }
    }

    public static void Checkpoint()
    {
        // After this runs, the committed data lives in clinic.db with an empty -wal file.
        using var conn = new SqliteConnection(ConnectionString(DatabasePath, _key));
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
        cmd.ExecuteNonQuery();
    }

    /// <summary>Libera todas las conexiones: obligatorio cerrar así antes de restaurar, respaldar o manipular la base.</summary>
    public static void CloseAll() => SqliteConnection.ClearAllPools();

    public static ClinicDbContext Create()
    {
        if (string.IsNullOrEmpty(_storageRoot)) throw new InvalidOperationException("Llama a Configure() antes de usar la factoría.");
        var optionsBuilder = new DbContextOptionsBuilder<ClinicDbContext>();
        optionsBuilder.UseSqlite(ConnectionString(DatabasePath, _key));
        var context = new ClinicDbContext(optionsBuilder.Options);
        // El esquema se crea UNA sola vez por proceso, no en cada apertura del contexto.
        if (!_schemaReady)
        {
            lock (SchemaLock)
            {
                if (!_schemaReady)
                {
                    // This runs first so that Patients and Analyses exist before the extra tables
                    // reference them and the UPDATE touches them.
                    context.Database.EnsureCreated();
                    EnsureNewTables(context);
                    RelocateDataPaths(context);
                    // The flag is set only if EnsureCreated succeeded; the later steps swallow
                    // their own errors.
                    _schemaReady = true;
                }
            }
        }
        return context;
    }

    private static void EnsureNewTables(ClinicDbContext db)
    {
        // Instaladores antiguos no incluían estas tablas; se crean aquí si faltan, sin tocar datos extra.
        try
        {
            // IF NOT EXISTS makes running this on every process start harmless.
            db.Database.ExecuteSqlRaw(@"
CREATE TABLE IF NOT EXISTS Appointments (
    Id TEXT NOT NULL PRIMARY KEY,
    PatientId TEXT NOT NULL,
    StartUtc TEXT NOT NULL,
    DurationMinutes INTEGER NOT NULL,
    AppointmentType TEXT,
    Status TEXT,
    Color TEXT,
    Notes TEXT,
    ReminderEmailSent INTEGER NOT NULL DEFAULT 0,
    ReminderSentAtUtc TEXT NULL,
    WhatsAppReminderSent INTEGER NOT NULL DEFAULT 0,
    WhatsAppSentAtUtc TEXT NULL,
    CreatedAtUtc TEXT NOT NULL,
    UpdatedAtUtc TEXT NOT NULL,
    FOREIGN KEY (PatientId) REFERENCES Patients(Id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS IX_Appointments_StartUtc ON Appointments(StartUtc);
CREATE INDEX IF NOT EXISTS IX_Appointments_PatientId ON Appointments(PatientId);

CREATE TABLE IF NOT EXISTS Settings (
    Key TEXT NOT NULL PRIMARY KEY,
    Value TEXT
);

CREATE TABLE IF NOT EXISTS WorkOrders (
    Id TEXT NOT NULL PRIMARY KEY,
    PatientId TEXT NOT NULL,
    Title TEXT NOT NULL,
    Status TEXT NOT NULL,
    CreatedAt TEXT NOT NULL,
    PrintingAt TEXT NULL,
    FinishedAt TEXT NULL,
    DeliveredAt TEXT NULL,
    UpdatedAt TEXT NOT NULL,
    Grams REAL NOT NULL DEFAULT 0,
    PrintHours REAL NOT NULL DEFAULT 0,
    FilamentPricePerKg REAL NOT NULL DEFAULT 0,
    MachineCostPerHour REAL NOT NULL DEFAULT 0,
    OtherCost REAL NOT NULL DEFAULT 0,
    Price REAL NOT NULL DEFAULT 0,
    Files TEXT NOT NULL DEFAULT '',
    Notes TEXT NOT NULL DEFAULT '',
    ReviewAppointmentId TEXT NULL,
    FOREIGN KEY (PatientId) REFERENCES Patients(Id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS IX_WorkOrders_PatientId ON WorkOrders(PatientId);
CREATE INDEX IF NOT EXISTS IX_WorkOrders_Status ON WorkOrders(Status);

CREATE TABLE IF NOT EXISTS Users (
    Id TEXT NOT NULL PRIMARY KEY,
    UserName TEXT NOT NULL,
    FullName TEXT NOT NULL DEFAULT '',
    Role TEXT NOT NULL DEFAULT '',
    CollegiateNumber TEXT NOT NULL DEFAULT '',
    PasswordHash TEXT NOT NULL DEFAULT '',
    IsActive INTEGER NOT NULL DEFAULT 1,
    CreatedAt TEXT NOT NULL,
    LastLoginAt TEXT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS IX_Users_UserName ON Users(UserName);

CREATE TABLE IF NOT EXISTS AccessLog (
    Id TEXT NOT NULL PRIMARY KEY,
    Time TEXT NOT NULL,
    UserId TEXT NULL,
    UserName TEXT NOT NULL DEFAULT '',
    Action TEXT NOT NULL DEFAULT '',
    PatientId TEXT NULL,
    PatientName TEXT NOT NULL DEFAULT '',
    Detail TEXT NOT NULL DEFAULT '',
    Computer TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_AccessLog_Time ON AccessLog(Time);
");
            // Columnas añadidas después del despliegue (sin marca de versión: idempotentes).
            AddColumnIfMissing(db, "Patients", "Dni", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfMissing(db, "Patients", "AcceptsWhatsApp", "INTEGER NOT NULL DEFAULT 0");
            AddColumnIfMissing(db, "Patients", "AcceptsEmail", "INTEGER NOT NULL DEFAULT 1");
            // These cover Appointments tables created by an older form of the CREATE above. On new
            // tables they already exist and are skipped.
            AddColumnIfMissing(db, "Appointments", "WhatsAppReminderSent", "INTEGER NOT NULL DEFAULT 0");
            AddColumnIfMissing(db, "Appointments", "WhatsAppSentAtUtc", "TEXT NULL");

            // Unifica la denominación de las huellas según el índice de arco (umbrales 0,21 y 0,26).
            db.Database.ExecuteSqlRaw(@"
UPDATE Analyses SET ArchMorphology = CASE
    WHEN ArchIndex <= 0 THEN 'Sin datos'
    WHEN ArchIndex < 0.19 THEN 'Huella de arco alto'
    WHEN ArchIndex < 0.21 THEN 'Huella de arco medio-alto (en el límite)'
    WHEN ArchIndex <= 0.26 THEN 'Huella de arco medio'
    WHEN ArchIndex <= 0.28 THEN 'Huella de arco medio-bajo (en el límite)'
    ELSE 'Huella de arco bajo' END
WHERE ArchMorphology NOT LIKE 'Huella%' AND ArchMorphology <> 'Sin datos';");
        }
        catch
        {
            // mejor esfuerzo: el esquema base ya se crea con EnsureCreated
        }
    }

    /// <summary>
    /// Las rutas guardadas (escaneos, STL) son absolutas de la máquina donde se capturaron: al mover o copiar
    /// la carpeta de datos a otro equipo o usuario dejan de existir. Si no se encuentra el fichero en su ruta
    /// guardada, se reubica por el tramo "patients\..." en la carpeta de almacenamiento actual.
    /// </summary>
    private static void RelocateDataPaths(ClinicDbContext db)
    {
        try
        {
            RelocateColumn(db, "Scans", "StoredFilePath");
            RelocateColumn(db, "InsoleProjects", "ExportedStlPath");
        }
        catch { /* mejor esfuerzo: sin ruta no se muestra el archivo, pero la base queda intacta */ }
    }

    private static void RelocateColumn(ClinicDbContext db, string table, string column)
    {
        var conn = db.Database.GetDbConnection();
        // The connection is closed again only if it was opened here, so EF's own connection state
        // is left as found.
        var wasClosed = conn.State != System.Data.ConnectionState.Open;
        if (wasClosed) conn.Open();
        try
        {
            var fixes = new List<(string Id, string Path)>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = $"SELECT Id, {column} FROM {table} WHERE {column} IS NOT NULL AND {column} <> ''";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var current = reader.GetString(1);
                    if (File.Exists(current)) continue;
                    // LastIndexOf takes the last patients segment. The +1 drops its leading
                    // backslash so Path.Combine keeps the root, for example root +
                    // "patients\42\scan.stl".
                    var marker = current.LastIndexOf("\\patients\\", StringComparison.OrdinalIgnoreCase);
                    if (marker < 0) continue;
                    var relocated = Path.Combine(_storageRoot, current.Substring(marker + 1));
                    // A path is rewritten only when the file exists at the new place. Otherwise
                    // the stored value stays.
                    if (File.Exists(relocated)) fixes.Add((reader.GetString(0), relocated));
                }
            }
            // The updates run only after the reader is disposed, on the same connection.
            foreach (var (id, path) in fixes)
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = $"UPDATE {table} SET {column} = $path WHERE Id = $id";
                    var p = cmd.CreateParameter(); p.ParameterName = "$path"; p.Value = path; cmd.Parameters.Add(p);
                    var i = cmd.CreateParameter(); i.ParameterName = "$id"; i.Value = id; cmd.Parameters.Add(i);
                    cmd.ExecuteNonQuery();
                }
        }
        finally
        {
            if (wasClosed) conn.Close();
        }
    }

    private static void AddColumnIfMissing(ClinicDbContext db, string table, string column, string definition)
    {
        var conn = db.Database.GetDbConnection();
        var wasClosed = conn.State != System.Data.ConnectionState.Open;
        if (wasClosed) conn.Open();
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA table_info(" + table + ")";
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                    if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                        return; // ya existe
            }
            using var alter = conn.CreateCommand();
            // SQLite will not add a NOT NULL column without a default, so every definition with
            // NOT NULL above carries a DEFAULT.
            alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}";
            alter.ExecuteNonQuery();
        }
        finally
        {
            if (wasClosed) conn.Close();
        }
    }
}
