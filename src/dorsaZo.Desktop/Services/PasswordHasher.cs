/*
 * Produces random salts and stores PIN hashes as Base64 SHA-256 of the salt followed by the
 * client's PIN hash, comparing them in fixed time.
 */
using System.Security.Cryptography;
using System.Text;

namespace dorsaZo.Desktop.Services;

public static class PasswordHasher
{
    public static string GenerateSalt() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    // Salts the client-supplied PIN hash again before it is stored.
    public static string HashPin(string pinHash, string salt)
    {
        var input = salt + pinHash;
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
    }

    public static bool VerifyPin(string inputPinHash, string storedHash, string salt)
    {
        // A null stored hash fails; FixedTimeEquals returns false when the lengths differ. It
        // compares the bytes of the two Base64 strings.
        if (storedHash is null)
            return false;
        var computed = Encoding.UTF8.GetBytes(HashPin(inputPinHash, salt));
        var expected = Encoding.UTF8.GetBytes(storedHash);
        return CryptographicOperations.FixedTimeEquals(computed, expected);
    }
}
