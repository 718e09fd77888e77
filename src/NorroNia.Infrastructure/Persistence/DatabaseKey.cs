using System.Security.Cryptography;
using System.Text;

namespace NorroNia.Infrastructure.Persistence;

/// <summary>
/// Clave de cifrado de la base de datos, protegida con DPAPI
/// (ProtectedData, disponible en Windows) y atada al usuario local. Así la
/// base de datos no se descifra copiando solo el archivo .db: hace falta
/// además este fichero. NOTA: protección a nivel de aplicación — quien tenga
/// acceso al usuario de Windows puede descifrar.
/// </summary>
public static class DatabaseKey
{
    public const string FileName = "clinic.key";
    /// <summary>
    /// Must stay identical for Protect and Unprotect; changing it makes every existing key file
    /// unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NorroNia.clinic.db.v1");

    public static string PathIn(string dataFolder) => Path.Combine(dataFolder, FileName);
    public static bool Exists(string dataFolder) => File.Exists(PathIn(dataFolder));

    public static string GetOrCreate(string dataFolder, bool allowCreate)
    {
        var path = PathIn(dataFolder);
        if (File.Exists(path))
        {
            try
            {
                var raw = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
                return Encoding.ASCII.GetString(raw);
            }
            catch (CryptographicException)
            {
                // Unprotect fails when the file was protected under another Windows user or
                // machine.
                throw new InvalidOperationException(
                    "La base de datos está cifrada con la clave de otro usuario de Windows u otro equipo. Entra con el usuario de Windows habitual o restaura una copia de seguridad (.pfbak) con su contraseña.");
            }
        }

        if (!allowCreate)
            throw new InvalidOperationException("Falta la clave de cifrado de la base de datos (clinic.key). Restaura una copia de seguridad (.pfbak) con su contraseña.");

        // 32 random bytes become 64 hex characters, which are pure ASCII, so the ASCII encode in
        // Save and decode on read round-trip exactly.
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        Save(dataFolder, key);
        return key;
    }

    /// <summary>Guarda (o actualiza) la clave protegida con DPAPI del usuario local.</summary>
    public static void Save(string dataFolder, string key)
    {
        Directory.CreateDirectory(dataFolder);
        var protectedBytes = ProtectedData.Protect(Encoding.ASCII.GetBytes(key), Entropy, DataProtectionScope.CurrentUser);
        // Overwrites any existing key file.
        File.WriteAllBytes(PathIn(dataFolder), protectedBytes);
    }
}
