/// <summary>
/// Computes a 32-bit FNV-1a hash over a string's UTF-16 chars. A null string gives 0, and an empty
/// string gives 2166136261.
/// </summary>
internal sealed class Fnv1aHash 
{
    internal static uint ComputeHash(string value)
    {
        uint hash = default(uint);
        if (value != null)
        {
            hash = 2166136261;

            for (int i = 0; i < value.Length; i++)
            {
                hash = (value[i] ^ hash) * 16777619;
            }
        }

        return hash;
    }
}
