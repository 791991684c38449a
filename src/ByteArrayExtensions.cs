/*
 * Extension helpers for byte arrays: ToHexString writes each byte as two lowercase hex digits, and
 * ContentEquals compares two arrays element by element.
 */
using System.Linq;

internal static partial class ByteArrayExtensions
{
    internal static string ToHexString(this byte[] array)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder(); 

        foreach (byte b in array)
        {
            // The "x2" format pads every byte to two digits, so {0x0A, 0xFF} becomes "0aff".
            sb.Append(b.ToString("x2"));
        }

        return sb.ToString(); 
    }

    internal static bool ContentEquals(this byte[] first, byte[] second)
    {
        // Two null arrays count as equal, but one null and one non-null array do not.
        if ((first == null) || (second == null))
        {
            return (first == second);
        }

        if (first.Length != second.Length)
        {
            return false;
        }

        for (int i = 0; i < first.Length; i++)
        {
            if (first[i] != second[i])
            {
                return false;
            }
        }
        
        return true;
    }
}
