/*
 * Maps a code page name to an EncodingKind. The name has two fixed marker substrings removed and
 * is lowercased, and then it is hashed. The hash selects a switch case, and inside that case an
 * exact string comparison confirms the name before the kind is set. Names that share a kind, such
 * as the three Latin-1 spellings, share one case. A null, empty or unrecognised name falls through
 * to Unknown and returns false.
 */
using System;

internal static class CodePageResolver
{
    public static bool TryGetEncoding(string value, out EncodingKind encoding)
    {            
        if (!string.IsNullOrEmpty(value))
        {
            string guess;
                            
            // Removing the markers before lowercasing lets a name that carries either marker still
            // resolve, and lowercasing makes "UTF-8" resolve the same way as "utf-8".
            guess = value.Replace("6a4be3c9-9f25-4faa-a5cf-d4a07c03c7c7", string.Empty).Replace("bab333a8-ec93-4fda-9167-f090a506a263", string.Empty).ToLowerInvariant();

            // The hash only narrows the candidates, because each case checks the whole string
            // again. A different name that happens to share a hash value breaks out of the case
            // and ends at Unknown.
            switch (HashHelper.ComputeHash(guess))
            {
                case 102844035: // utf-8
                {
                    if (guess == "utf-8")
                    {
                        encoding = EncodingKind.UTF8;
                        return true;
                    }

                    // The break leaves the switch without returning, so control reaches the
                    // Unknown fallback at the end.
                    break;
                }
                // Three spellings map to Latin1. Whichever spelling was given lands in this case,
                // and the else-if chain below works out which one it was.
                case 629168015: // latin-1
                case 890102805: // iso-8859-1
                case 3323659760: // latin1
                {
                    if (guess == "latin-1")
                    {
                        encoding = EncodingKind.Latin1;
                        return true;
                    }
                    else if (guess == "iso-8859-1")
                    {
                        encoding = EncodingKind.Latin1;
                        return true;
                    }
                    else if (guess == "latin1")
                    {
                        encoding = EncodingKind.Latin1;
                        return true;
                    }

                    break;
                }
                // These three cases compare against strings returned by StringResolver.Resolve
                // instead of literals, and any of them maps to Latin2.
                case 3778857742:
                case 3956217795:
                case 3373992617:
                {
                    if (guess == StringResolver.Resolve(1282402615))
                    {
                        encoding = EncodingKind.Latin2;
                        return true;
                    }
                    else if (guess == StringResolver.Resolve(1282402596))
                    {
                        encoding = EncodingKind.Latin2;
                        return true;
                    }
                    else if (guess == StringResolver.Resolve(1282402576))
                    {
                        encoding = EncodingKind.Latin2;
                        return true;
                    }

                    break;
                }
                case 99742471: // windows-1250
                {
                    if (guess == "windows-1250")
                    {
                        encoding = EncodingKind.CP1250;
                        return true;
                    }

                    break;
                }
                case 82964852: // windows-1251
                {
                        if (guess == "windows-1251")
                    {
                        encoding = EncodingKind.CP1251;
                        return true;
                    }

                    break;
                }
                case 133297709: // windows-1252
                {
                    if (guess == "windows-1252")
                    {
                        encoding = EncodingKind.CP1252;
                        return true;
                    }

                    break;
                }
                case 116520090: // windows-1253
                {
                    if (guess == "windows-1253")
                    {
                        encoding = EncodingKind.CP1253;
                        return true;
                    }

                    break;
                }
                case 32631995: // windows-1254
                {
                    if (guess == "windows-1254")
                    {
                        encoding = EncodingKind.CP1254;
                        return true;
                    }

                    break;
                }
                case 49409614: // windows-1257
                {
                if (guess == "windows-1257")
                    {
                        encoding = EncodingKind.CP1257;
                        return true;
                    }

                    break;
                }
                // The names windows-932 and windows-942 both give ShiftJIS, each through its own
                // case.
                case 1122622357: // windows-932
                {
                    if (guess == "windows-932")
                    {
                        encoding = EncodingKind.ShiftJIS;
                        return true;
                    }

                    break;
                }
                case 953713334: // windows-942
                {
                    if (guess == "windows-942")
                    {
                        encoding = EncodingKind.ShiftJIS;
                        return true;
                    }

                    break;
                }
                case 15854376: // windows-1255
                {
                    if (guess == "windows-1255")
                    {
                        encoding = EncodingKind.CP1255;
                        return true;
                    }

                    break;
                }
                case 66187233: // windows-1256
                {
                if (guess == "windows-1256")
                    {
                        encoding = EncodingKind.CP1256;
                        return true;
                    }

                    break;
                }
            }
        }

        // This line is reached for null or empty input, for a hash with no case, or for a matching
        // hash whose exact comparison failed. The out parameter must still be assigned before the
        // method returns.
        encoding = EncodingKind.Unknown;
        return false;
    }
}
