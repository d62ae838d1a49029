/*
 * Unit conversions between millimetres, points and WPF device-independent pixels (1/96 inch), the
 * hex colour helpers the editor's boxes use, and the JSON settings of every saved file.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CaldeVio;

public static class Units
{
    public static double MmToDip(double mm) => mm * 96.0 / 25.4;
    public static double DipToMm(double dip) => dip * 25.4 / 96.0;
    public static double PtToDip(double pt) => pt * 96.0 / 72.0;
    public static double DipToPt(double dip) => dip * 72.0 / 96.0;

    /// <summary>Reads a finite number typed with either the current culture or the invariant one.</summary>
    public static bool TryNumber(string? text, out double value) =>
        double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value) && double.IsFinite(value)
        || double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);

    /// <summary>Opacity is kept between 0 and 1; anything unreadable is fully opaque.</summary>
    public static double NormalizeObjectOpacity(double value) => double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 1;

    /// <summary>
    /// Returns #RGB, #ARGB, #RRGGBB or #AARRGGBB (the # may be left out) as upper-case #AARRGGBB,
    /// or the fallback when the text is not such a colour.
    /// </summary>
    public static string NormalizeHex(string? text, string fallback)
    {
        var hex = text?.Trim().TrimStart('#') ?? "";
        if (hex.Length is 3 or 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
        if (hex.Length == 6) hex = "FF" + hex;
        return hex.Length == 8 && uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _)
            ? "#" + hex.ToUpperInvariant() : fallback;
    }
#if WINDOWS

    /// <summary>A frozen brush for a hex colour, or the fallback when the text is not one.</summary>
    public static System.Windows.Media.Brush BrushFromHex(string? text, System.Windows.Media.Brush fallback)
    {
        var hex = NormalizeHex(text, "");
        if (hex.Length == 0) return fallback;
        var v = uint.Parse(hex.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v));
        brush.Freeze();
        return brush;
    }
#endif
}

public static class JsonOptions
{
    /// <summary>Indented, enums by name, property names matched without regard to case.</summary>
    public static JsonSerializerOptions Default { get; } = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>A deep copy through a JSON round trip.</summary>
    internal static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Default), Default)!;
}
