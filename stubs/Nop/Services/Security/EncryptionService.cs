// Stand-in for nopCommerce's encryption service: salts, password hashes and text encrypted with the store's key.
using System;
using System.Security.Cryptography;
using System.Text;
using Nop.Core.Domain.Security;

namespace Nop.Services.Security;

public partial interface IEncryptionService
{
    string CreateSaltKey(int size);
    string CreatePasswordHash(string password, string saltKey, string passwordFormat);
    string EncryptText(string plainText);
}

public partial class EncryptionService : IEncryptionService
{
    protected readonly SecuritySettings _securitySettings;

    public EncryptionService(SecuritySettings securitySettings)
    {
        _securitySettings = securitySettings;
    }

    public virtual string CreateSaltKey(int size) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(size));

    /// <summary>Hex hash of password + salt by the named algorithm (e.g. SHA512)</summary>
    public virtual string CreatePasswordHash(string password, string saltKey, string passwordFormat)
    {
        var algorithm = new HashAlgorithmName(passwordFormat.ToUpperInvariant());
        return Convert.ToHexString(CryptographicOperations.HashData(algorithm, Encoding.UTF8.GetBytes(string.Concat(password, saltKey))));
    }

    /// <summary>AES with a key derived from the encryption key setting; a random IV is stored before the cipher text</summary>
    public virtual string EncryptText(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
            return plainText;

        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(_securitySettings.EncryptionKey ?? string.Empty));
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);

        return Convert.ToBase64String([.. aes.IV, .. cipher]);
    }
}
