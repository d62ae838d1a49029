/*
 * Records one shape's placement (offset, size, visual bounds, rotation and flips) as a value type,
 * and reads a shape's Left, Top, Width and Height through late binding into a WPF Rect. The Rect
 * helper converts no units, so its numbers stay in whatever units the shape reports.
 */
using System;
using System.Windows;

namespace CaldeVio;

public static partial class LegacyPubImportService
{
    private static partial class PublisherComImporter
    {
        private static readonly TimeSpan ImportTimeout = TimeSpan.FromMinutes(3);

        /// <summary>
        /// As a record struct it compares by value over all eleven members, so two placements are
        /// equal only when every coordinate, the rotation and both flips match.
        /// </summary>
        private readonly record struct PublisherPlacement : IEquatable<PublisherPlacement>
        {
#pragma warning disable CA1819
            /// <summary>
            /// The visual bounds come before the offset. Callers must keep this order: every
            /// parameter except the flips is a double, so swapped arguments still compile.
            /// </summary>
            public PublisherPlacement(double VisualLeftMm, double VisualTopMm, double Xmm, double Ymm,
                                      double WidthMm, double HeightMm, double VisualWidthMm, double VisualHeightMm,
                                      double Rotation, bool FlipHorizontal, bool FlipVertical)
            {
                this.VisualLeftMm = VisualLeftMm;
                this.VisualTopMm = VisualTopMm;
                this.Xmm = Xmm;
                this.Ymm = Ymm;
                this.WidthMm = WidthMm;
                this.HeightMm = HeightMm;
                this.VisualWidthMm = VisualWidthMm;
                this.VisualHeightMm = VisualHeightMm;
                this.Rotation = Rotation;
                this.FlipHorizontal = FlipHorizontal;
                this.FlipVertical = FlipVertical;
            }
#pragma warning restore CA1819

            public double VisualLeftMm { get; init; }
            public double VisualTopMm { get; init; }
            public double Xmm { get; init; }
            public double Ymm { get; init; }
            public double WidthMm { get; init; }
            public double HeightMm { get; init; }
            public double VisualWidthMm { get; init; }
            public double VisualHeightMm { get; init; }
            public double Rotation { get; init; }
            public bool FlipHorizontal { get; init; }
            public bool FlipVertical { get; init; }

            /// <summary>
            /// Gives values in the constructor's order, so positional deconstruction matches
            /// construction.
            /// </summary>
            public void Deconstruct(out double VisualLeftMm, out double VisualTopMm, out double Xmm, out double Ymm,
                                    out double WidthMm, out double HeightMm, out double VisualWidthMm, out double VisualHeightMm,
                                    out double Rotation, out bool FlipHorizontal, out bool FlipVertical)
            {
                VisualLeftMm = this.VisualLeftMm;
                VisualTopMm = this.VisualTopMm;
                Xmm = this.Xmm;
                Ymm = this.Ymm;
                WidthMm = this.WidthMm;
                HeightMm = this.HeightMm;
                VisualWidthMm = this.VisualWidthMm;
                VisualHeightMm = this.VisualHeightMm;
                Rotation = this.Rotation;
                FlipHorizontal = this.FlipHorizontal;
                FlipVertical = this.FlipVertical;
            }
        }

        private static Rect PictureRect(dynamic shape)
        {
            double left = Convert.ToDouble(shape.Left);
            double top = Convert.ToDouble(shape.Top);
            double w = Convert.ToDouble(shape.Width);
            double h = Convert.ToDouble(shape.Height);
            return new Rect(left, top, w, h);
        }
    }
}
