using System.Security.Cryptography;

public sealed class HmacSha1Signer : SignatureProvider
{
    /// <summary>
    /// The result is always 20 bytes. Keys longer than 64 bytes are first hashed by HMACSHA1.
    /// </summary>
    public byte[] ComputeHmac(byte[] key, byte[] data)
    {
        var hmacsha = new HMACSHA1(key);
        return hmacsha.ComputeHash(data);
    }
}
