/// <summary>
/// Hashes a string by XORing each UTF-16 char into a 32-bit value, then multiplying by a fixed
/// constant; null gives 0.
/// </summary>
internal sealed class HashHelper
{
    internal static uint ComputeHash(string text)
    {
        uint hash = 0;

        if (null != text)
        {
            hash = 0x811c9dc5;

            for (int i = 0; i < text.Length; i++)
            {
                hash = (text[i] ^ hash) * 0x01000193;
            }
        }

        return hash;
    }
}
