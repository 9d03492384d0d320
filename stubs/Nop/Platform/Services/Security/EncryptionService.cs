// Stand-in for nopCommerce (Nop.Services.Security): written from the plugin's calls, not nopCommerce's code.
using System.Security.Cryptography;
using System.Text;
using Nop.Core.Domain.Security;

namespace Nop.Services.Security;

/// <summary>
/// Symmetric encryption of stored secrets
/// </summary>
public interface IEncryptionService
{
    string EncryptText(string plainText);

    string DecryptText(string cipherText);
}

/// <summary>
/// AES-256-CBC; the key is derived (SHA-256) from the stand-in's own passphrase; the result is base64 of IV + cipher text
/// </summary>
public class EncryptionService : IEncryptionService
{
    private static readonly byte[] _key = SHA256.HashData(Encoding.UTF8.GetBytes(SecurityDefaults.EncryptionPassphrase));

    public virtual string EncryptText(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
            return plainText;

        using var aes = Aes.Create();
        aes.Key = _key;
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);

        return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
    }

    public virtual string DecryptText(string cipherText)
    {
        if (string.IsNullOrEmpty(cipherText))
            return cipherText;

        var data = Convert.FromBase64String(cipherText);
        using var aes = Aes.Create();
        aes.Key = _key;
        var ivLength = aes.BlockSize / 8;
        if (data.Length <= ivLength)
            throw new CryptographicException("The cipher text is too short.");

        var plain = aes.DecryptCbc(data.AsSpan(ivLength), data.AsSpan(0, ivLength));

        return Encoding.UTF8.GetString(plain);
    }
}
