/*
 * Reads pair kerning from a font's kern table and turns it into a spacing adjustment at the
 * caller's em size. Adjustment and the two queries all go through Data, which checks a cache keyed
 * by font URI and otherwise calls Load to read the whole font stream and Parse to check the table
 * directory, units per em, glyph count and kern subtables. Any malformed or oversized font, or one
 * whose read throws one of the listed I/O or argument exceptions, becomes the shared Unavailable
 * value, so callers get zero kerning. Fonts with a GPOS table are recognised but get no pairs
 * here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace CaldeVio;

internal static class LegacyFontKerning
{
    /// <summary>
    /// Size cap checked against the stream length in Load and again against the byte array in
    /// Parse.
    /// </summary>
    private const int MaxFontBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Limit on pairs summed over all kern subtables of one font; going past it rejects the whole
    /// font.
    /// </summary>
    private const int MaxPairs = 262_144;

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, FaceData> Cache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// A UnitsPerEm of zero marks a font as unusable, which IsAvailable and Adjustment both test.
    /// </summary>
    private static readonly FaceData Unavailable = new(
        HasGpos: false,
        UnitsPerEm: 0,
        Pairs: new Dictionary<uint, int>());

    /// <summary>
    /// Packs the first glyph into the high 16 bits and the second into the low 16 bits, then scales
    /// the stored value: -80 units at 1000 units per em and em 12 gives -0.96. Returns 0 for GPOS
    /// fonts, unusable fonts, an em that is not finite or not positive, and pairs that are not
    /// listed.
    /// </summary>
    internal static double Adjustment(GlyphTypeface face, ushort first, ushort second, double em)
    {
        var data = Data(face);
        if (data.HasGpos || data.UnitsPerEm == 0 || !double.IsFinite(em) || em <= 0) return 0d;
        var key = ((uint)first << 16) | second;
        return data.Pairs.TryGetValue(key, out var units)
            ? units * em / data.UnitsPerEm
            : 0d;
    }

    internal static bool HasGpos(GlyphTypeface face) => Data(face).HasGpos;

    internal static bool IsAvailable(GlyphTypeface face) => Data(face).UnitsPerEm != 0;

    /// <summary>
    /// Once the cache holds 128 fonts, fonts not yet cached are loaded and parsed again on every
    /// call.
    /// </summary>
    private static FaceData Data(GlyphTypeface face)
    {
        var key = face.FontUri.ToString();
        if (Cache.TryGetValue(key, out var data)) return data;
        data = Load(face);
        if (Cache.Count < 128) Cache.TryAdd(key, data);
        return data;
    }

    /// <summary>
    /// Reads only seekable streams from 12 bytes up to MaxFontBytes, whole into memory; exceptions
    /// of other types propagate to the caller.
    /// </summary>
    private static FaceData Load(GlyphTypeface face)
    {
        try
        {
            using var stream = face.GetFontStream();
            if (!stream.CanSeek || stream.Length < 12 || stream.Length > MaxFontBytes) return Unavailable;
            var bytes = new byte[checked((int)stream.Length)];
            stream.Position = 0;
            stream.ReadExactly(bytes);
            return Parse(bytes);
        }
        catch (Exception exception) when (
            exception is System.IO.IOException or UnauthorizedAccessException
                or NotSupportedException or ArgumentException)
        {
            return Unavailable;
        }
    }

    internal static (bool HasGpos, int UnitsPerEm, IReadOnlyDictionary<uint, int> Pairs) InspectForTests(
        byte[] bytes)
    {
        var data = Parse(bytes);
        return (data.HasGpos, data.UnitsPerEm, data.Pairs);
    }

    private static FaceData Parse(byte[] bytes)
    {
        if (bytes.Length < 12 || bytes.Length > MaxFontBytes) return Unavailable;
        ReadOnlySpan<byte> data = bytes;
        ushort U16(int offset) => System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset, 2));
        uint U32(int offset) => System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset, 4));
        var scaler = U32(0);
        if (scaler is not (0x00010000 or 0x4F54544F or 0x74727565)) return Unavailable;
        var tableCount = U16(4);
        // The directory holds 16-byte records from byte 12, so 10 tables need at least 12 + 160 =
        // 172 bytes.
        if (tableCount is < 1 or > 512 || 12L + 16L * tableCount > bytes.Length) return Unavailable;
        var tables = new Dictionary<uint, (int Offset, int Length)>();
        for (var index = 0; index < tableCount; index++)
        {
            var record = 12 + index * 16;
            var tag = U32(record);
            var tableOffset = U32(record + 8);
            var length = U32(record + 12);
            // Each table must lie inside the file and each tag may appear only once; a duplicate
            // tag rejects the font.
            if ((ulong)tableOffset + length > (ulong)bytes.Length || tableOffset > int.MaxValue || length > int.MaxValue ||
                !tables.TryAdd(tag, ((int)tableOffset, (int)length))) return Unavailable;
        }

        var hasGpos = tables.ContainsKey(0x474F5053);
        if (!tables.TryGetValue(0x68656164, out var head) || head.Length < 54 ||
            !tables.TryGetValue(0x6D617870, out var maxp) || maxp.Length < 6) return Unavailable;
        // Units per em sits at byte 18 of head and the glyph count at byte 4 of maxp; both must
        // pass the range check below.
        var unitsPerEm = U16(head.Offset + 18);
        var glyphCount = U16(maxp.Offset + 4);
        if (unitsPerEm is < 16 or > 16384 || glyphCount == 0) return Unavailable;
        var pairs = new Dictionary<uint, int>();
        // A GPOS font, or a font with no kern table, returns valid units with no pairs, so
        // IsAvailable is true while Adjustment yields zero.
        if (hasGpos || !tables.TryGetValue(0x6B65726E, out var kern)) return new FaceData(hasGpos, unitsPerEm, pairs);
        if (kern.Length < 4 || U16(kern.Offset) != 0) return Unavailable;
        var kernSubtableCount = U16(kern.Offset + 2);
        var offset = kern.Offset + 4;
        var end = kern.Offset + kern.Length;
        if (kernSubtableCount > 256) return Unavailable;
        for (var table = 0; table < kernSubtableCount; table++)
        {
            if (offset + 6 > end) return Unavailable;
            var subtableLength = U16(offset + 2);
            var coverage = U16(offset + 4);
            if (subtableLength < 6 || offset + subtableLength > end) return Unavailable;
            // Only version 0 subtables with a zero high coverage byte and low coverage bits of
            // exactly 0x01, ignoring bit 0x08, are accepted; any other subtable rejects the whole
            // font instead of being skipped.
            if (U16(offset) != 0 || coverage >> 8 != 0 || (coverage & 0x00F7) != 0x0001) return Unavailable;
            // The first 14 bytes are the 6-byte subtable header plus the pair count and three more
            // 16-bit fields; pairs follow as 6-byte records, so 2 pairs need 26 bytes.
            if (subtableLength < 14) return Unavailable;
            var pairCount = U16(offset + 6);
            if (14L + 6L * pairCount > subtableLength || pairs.Count + (long)pairCount > MaxPairs)
                return Unavailable;
            uint previous = 0;
            for (var pair = 0; pair < pairCount; pair++)
            {
                var record = offset + 14 + pair * 6;
                var left = U16(record);
                var right = U16(record + 2);
                var key = ((uint)left << 16) | right;
                // Glyph ids must be below the glyph count and keys must strictly ascend within a
                // subtable.
                if (left >= glyphCount || right >= glyphCount || (pair > 0 && key <= previous))
                    return Unavailable;
                var value = System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(data.Slice(record + 4, 2));
                // With bit 0x08 set, the value replaces one from an earlier subtable; otherwise
                // values add up, so -40 and then -20 give -60.
                if ((coverage & 0x0008) != 0) pairs[key] = value;
                else pairs[key] = pairs.GetValueOrDefault(key) + value;
                previous = key;
            }
            // Steps by the declared subtable length, which may cover more than the pair records.
            offset += subtableLength;
        }
        return new FaceData(false, unitsPerEm, pairs);
    }

    private sealed record FaceData(bool HasGpos, ushort UnitsPerEm, Dictionary<uint, int> Pairs);
}
