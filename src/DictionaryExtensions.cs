/*
 * Converts a string dictionary to bytes and back using BinaryWriter and BinaryReader. The format
 * is a 32-bit entry count followed by each key and then its value, as length-prefixed strings.
 * Deserialize must read the fields in the same order that Serialize wrote them.
 */
using System.Collections.Generic;
using System.IO;

internal static class DictionaryExtensions
{
    internal static byte[] Serialize(this Dictionary<string, string> dictionary)
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(ms);
                   
        bw.Write(dictionary.Count);

        foreach (KeyValuePair<string, string> item in dictionary)
        {
            bw.Write(item.Key);
            bw.Write(item.Value);
        }

        bw.Flush();

        return ms.ToArray();
    }

    internal static Dictionary<string, string> Deserialize(byte[] array)
    {
        if ((array == null) || (array.Length == 0))
        {
            // Null or empty input gives null, not an empty dictionary. An empty dictionary still
            // serializes to four bytes that hold the count 0.
            return null;
        }

        BinaryReader br = new BinaryReader(new MemoryStream(array)); Dictionary<string, string> output;
                    
        int dictionaryCount = br.ReadInt32();
        
        output = new Dictionary<string, string>(dictionaryCount);

        for (int i = 0; i < dictionaryCount; i++)
        {
            string key = br.ReadString();
            string value = br.ReadString();

            output.Add(key, value);
        }

        return output;
    }
}
