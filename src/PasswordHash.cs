using System;
using System.Security.Cryptography;

namespace AudioUploader
{
    /// <summary>
    /// Keeps a user's password as a salted PBKDF2 hash, "pbkdf2$salt$hash" in Base64, so the records hold
    /// no password.
    /// </summary>
    public static class PasswordHash
    {
        const string Prefix = "pbkdf2$";

        public static string Create(string password)
        {
            var salt = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            return Create(password, salt);
        }

        /// <summary>
        /// A record saved before passwords were hashed holds the password itself, and is matched as it is.
        /// </summary>
        public static bool Matches(string stored, string password)
        {
            if (stored == null || !stored.StartsWith(Prefix))
            {
                return stored == password;
            }
            return Create(password, Convert.FromBase64String(stored.Split('$')[1])) == stored;
        }

        static string Create(string password, byte[] salt)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, 10000))
            {
                return Prefix + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(pbkdf2.GetBytes(32));
            }
        }
    }
}
