// Sustituto de DPAPI de Windows (System.Security.Cryptography.ProtectedData): el paquete
// publicado lanza PlatformNotSupportedException fuera de Windows. Cifra con AES-GCM bajo un
// secreto aleatorio del usuario actual, guardado en un fichero que sólo él puede leer; la
// entropía va como datos asociados. Datos de otro secreto u otra entropía no se descifran.
namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }

    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private static readonly object SecretLock = new();

        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var result = new byte[NonceSize + TagSize + userData.Length];
            using var aes = new AesGcm(UserSecret(), TagSize);
            aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize),
                optionalEntropy ?? Array.Empty<byte>());
            nonce.CopyTo(result, 0);
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
                throw new CryptographicException("Datos protegidos no válidos.");
            var plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using var aes = new AesGcm(UserSecret(), TagSize);
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy ?? Array.Empty<byte>());
            return plain;
        }

        /// <summary>Secreto del usuario actual; se crea la primera vez, legible sólo por él.</summary>
        private static byte[] UserSecret()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.Create), "dpapi");
            var path = Path.Combine(folder, "user.secret");
            lock (SecretLock)
            {
                if (File.Exists(path)) return File.ReadAllBytes(path);
                Directory.CreateDirectory(folder);
                var secret = RandomNumberGenerator.GetBytes(32);
                var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                using (var fs = new FileStream(path, options)) fs.Write(secret);
                return secret;
            }
        }
    }
}
