/*
 * Returns a copy of data with each byte XORed against the key, repeating the key as needed, and
 * leaves the input array unchanged.
 */
using System;

internal static partial class ByteArrayExtensions {
    public static byte[] XorWithKey(this byte[] data, byte[] key) {
        byte[] buffer = new byte[data.Length];
        Array.Copy(data, buffer, buffer.Length);
        int indexKey = 0;
        int indexBuffer = 0;
        while (indexBuffer < buffer.Length) {
            // Wrapping makes a 3-byte key cover positions 0,1,2,0,1 and so on. An empty key with
            // non-empty data throws on the index.
            if (indexKey == key.Length) {
                indexKey = 0;
            }
            buffer[indexBuffer] ^= key[indexKey];
            indexBuffer++;
            indexKey++;
        }
        return buffer;
    }
}
