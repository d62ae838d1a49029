/*
 * Immutable records carrying recent colours and named palettes between the store and the dialog.
 */
namespace CaldeVio;

public sealed record NamedColourPalette(string Name, IReadOnlyList<string> Colours);

public sealed record ColourPaletteSnapshot(
    IReadOnlyList<string> RecentColours,
    IReadOnlyList<NamedColourPalette> Palettes);
