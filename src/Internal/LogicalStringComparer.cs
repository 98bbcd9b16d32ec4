using System;
using System.Collections.Generic;

namespace ImagePicker.Internal;

/// <summary>
/// Natural order, so "img2" sorts before "img10": runs of digits are compared by value, the other
/// characters without regard to case. Managed, so the order is the same on every OS.
/// </summary>
public sealed class LogicalStringComparer : IComparer<string>
{
    public static LogicalStringComparer Instance { get; } = new();

    private LogicalStringComparer()
    {
    }

    public int Compare(string? x, string? y)
    {
        if (x is null || y is null)
            return x is null ? (y is null ? 0 : -1) : 1;

        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
            {
                var xDigits = TakeDigits(x, ref i).TrimStart('0');
                var yDigits = TakeDigits(y, ref j).TrimStart('0');
                // Without leading zeros, the longer run is the larger number.
                int result = xDigits.Length != yDigits.Length
                    ? xDigits.Length.CompareTo(yDigits.Length)
                    : xDigits.SequenceCompareTo(yDigits);
                if (result != 0)
                    return result;
            }
            else
            {
                int result = string.Compare(x, i, y, j, 1, StringComparison.OrdinalIgnoreCase);
                if (result != 0)
                    return result;
                i++;
                j++;
            }
        }

        int remaining = (x.Length - i).CompareTo(y.Length - j);
        // Names equal in this order still get a fixed order, so sorting is repeatable.
        return remaining != 0 ? remaining : string.CompareOrdinal(x, y);
    }

    private static ReadOnlySpan<char> TakeDigits(string text, ref int index)
    {
        int start = index;
        while (index < text.Length && char.IsAsciiDigit(text[index]))
            index++;
        return text.AsSpan(start, index - start);
    }
}
