/*
 * Turns passwords into self-describing PBKDF2 strings and checks them, and issues and looks up
 * access tokens stored as AccessToken rows through Sql. Verify reads the scheme, iteration count
 * and salt back out of the stored string, so it does not depend on the current constants. Tokens
 * have a sliding expiry: Create sets it Lifetime ahead, and Find can push it forward again.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Garmerio.Core.Models;

namespace Garmerio.Core.Services
{
    /// <summary>
    /// Stored passwords: "pbkdf2-sha256$iterations$salt$hash" (PBKDF2-SHA256, 16-byte random salt per hash, 32-byte hash, Base64).
    /// </summary>
    internal static class Passwords
    {
        private const string Scheme = "pbkdf2-sha256";
        private const int Iterations = 100000;

        /// <summary>
        /// For example, 16 salt bytes encode to 24 Base64 characters and 32 hash bytes to 44,
        /// giving four '$'-separated parts with 100000 as the second.
        /// </summary>
        public static string Hash(string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, 32);
            return string.Join("$", Scheme, Iterations, Convert.ToBase64String(salt), Convert.ToBase64String(hash));
        }

        public static bool IsHash(string text)
        {
            return Parse(text, out _, out _, out _);
        }

        public static bool Verify(string password, string stored)
        {
            // A null password, or any stored text that Parse rejects, gives false rather than an
            // exception.
            if (password == null || !Parse(stored, out int iterations, out byte[] salt, out byte[] hash))
            {
                return false;
            }
            // Uses the stored iteration count and hash length, so hashes made with other settings
            // still verify.
            byte[] given = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, hash.Length);
            // The comparison takes the same time wherever the bytes first differ.
            return CryptographicOperations.FixedTimeEquals(given, hash);
        }

        private static bool Parse(string text, out int iterations, out byte[] salt, out byte[] hash)
        {
            iterations = 0;
            salt = hash = null;
            string[] parts = text?.Split('$');
            // Null text is rejected, as is anything without exactly four parts, the known scheme
            // and a positive integer count.
            if (parts == null || parts.Length != 4 || parts[0] != Scheme || !int.TryParse(parts[1], out iterations) || iterations < 1)
            {
                return false;
            }
            // One buffer, sized to the hash's Base64 text, takes both decodes. A salt that decodes
            // to more bytes than that fails the parse. Each slice is copied out before the buffer
            // is reused.
            Span<byte> buffer = new byte[parts[3].Length];
            if (!Convert.TryFromBase64String(parts[2], buffer, out int saltLength) || saltLength == 0)
            {
                return false;
            }
            salt = buffer.Slice(0, saltLength).ToArray();
            if (!Convert.TryFromBase64String(parts[3], buffer, out int hashLength) || hashLength == 0)
            {
                return false;
            }
            hash = buffer.Slice(0, hashLength).ToArray();
            return true;
        }
    }

    /// <summary>
    /// Access tokens, one AccessToken row each: a random Guid valid for Lifetime after it is issued or last extended.
    /// </summary>
    internal static class Tokens
    {
        public static readonly TimeSpan Lifetime = TimeSpan.FromHours(24);

        public static async Task<AccessToken> Create(Guid userId)
        {
            AccessToken token = new AccessToken { Token = Guid.NewGuid(), UserId = userId, Expiration = DateTime.UtcNow.Add(Lifetime) };
            // Expired rows of every user are purged in the same batch that inserts the new token.
            await Sql.Execute($"DELETE FROM {Sql.Table(typeof(AccessToken))} WHERE [Expiration] < @now; "
                + $"INSERT INTO {Sql.Table(typeof(AccessToken))} ([Token], [UserId], [Expiration]) VALUES (@token, @user, @expiration);",
                ("@now", DateTime.UtcNow), ("@token", token.Token), ("@user", userId), ("@expiration", token.Expiration));
            return token;
        }

        /// <summary>The unexpired token, its expiry moved to Lifetime from now when extend is set; null if unknown or expired.</summary>
        public static async Task<AccessToken> Find(Guid token, bool extend)
        {
            // Only a row whose expiry is still after now matches, so an expired token reads as
            // unknown.
            AccessToken found = (await Sql.Query(
                $"SELECT [UserId], [Expiration] FROM {Sql.Table(typeof(AccessToken))} WHERE [Token] = @token AND [Expiration] > @now",
                r => new AccessToken { Token = token, UserId = Sql.Value<Guid>(r, 0), Expiration = Sql.Value<DateTime>(r, 1) },
                ("@token", token), ("@now", DateTime.UtcNow))).FirstOrDefault();
            // With extend, the expiry moves to Lifetime from now on both the returned object and
            // the row. Without it, the row is left as it is.
            if (found != null && extend)
            {
                found.Expiration = DateTime.UtcNow.Add(Lifetime);
                await Sql.Execute($"UPDATE {Sql.Table(typeof(AccessToken))} SET [Expiration] = @expiration WHERE [Token] = @token",
                    ("@expiration", found.Expiration), ("@token", token));
            }
            return found;
        }
    }
}
