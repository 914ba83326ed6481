/*
 * Hashes login passwords with PBKDF2-SHA256 and a random salt, checks a typed password against a
 * stored value, and wraps settings secrets with Windows DPAPI for the current user. Hash and
 * Verify share Derive. Verify reads the iteration count back from the stored string, so hashes
 * made with another count still verify.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ZenmeDex
{
    /// <summary>
    /// Passwords are kept as "PBKDF2$iterations$salt$hash" (Base64 parts). Rows from older versions
    /// hold the plain text; Verify still accepts them and NeedsUpgrade tells Db.Login to rewrite them.
    /// Settings secrets are protected for the current user and stored as "$ENC$" + Base64.
    /// </summary>
    public static class PasswordHasher
    {
        private const string Prefix = "PBKDF2";
        private const string SecretPrefix = "$ENC$";
        private const int Iterations = 100000, SaltSize = 16, HashSize = 32;

        public static string Hash(string password)
        {
            byte[] salt = new byte[SaltSize];
            // A fresh 16-byte salt on each call makes two hashes of the same password differ.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            return Prefix + "$" + Iterations + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(Derive(password, salt, Iterations));
        }

        public static bool IsHash(string stored)
        {
            var parts = (stored ?? "").Split('$');
            // Requires exactly four $-separated parts, the PBKDF2 tag and a positive iteration
            // count; the Base64 parts are checked only in Verify.
            return parts.Length == 4 && parts[0] == Prefix && int.TryParse(parts[1], out var n) && n > 0;
        }

        public static bool Verify(string password, string stored)
        {
            stored = stored ?? "";
            // For plain-text rows, an empty stored value matches no password.
            if (!IsHash(stored)) return stored.Length > 0 && stored == (password ?? "");
            var parts = stored.Split('$');
            try
            {
                byte[] salt = Convert.FromBase64String(parts[2]), expected = Convert.FromBase64String(parts[3]);
                byte[] actual = Derive(password, salt, int.Parse(parts[1]));
                // Every byte is compared before the result is decided, and a length difference
                // alone makes diff non-zero.
                int diff = actual.Length ^ expected.Length;
                for (int i = 0; i < Math.Min(actual.Length, expected.Length); i++) diff |= actual[i] ^ expected[i];
                return diff == 0;
            }
            catch (FormatException) { return false; }
        }

        public static bool NeedsUpgrade(string stored) => !IsHash(stored);

        public static string ProtectSecret(string secret)
        {
            if (string.IsNullOrEmpty(secret)) return "";
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser);
            return SecretPrefix + Convert.ToBase64String(data);
        }

        public static string UnprotectSecret(string stored)
        {
            stored = stored ?? "";
            // Values without the prefix are returned unchanged; a value that cannot be decrypted
            // for this user gives an empty string.
            if (!stored.StartsWith(SecretPrefix, StringComparison.Ordinal)) return stored;
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored.Substring(SecretPrefix.Length)), null, DataProtectionScope.CurrentUser)); }
            catch { return ""; }
        }

        private static byte[] Derive(string password, byte[] salt, int iterations)
        {
            using (var kdf = new Rfc2898DeriveBytes(password ?? "", salt, iterations, HashAlgorithmName.SHA256)) return kdf.GetBytes(HashSize);
        }
    }
}
