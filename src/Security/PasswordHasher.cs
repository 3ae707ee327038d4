using System;
using System.Globalization;
using System.Security.Cryptography;

namespace OutPOSt.Security
{
    /// <summary>
    /// Salted PBKDF2-SHA256 hashes of PINs and passwords, stored as
    /// "PBKDF2$iterations$salt$hash" with Base64 salt and hash.
    /// </summary>
    public static class PasswordHasher
    {
        private const string Scheme = "PBKDF2";
        private const int Iterations = 100000;
        private const int SaltBytes = 16;
        private const int HashBytes = 32;

        public static string Hash(string secret)
        {
            if (secret == null) throw new ArgumentNullException("secret");
            byte[] salt = new byte[SaltBytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            byte[] hash = Derive(secret, salt, Iterations, HashBytes);
            return Scheme + "$" + Iterations.ToString(CultureInfo.InvariantCulture) + "$" +
                   Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
        }

        /// <summary>False for a wrong secret and for a stored value that is not a hash of this scheme.</summary>
        public static bool Verify(string secret, string storedHash)
        {
            if (secret == null || string.IsNullOrEmpty(storedHash)) return false;
            string[] parts = storedHash.Split('$');
            if (parts.Length != 4 || parts[0] != Scheme) return false;
            int iterations;
            if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out iterations) || iterations < 1) return false;
            byte[] salt, expected;
            try
            {
                salt = Convert.FromBase64String(parts[2]);
                expected = Convert.FromBase64String(parts[3]);
            }
            catch (FormatException) { return false; }
            if (salt.Length == 0 || expected.Length == 0) return false;
            byte[] actual = Derive(secret, salt, iterations, expected.Length);
            // Compares every byte so the time taken does not depend on where the first difference is.
            int diff = 0;
            for (int i = 0; i < expected.Length; i++) diff |= expected[i] ^ actual[i];
            return diff == 0;
        }

        private static byte[] Derive(string secret, byte[] salt, int iterations, int length)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(secret, salt, iterations, HashAlgorithmName.SHA256))
                return pbkdf2.GetBytes(length);
        }
    }
}
