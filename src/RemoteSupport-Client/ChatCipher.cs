/*
 * Encrypts and decrypts chat text with a key that both ends derive from the same session code, so
 * the relay between them carries only base64 ciphertext.
 */
using System.Security.Cryptography;
using System.Text;

namespace RemoteSupport.Client;

/// <summary>The chat's end-to-end encryption: AES-256-CBC, key SHA-256 of the code, IV ahead, base64.</summary>
public static class ChatCipher
{
    public static string Encrypt(string text, string code)
    {
        using var aes = Create(code);
        // Aes.Create draws a random IV, so the same text encrypts differently on each call.
        return Convert.ToBase64String([.. aes.IV, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV)]);
    }

    public static string Decrypt(string base64, string code)
    {
        var data = Convert.FromBase64String(base64);
        using var aes = Create(code);
        // The first 16 bytes are the IV that Encrypt put ahead. Input shorter than 16 bytes makes
        // AsSpan throw.
        return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
    }

    private static Aes Create(string code)
    {
        var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(code));
        return aes;
    }
}
