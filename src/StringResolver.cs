using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

/// <summary>
/// Resolves numeric ids to strings read from an embedded resource, caching results so each id is
/// decoded at most once while it stays cached.
/// </summary>
internal static class StringResolver
{
    /// <summary>
    /// Open-addressing hash table keyed by int with linear probing. The table size is always a
    /// power of two, so "hash &amp; size - 1" picks the home slot.
    /// </summary>
    internal sealed class StringCache
    {
        /// <summary>
        /// A slot is free when Value is null. Hash alone cannot mark a free slot because 0 is a
        /// valid hash.
        /// </summary>
        internal struct CacheEntry
        {
            public int Hash;

            public string Value;
        }

        private CacheEntry[] entries;

        private int count;

        public StringCache()
        {
            entries = new CacheEntry[16];
        }

        /// <summary>
        /// Rounds twice the requested capacity up to a power of two of at least 16. For example, 20
        /// becomes 40, then 64. If doubling overflows to a negative size, it falls back to 16.
        /// </summary>
        public StringCache(int capacity)
        {
            int size = 16;
            capacity <<= 1;
            while (size < capacity && size > 0)
            {
                size <<= 1;
            }
            if (size < 0)
            {
                size = 16;
            }
            entries = new CacheEntry[size];
        }

        public int GetCount()
        {
            return count;
        }

        /// <summary>
        /// Doubles the table and re-inserts every live entry at its new home slot. If doubling
        /// would overflow, the current table is kept as it is.
        /// </summary>
        private void Grow()
        {
            CacheEntry[] oldEntries = entries;
            int oldSize = oldEntries.Length;
            int newSize = oldSize * 2;
            if (newSize <= 0)
            {
                return;
            }
            CacheEntry[] newEntries = new CacheEntry[newSize];
            int newCount = 0;
            for (int i = 0; i < oldSize; i++)
            {
                string value = oldEntries[i].Value;
                if (value != null)
                {
                    int hash = oldEntries[i].Hash;
                    // Subtraction binds tighter than &, so this is hash & (newSize - 1).
                    int slot = hash & newSize - 1;
                    while (true)
                    {
                        if (newEntries[slot].Value == null)
                        {
                            newEntries[slot].Value = value;
                            newEntries[slot].Hash = hash;
                            newCount++;
                            break;
                        }
                        slot++;
                        if (slot >= newSize)
                        {
                            slot = 0;
                        }
                    }
                }
            }
            entries = newEntries;
            count = newCount;
        }

        /// <summary>
        /// Probes from the home slot until the hash matches or a free slot ends the chain. The
        /// table never fills, because Insert grows it past half full, so the loop always ends.
        /// </summary>
        public string Find(int hash)
        {
            CacheEntry[] table = entries;
            int size = table.Length;
            int slot = hash & size - 1;
            string result = null;
            while (true)
            {
                if (table[slot].Hash == hash)
                {
                    result = table[slot].Value;
                    break;
                }
                if (table[slot].Value == null)
                {
                    break;
                }
                slot++;
                if (slot >= size)
                {
                    slot = 0;
                }
            }
            return result;
        }

        /// <summary>
        /// Inserting an existing hash replaces its value and leaves count unchanged. Only a new key
        /// adds to count, and the table grows once count exceeds half the size.
        /// </summary>
        public void Insert(int hash, string value)
        {
            CacheEntry[] table = entries;
            int size = table.Length;
            int limit = size >> 1;
            int slot = hash & size - 1;
            bool isEmpty;
            while (true)
            {
                int existingHash = table[slot].Hash;
                isEmpty = (table[slot].Value == null);
                if (existingHash == hash || isEmpty)
                {
                    break;
                }
                slot++;
                if (slot >= size)
                {
                    slot = 0;
                }
            }
            table[slot].Value = value;
            if (!isEmpty)
            {
                return;
            }
            table[slot].Hash = hash;
            count++;
            if (count > limit)
            {
                Grow();
            }
        }
    }

    /// <summary>
    /// Reads little-endian integers and byte runs from the resource stream. For example, bytes 34
    /// 12 read as the Int16 0x1234.
    /// </summary>
    private sealed class PayloadReader
    {
        private System.IO.Stream stream;

        private byte[] buffer;

        public PayloadReader(System.IO.Stream source)
        {
            stream = source;
            buffer = new byte[4];
        }

        public System.IO.Stream GetStream()
        {
            return stream;
        }

        public short ReadInt16()
        {
            Fill(2);
            return (short)(buffer[0] | (buffer[1] << 8));
        }

        public int ReadInt32()
        {
            Fill(4);
            return buffer[0] | (buffer[1] << 8) | (buffer[2] << 16) | (buffer[3] << 24);
        }

        private void ThrowEndOfStream()
        {
            throw new System.IO.EndOfStreamException();
        }

        /// <summary>
        /// Keeps reading until exactly length bytes are in the buffer, because Stream.Read may
        /// return fewer. A premature end throws EndOfStreamException rather than leaving stale
        /// bytes.
        /// </summary>
        private void Fill(int length)
        {
            if (length == 1)
            {
                int value = stream.ReadByte();
                if (value == -1)
                {
                    ThrowEndOfStream();
                }
                buffer[0] = (byte)value;
                return;
            }
            int offset = 0;
            int read;
            do
            {
                read = stream.Read(buffer, offset, length - offset);
                if (read == 0)
                {
                    ThrowEndOfStream();
                }
                offset += read;
            }
            while (offset < length);
        }

        public void Close()
        {
            System.IO.Stream current = stream;
            stream = null;
            if (current != null)
            {
                current.Close();
            }
            buffer = null;
        }

        /// <summary>
        /// Unlike Fill, a short stream does not throw. The result is trimmed to the bytes actually
        /// read, so callers may get fewer than length.
        /// </summary>
        public byte[] ReadBytes(int length)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            byte[] result = new byte[length];
            int offset = 0;
            do
            {
                int read = stream.Read(result, offset, length);
                if (read == 0)
                {
                    break;
                }
                offset += read;
                length -= read;
            }
            while (length > 0);
            if (offset != result.Length)
            {
                byte[] trimmed = new byte[offset];
                System.Buffer.BlockCopy(result, 0, trimmed, 0, offset);
                result = trimmed;
            }
            return result;
        }
    }

    private enum StateFlags
    {
        Unresolved = 1,
        Reflection = 4,
        Known = 16
    }

    private static StringCache cache;

    private static byte[] tokenKey;

    private static StateFlags callerState;

    private static short entryKeyLength;

    private static PayloadReader reader;

    private static byte[] sharedKey;

    private static int streamKey;

    private static int initialKey;

    private static int checkFlags;

    /// <summary>
    /// Runs once per AppDomain. It derives initialKey from which frame triggered type
    /// initialisation and records the outcome in callerState, which Decode later folds into its
    /// key.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static StringResolver()
    {
        int seed = -1173884621;
        int mask = -618407957 ^ seed;
        cache = new StringCache(455873863 - seed ^ mask);
        int depth = 2;
        StackTrace trace = new StackTrace(depth, fNeedFileInfo: false);
        depth -= 2;
        StackFrame frame = trace.GetFrame(depth);
        int frameIndex = depth;
        if (frame == null)
        {
            trace = new StackTrace();
            frameIndex = 1;
            frame = trace.GetFrame(frameIndex);
        }
        int key = -~~-(-~~-(-~~((seed ^ -685971991) + mask))) ^ -~~-(-~-~-~~(141670953 - seed - mask));
        MethodBase method = frame?.GetMethod();
        if (frame != null)
        {
            key ^= -~~-(-~-~~(seed + -765839962 ^ mask));
        }
        Type declaringType = method?.DeclaringType;
        if (declaringType == typeof(RuntimeMethodHandle))
        {
            callerState = StateFlags.Reflection | callerState;
            key ^= (618409340 ^ seed) + mask + depth;
        }
        else if (declaringType == null)
        {
            if (IsTrustedCaller(trace, frameIndex))
            {
                callerState |= StateFlags.Known;
                key ^= ~-~-(-~-~~-~(1491301877 - seed ^ mask)) - depth;
            }
            else
            {
                key ^= -~-~~-(-~~-~((seed ^ -618371311) - mask));
                callerState |= StateFlags.Unresolved;
            }
        }
        else
        {
            key ^= -~~-~-~-~(1491299444 - seed + mask) - depth;
            callerState |= StateFlags.Known;
        }
        initialKey = key + initialKey;
    }

    /// <summary>
    /// The lock on the cache also serialises Decode, which shares one reader, its stream position
    /// and the static keys across all threads.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static string Resolve(int id)
    {
        StringCache lockObject = cache;
        string result;
        lock (lockObject)
        {
            string text = cache.Find(id);
            result = ((text != null) ? text : Decode(id, cacheResult: true));
        }
        return result;
    }

    /// <summary>
    /// On first use it opens the resource and derives streamKey. Later calls reuse streamKey until
    /// the reader is released.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string Decode(int id, bool cacheResult)
    {
        int seed = 2065895152;
        int mask = 898936601 - seed;
        string text;
        // The loop only repeats for redirect entries, which point to another id whose text should
        // already be cached.
        while (true)
        {
            int key;
            if (reader == null)
            {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                checkFlags |= (1048968361 ^ seed) + mask;
                StringBuilder nameBuilder = new StringBuilder();
                int pair = seed + 1599189313 - mask;
                nameBuilder.Append((char)pair).Append((char)(pair >> 16));
                pair = 362712850 - seed ^ mask;
                nameBuilder.Append((char)(pair >> 16)).Append((char)pair);
                pair = (seed ^ 514683177) + mask;
                nameBuilder.Append((char)(pair >> 16)).Append((char)pair);
                pair = 362516241 - seed ^ mask;
                nameBuilder.Append((char)(pair >> 16)).Append((char)pair);
                pair = seed + -361598744 + mask;
                nameBuilder.Append((char)pair).Append((char)(pair >> 16));
                pair = 1436143386 - seed - mask;
                nameBuilder.Append((char)pair).Append((char)(pair >> 16));
                pair = (seed ^ 515010862) + mask;
                nameBuilder.Append((char)pair).Append((char)(pair >> 16));
                System.IO.Stream payload = executingAssembly.GetManifestResourceStream(nameBuilder.ToString());
                int depth = 2;
                StackTrace trace = new StackTrace(depth, fNeedFileInfo: false);
                checkFlags ^= 898943071 - seed - mask | depth;
                depth -= 2;
                StackFrame frame = trace.GetFrame(depth);
                int frameIndex = depth;
                if (frame == null)
                {
                    trace = new StackTrace();
                    frameIndex = 1;
                    frame = trace.GetFrame(frameIndex);
                }
                MethodBase method = frame?.GetMethod();
                checkFlags ^= depth + (seed ^ -1051546023 ^ mask);
                Type declaringType = method?.DeclaringType;
                if (frame == null)
                {
                    checkFlags ^= -1061894278 - seed + mask;
                }
                bool untrusted = (declaringType == typeof(RuntimeMethodHandle));
                checkFlags ^= seed ^ -1051545991 ^ mask;
                if (!untrusted)
                {
                    untrusted = (declaringType == null);
                    if (untrusted)
                    {
                        if (IsTrustedCaller(trace, frameIndex))
                        {
                            untrusted = false;
                        }
                        else
                        {
                            checkFlags ^= -1061894310 - seed + mask;
                        }
                    }
                }
                if (untrusted)
                {
                    checkFlags ^= 32;
                }
                checkFlags ^= 1062120095 + seed - mask | (1 + depth);
                reader = new PayloadReader(payload);
                // A non-zero length means one shared key for all entries. Zero means each entry
                // carries its own key, with entryKeyLength giving a fixed size, or -1 meaning a
                // per-entry length.
                short keyLength = (short)(reader.ReadInt16() ^ (short)(-~~-~-~-~(1051542550 ^ seed ^ mask)));
                if (keyLength == 0)
                {
                    entryKeyLength = (short)(reader.ReadInt16() ^ (short)(-~~-~-~-~(-1062101665 - seed + mask)));
                }
                else
                {
                    sharedKey = reader.ReadBytes(keyLength);
                }
                AssemblyName assemblyName = GetAssemblyName(executingAssembly);
                tokenKey = GetPublicKeyToken(assemblyName);
                // initialKey is consumed and then zeroed, so the static-constructor contribution
                // is used only once.
                key = initialKey;
                initialKey = 0;
                key ^= seed + -1296743012 - mask;
                key ^= (int)TickCounter.GetTicks();
                key ^= 1064272159 - seed ^ mask;
                key ^= 1104311261 + seed + mask;
                int mix = key + (-905329421 ^ seed ^ mask) ^ -949754650 - seed + mask;
                int offset = 0;
                Sequences.CountingSource source = new Sequences.CountingSource((seed ^ -1051545897) - mask) { Seed = mix };
                ValueSequence<int> sequence = source;
                ValueEnumerator<int> enumerator = sequence.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        int current = enumerator.GetCurrent();
                        mix ^= current - offset;
                        offset += mix >> 1;
                    }
                }
                finally
                {
                    if (enumerator != null)
                    {
                        enumerator.Dispose();
                    }
                }
                key ^= -~~-(-~-~-~~(seed ^ 188030522 ^ mask));
                int scramble = (seed + 1062118804 ^ mask) * mix % (926678278 - seed - mask);
                key = scramble + key;
                streamKey = key;
                checkFlags = checkFlags & 1167371915 - seed - mask ^ (seed ^ 1051554987) + mask;
                if (((int)callerState & -~-~~-~-(-~~(-1062113591 - seed ^ mask))) == 0)
                {
                    checkFlags = seed + -898892639 + mask;
                }
            }
            else
            {
                key = streamKey;
            }
            if (checkFlags == (-1051638509 ^ seed) - mask)
            {
                char[] marker = new char[3]
                {
                    (char)(seed + 1062113665 ^ mask),
                    '0',
                    (char)((-1051545999 ^ seed) - mask)
                };
                return new string(marker);
            }
            int position = id ^ (-679613791 - seed ^ mask) ^ key;
            position ^= (-566003614 ^ seed) + mask;
            // Each id maps to a byte offset in the resource. The stream must be seekable.
            reader.GetStream().Position = position;
            byte[] entryKey;
            if (sharedKey != null)
            {
                entryKey = sharedKey;
            }
            else
            {
                short entryLength = ((entryKeyLength != -1) ? entryKeyLength : ((short)(reader.ReadInt16() ^ (seed + 1062123553 ^ mask) ^ position)));
                if (entryLength == 0)
                {
                    entryKey = null;
                }
                else
                {
                    entryKey = reader.ReadBytes(entryLength);
                    for (int i = 0; i != entryKey.Length; i++)
                    {
                        // Per-entry key bytes are XORed with streamKey bytes in little-endian
                        // order, cycling every 4 bytes.
                        entryKey[i] ^= (byte)(streamKey >> ((3 & i) << 3));
                    }
                }
            }
            // The header packs the payload length with flag bits for ASCII, compressed and
            // do-not-cache. One value instead marks a redirect.
            int header = reader.ReadInt32() ^ position ^ ~-(-~~-~-~(551623990 - seed - mask)) ^ key;
            if (header == (1051545893 ^ seed) + mask)
            {
                byte[] target = reader.ReadBytes(4);
                id = 702890169 - seed ^ mask ^ key;
                // The 4 target bytes are assembled in a shuffled byte order, not little-endian.
                id = (target[2] | (target[3] << 16) | (target[0] << 8) | (target[1] << 24)) ^ -id;
                text = cache.Find(id);
                if (text != null)
                {
                    return text;
                }
                continue;
            }
            bool isAscii = ((header & 1248547047 + seed + mask) != 0);
            bool isCompressed = ((header & 1972678425 - seed - mask) != 0);
            bool skipCache = ((header & (525242681 + seed ^ mask)) != 0);
            // Keeps only the length bits, so header is the byte count from here on.
            header &= -793678138 - seed + mask;
            byte[] data = reader.ReadBytes(header);
            byte salt = entryKey[1];
            int dataLength = data.Length;
            // Each output byte depends on the previous ciphertext byte, so bytes must be decoded
            // in order from the first one. One generator step supplies the low bytes for two
            // consecutive positions.
            byte previous = (byte)(11 + dataLength ^ salt + 7);
            uint generator = (entryKey[0] | ((uint)entryKey[2] << 8)) + ((uint)previous << 3);
            ushort bits = 0;
            for (int i = 0; i < dataLength; i++)
            {
                if ((0x1 & i) == 0)
                {
                    generator = generator * (uint)(1062196452 + seed ^ mask) + (uint)((-1044697060 ^ seed) - mask);
                    bits = (ushort)(generator >> 16);
                }
                byte low = (byte)bits;
                bits >>= 8;
                byte current = data[i];
                data[i] = (byte)(current ^ salt ^ (previous + 3) ^ low);
                previous = current;
            }
            if (tokenKey != null && checkFlags == seed + -897328787 + mask)
            {
                for (int i = 0; i < header; i++)
                {
                    byte tokenByte = tokenKey[7 & i];
                    tokenByte = (byte)((tokenByte << 3) | (tokenByte >> 5));
                    data[i] = (byte)(data[i] ^ tokenByte);
                }
            }
            int mode = checkFlags - 12;
            byte[] plain;
            int plainLength;
            if (isCompressed)
            {
                // Compressed payloads start with a 4-byte output length in shuffled byte order,
                // followed by the compressed stream at offset 4.
                plainLength = data[2] | (data[0] << 16) | (data[3] << 8) | (data[1] << 24);
                plain = new byte[plainLength];
                Decompress(data, 4, plain);
            }
            else
            {
                plain = data;
                plainLength = header;
            }
            if (isAscii && mode == (898381635 - seed ^ mask))
            {
                char[] chars = new char[plainLength];
                for (int i = 0; i < plainLength; i++)
                {
                    chars[i] = (char)plain[i];
                }
                text = new string(chars);
            }
            else
            {
                // If the ASCII branch is not taken, the bytes are read as UTF-16LE.
                text = Encoding.Unicode.GetString(plain, 0, plain.Length);
            }
            mode += 1062113720 + seed - mask + (mode & 3) << 5;
            if (mode != -1060501663 - seed + mask)
            {
                int number = id + header ^ 1063050161 + seed - mask ^ mode & (seed ^ -1051546668 ^ mask);
                StringBuilder formatBuilder = new StringBuilder();
                int formatChar = -1062113505 - seed + mask;
                formatBuilder.Append((char)(byte)formatChar);
                text = number.ToString(formatBuilder.ToString());
            }
            if (!skipCache && cacheResult)
            {
                // Interned so the cached copy and equal literals share one instance.
                text = string.Intern(text);
                cache.Insert(id, text);
                // Once a set number of entries is cached, the stream and keys are released. A
                // later cache miss reopens the resource and derives the key again.
                if (cache.GetCount() == seed + 1062114309 - mask)
                {
                    reader.Close();
                    reader = null;
                    sharedKey = null;
                    tokenKey = null;
                }
            }
            return text;
        }
    }

    /// <summary>
    /// GetName can throw under restricted permissions. The fallback parses FullName instead.
    /// </summary>
    private static AssemblyName GetAssemblyName(Assembly assembly)
    {
        try
        {
            return assembly.GetName();
        }
        catch
        {
            return new AssemblyName(assembly.FullName);
        }
    }

    /// <summary>
    /// Normalises an empty token, which means an unsigned assembly, to null so callers test a
    /// single case.
    /// </summary>
    private static byte[] GetPublicKeyToken(AssemblyName assemblyName)
    {
        byte[] token = assemblyName.GetPublicKeyToken();
        if (token != null && token.Length == 0)
        {
            token = null;
        }
        return token;
    }

    /// <summary>
    /// Inspects the frame above frameIndex. It returns true only for an 8-byte public key token
    /// whose first and last bytes equal the listed values.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsTrustedCaller(StackTrace trace, int frameIndex)
    {
        StackFrame frame = trace.GetFrame(frameIndex + 1);
        Assembly assembly = frame?.GetMethod()?.DeclaringType?.Assembly;
        if (assembly != null)
        {
            AssemblyName assemblyName = GetAssemblyName(assembly);
            byte[] token = GetPublicKeyToken(assemblyName);
            if (token != null && token.Length == 8 && token[0] == 183 && token[7] == 137)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// LZ-style decoder. Each control byte covers the next 8 items, and a set bit marks a 2-byte
    /// back reference. Its top 6 bits give count - 3, and its low 10 bits give the distance. For
    /// example, 0C 05 means copy 6 bytes from 5 back.
    /// </summary>
    private static void Decompress(byte[] input, int position, byte[] output)
    {
        int written = 0;
        int bit = 128;
        int control = 0;
        int total = output.Length;
        while (written < total)
        {
            if ((bit <<= 1) == 256)
            {
                bit = 1;
                control = input[position++];
            }
            if ((control & bit) != 0)
            {
                int count = (input[position] >> 2) + 3;
                int distance = ((input[position] << 8 | input[position + 1]) & 1023);
                position += 2;
                int source = written - distance;
                // A distance reaching before the start of the output stops decoding, leaving the
                // rest of the output as zeros.
                if (source < 0)
                {
                    return;
                }
                // Copying byte by byte lets a reference overlap bytes it is producing, which
                // repeats short patterns.
                while ((count = count - 1) >= 0 && written < total)
                {
                    output[written++] = output[source++];
                }
            }
            else
            {
                output[written++] = input[position++];
            }
        }
    }
}
