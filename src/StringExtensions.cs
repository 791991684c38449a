using System;
using System.Globalization;
using System.Text;

internal static class StringExtensions
{
    public static string DotsToSpaces(string value)
    {
        return value.Replace('.', ' ');
    }

    /// <summary>
    /// Levenshtein distance: the fewest single-character inserts, deletes and changes that turn
    /// one text into the other. A null text counts as empty.
    /// </summary>
    public static int EditDistance(string first, string second)
    {
        first = first ?? string.Empty;
        second = second ?? string.Empty;
        int[] previous = new int[second.Length + 1];
        int[] current = new int[second.Length + 1];
        for (int j = 0; j <= second.Length; j++)
        {
            previous[j] = j;
        }
        for (int i = 1; i <= first.Length; i++)
        {
            current[0] = i;
            for (int j = 1; j <= second.Length; j++)
            {
                int change = previous[j - 1] + (first[i - 1] == second[j - 1] ? 0 : 1);
                current[j] = Math.Min(change, Math.Min(previous[j], current[j - 1]) + 1);
            }
            int[] swap = previous;
            previous = current;
            current = swap;
        }
        return previous[second.Length];
    }

    public static bool ContainsIgnoreCase(string text, string value)
    {
        return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Keeps only letters and digits, so "Show.Name - " gives "ShowName".
    /// </summary>
    public static string StripNoise(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }
}

internal static class ConversionExtensions
{
    /// <summary>
    /// A number as it is, a text holding a whole number as that number, anything else 0.
    /// </summary>
    public static int ToInt(object value)
    {
        if (value is int)
        {
            return (int)value;
        }
        if (value is double)
        {
            return (int)(double)value;
        }
        int result;
        return int.TryParse(value as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
    }
}
