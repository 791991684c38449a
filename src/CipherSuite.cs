using System.Security.Cryptography;
using System.Text;

/// <summary>
/// A way PayloadProtector derives its key from a passphrase; Order is the byte that names it in
/// protected data.
/// </summary>
internal abstract class CipherSuite
{
    public abstract byte[] DeriveKey(string passphrase);

    public abstract byte Order();
}

/// <summary>
/// The SHA-256 of the passphrase's UTF-8 bytes, an AES-256 key.
/// </summary>
internal sealed class Sha256Hasher : CipherSuite
{
    public override byte[] DeriveKey(string passphrase)
    {
        using (SHA256 sha = SHA256.Create())
        {
            return sha.ComputeHash(Encoding.UTF8.GetBytes(passphrase ?? string.Empty));
        }
    }

    public override byte Order()
    {
        return 1;
    }
}
