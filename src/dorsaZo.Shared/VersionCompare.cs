/*
 * Compares dotted version strings numerically, segment by segment. Parse turns each segment into
 * the number formed by its leading digits, and Compare pads the shorter array with zeros.
 * IsNewerThan answers whether the second version is higher than the installed one.
 */
using System;

namespace dorsaZo.Shared;

public static class VersionCompare
{
    public static int Compare(string? a, string? b)
    {
        var left = Parse(a);
        var right = Parse(b);
        return Compare(left, right);
    }

    public static int Compare(int[] a, int[] b)
    {
        var max = Math.Max(a.Length, b.Length);
        for (int i = 0; i < max; i++)
        {
            // Missing segments count as 0, so "1.2" equals "1.2.0".
            int x = i < a.Length ? a[i] : 0;
            int y = i < b.Length ? b[i] : 0;
            if (x > y) return 1;
            if (x < y) return -1;
        }
        return 0;
    }

    public static int[] Parse(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return Array.Empty<int>();

        var parts = version.Trim().Split('.');
        var result = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            var segment = parts[i];
            int numeric = 0;
            foreach (var ch in segment)
            {
                // Only the leading digits of a segment count. "3-beta" parses to 3, and "rc1"
                // parses to 0.
                if (!char.IsDigit(ch)) break;
                numeric = numeric * 10 + (ch - '0');
            }
            result[i] = numeric;
        }
        return result;
    }

    /// <summary>
    /// For example, "1.2.9" against "1.10" compares [1,2,9] with [1,10]. Since 2 is less than 10,
    /// the result is true.
    /// </summary>
    public static bool IsNewerThan(string? installed, string? latest) => Compare(installed, latest) < 0;
}
