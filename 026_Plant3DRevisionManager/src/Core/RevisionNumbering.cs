/*
 * One-based revision numbering: sequence 1 is "1" or "A", and sequence 27 is "AA". Format rejects
 * values below 1. TryParse reverses Format and reports false for blank codes, non-letter
 * characters, zero, or values too large for int. GetNextSequence always returns at least 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace Plant3DRevisionManager.Core;

/// <summary>Stable workbook numbering: A, B, ... Z, AA (spreadsheet base-26, with no zero digit).</summary>
public static class RevisionNumbering
{
    public static int GetNextSequence(IEnumerable<RevisionRecord> revisions)
        => checked(Math.Max(0, revisions.Select(revision => revision.Sequence).DefaultIfEmpty(0).Max()) + 1);

    public static string Format(int sequence, RevisionNumberingScheme scheme)
    {
        if (sequence < 1) throw new ArgumentOutOfRangeException(nameof(sequence));
        if (scheme == RevisionNumberingScheme.Numeric)
            return sequence.ToString(CultureInfo.InvariantCulture);

        int value = sequence;
        // Sixteen characters are enough, since the largest int needs at most seven letters; the
        // letters are filled from the end backwards.
        char[] buffer = new char[16];
        int index = buffer.Length;
        while (value > 0)
        {
            value--;
            buffer[--index] = (char)('A' + value % 26);
            value /= 26;
        }
        return new string(buffer, index, buffer.Length - index);
    }

    public static bool TryParse(string? code, RevisionNumberingScheme scheme, out int sequence)
    {
        sequence = 0;
        string value = code?.Trim() ?? "";
        if (scheme == RevisionNumberingScheme.Numeric)
            return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out sequence) && sequence > 0;
        if (value.Length == 0) return false;
        try
        {
            string upper = value.ToUpperInvariant();
            foreach (char character in upper)
            {
                if (character is < 'A' or > 'Z') return false;
                // The checked arithmetic throws on codes too long for int; the catch below turns
                // that into false with sequence reset to 0.
                sequence = checked((sequence * 26) + character - 'A' + 1);
            }
            return sequence > 0;
        }
        catch (OverflowException) { sequence = 0; return false; }
    }
}
