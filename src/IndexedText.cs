/*
 * Two value-equal records: one gives a character range with its font, size, brush, culture,
 * tracking and decorations; the other gives a caret at a character index with an X offset.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace CaldeVio;

internal sealed record IndexedTextStyleRange(int Start, int Length, Typeface Typeface, double FontSizeDip, Brush Foreground, System.Globalization.CultureInfo Culture, double TrackingDip, bool Underline = false, bool Strikethrough = false, BaselineAlignment BaselineAlignment = BaselineAlignment.Baseline, SourceKerningModel? SourceKerning = null);
internal sealed record IndexedTextCaret(int CharacterIndex, double X, bool IsRunStart);
