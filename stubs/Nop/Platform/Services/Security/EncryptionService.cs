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
    string EncryptText(string plainText, string encryptionPrivateKey = "");

    string DecryptText(string cipherText, string encryptionPrivateKey = "");
}

/// <summary>
/// AES-256-CBC; the key is derived (SHA-256) from the given private key or else the stand-in's own
/// passphrase; the result is base64 of IV + cipher text
/// </summary>
public class EncryptionService : IEncryptionService
{
    protected static byte[] DeriveKey(string encryptionPrivateKey)
    {
        var passphrase = string.IsNullOrEmpty(encryptionPrivateKey) ? SecurityDefaults.EncryptionPassphrase : encryptionPrivateKey;

        return SHA256.HashData(Encoding.UTF8.GetBytes(passphrase));
    }

    public virtual string EncryptText(string plainText, string encryptionPrivateKey = "")
    {
        if (string.IsNullOrEmpty(plainText))
            return plainText;

        using var aes = Aes.Create();
        aes.Key = DeriveKey(encryptionPrivateKey);
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);

        return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
    }

    public virtual string DecryptText(string cipherText, string encryptionPrivateKey = "")
    {
        if (string.IsNullOrEmpty(cipherText))
            return cipherText;

        var data = Convert.FromBase64String(cipherText);
        using var aes = Aes.Create();
        aes.Key = DeriveKey(encryptionPrivateKey);
        var ivLength = aes.BlockSize / 8;
        if (data.Length <= ivLength)
            throw new CryptographicException("The cipher text is too short.");

        var plain = aes.DecryptCbc(data.AsSpan(ivLength), data.AsSpan(0, ivLength));

        return Encoding.UTF8.GetString(plain);
    }
}
