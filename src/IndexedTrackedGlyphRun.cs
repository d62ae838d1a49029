/*
 * Groups two glyph runs with their source span and offsets into one immutable record compared by
 * value.
 */
namespace CaldeVio;

internal sealed record IndexedTrackedGlyphRun(
    int SourceStart,
    int SourceLength,
    System.Windows.Media.GlyphRun NativeRun,
    System.Windows.Media.GlyphRun Run,
    double NativeLeft,
    double Left,
    double AddedWidth);
