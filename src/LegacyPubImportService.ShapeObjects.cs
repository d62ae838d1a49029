/*
 * Turns one late-bound automation shape into a design object, taking position, size and rotation
 * from the caller and reading flips, fill, line colour, transparency and weight from the shape
 * itself. Fill and line visibility are read first because they decide which colour and stroke
 * values are used.
 */
using System;
using System.Text.Json;

namespace CaldeVio
{
    public static partial class LegacyPubImportService
    {
        private static partial class PublisherComImporter
        {
            private static DesignObjectModel NewGeometry(
                DesignObjectType type,
                string name,
                double x,
                double y,
                double w,
                double h,
                double rotation,
                dynamic shape)
            {
                // The fallback -1 is nonzero, so whenever ReadInt returns it the fill or line
                // counts as visible.
                bool hasFill = ReadInt(() => shape.Fill.Visible, -1) != 0;
                bool hasLine = ReadInt(() => shape.Line.Visible, -1) != 0;

                // A hidden fill or line keeps its default RGB but gets a 00 alpha. The line weight
                // is clamped at zero, so a negative reading such as -2 gives 0.
                return new DesignObjectModel
                {
                    Type = type,
                    Name = name,
                    Xmm = x,
                    Ymm = y,
                    WidthMm = w,
                    HeightMm = h,
                    Rotation = rotation,
                    FlipHorizontal = ReadInt(() => shape.HorizontalFlip, 0) != 0,
                    FlipVertical = ReadInt(() => shape.VerticalFlip, 0) != 0,
                    FillColor = hasFill
                        ? TryOfficeColorWithTransparency(
                            () => shape.Fill.ForeColor.RGB,
                            () => shape.Fill.Transparency,
                            "#FFFFFFFF")
                        : "#00FFFFFF",
                    StrokeColor = hasLine
                        ? TryOfficeColorWithTransparency(
                            () => shape.Line.ForeColor.RGB,
                            () => shape.Line.Transparency,
                            "#FF202124")
                        : "#00202124",
                    StrokeWidthPt = hasLine
                        ? Math.Max(0, ReadDouble(() => shape.Line.Weight, 1))
                        : 0
                };
            }
        }
    }
}
