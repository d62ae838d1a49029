/*
 * Declares, inside the partial DesignerItem, immutable records for tracked clipboard spans,
 * pending pastes, pending formatting and run-style snapshots, plus two small overlay elements.
 * Each overlay keeps its drawing state in private fields. Its Update, Hide or SetBlink changes
 * that state and calls InvalidateVisual only when something differs, and OnRender reads the state
 * to draw. The pointer scales its geometry by pixels per DIP, while the caret draws a widened
 * white rectangle beneath a black one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CaldeVio
{
    public sealed partial class DesignerItem : ContentControl
    {
        /// <summary>
        /// A span addresses text by Start and Length, and SourceKerning is null unless a caller
        /// supplies it.
        /// </summary>
        private sealed record ClipboardTrackingSpan(int Start, int Length, double Points, SourceKerningModel SourceKerning = null);
        private sealed record ClipboardTracking(string Text, ClipboardTrackingSpan[] Spans);
        private sealed record PendingTrackingPaste(RichTextBox Editor, int Start, int Removed, string Before, ClipboardTracking Data);

        private sealed class RotatedTextPointerVisual : FrameworkElement
        {
            private Point _position;
            private double _pixelsPerDip = 1;
            private bool _visible;

            public bool IsPointerVisible => _visible;
            public Point PointerPosition => _position;

            //核心：更新旋转指针；非法坐标仅隐藏，DPI无效回退1，位置DPI相同不重绘。
            public void Update(Point position, double pixelsPerDip)
            {
                if (!double.IsFinite(position.X) || !double.IsFinite(position.Y))
                {
                    Hide();
                    return;
                }

                // NaN, infinity and values at or below 0.01 become 1, so the divisions in OnRender
                // never use zero or a tiny divisor.
                pixelsPerDip = double.IsFinite(pixelsPerDip) && pixelsPerDip > 0.01 ? pixelsPerDip : 1;
                // Position is compared exactly and DPI within 0.001. The skip applies only while
                // visible, so a hidden pointer asked to return to the same spot is still redrawn.
                if (_visible && _position == position && Math.Abs(_pixelsPerDip - pixelsPerDip) < 0.001)
                {
                    return;
                }

                _position = position;
                _pixelsPerDip = pixelsPerDip;
                _visible = true;
                InvalidateVisual();
            }

            //核心：仅在可见时隐藏旋转指针。
            public void Hide()
            {
                if (!_visible)
                {
                    return;
                }

                _visible = false;
                InvalidateVisual();
            }

            //核心：绘制白色外描边和黑色中心竖线、上下横线。
            protected override void OnRender(DrawingContext dc)
            {
                base.OnRender(dc);
                if (!_visible)
                {
                    return;
                }

                // Lengths are divided by the DPI scale so they stay fixed in device pixels. At
                // 1.25 pixels per DIP the stem half is 7.2 DIP, which is 9 device pixels, and the
                // cap half is 3.2 DIP.
                double stemHalf = 9d / _pixelsPerDip;
                double capHalf = 4d / _pixelsPerDip;
                // The floors keep the strokes visible on dense screens. At 2 pixels per DIP, black
                // 0.625 is raised to 0.7 and white stays 1.5. At 3 pixels per DIP, white 1.0 is
                // raised to 1.4.
                double blackThickness = Math.Max(0.7, 1.25 / _pixelsPerDip);
                double whiteThickness = Math.Max(1.4, 3d / _pixelsPerDip);

                Pen whitePen = new(Brushes.White, whiteThickness)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round
                };
                Pen blackPen = new(Brushes.Black, blackThickness)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round
                };

                Point top = new Point(_position.X, _position.Y - stemHalf);
                Point bottom = new Point(_position.X, _position.Y + stemHalf);
                Point topLeft = new Point(_position.X - capHalf, top.Y);
                Point topRight = new Point(_position.X + capHalf, top.Y);
                Point bottomLeft = new Point(_position.X - capHalf, bottom.Y);
                Point bottomRight = new Point(_position.X + capHalf, bottom.Y);

                // White is drawn first and black on top, so the thicker white stroke shows only as
                // an outline around the black lines.
                foreach (Pen pen in new[] { whitePen, blackPen })
                {
                    dc.DrawLine(pen, top, bottom);
                    dc.DrawLine(pen, topLeft, topRight);
                    dc.DrawLine(pen, bottomLeft, bottomRight);
                }
            }
        }
        private sealed record PendingTextFormatting(int Start, int Length, bool WasEditing);
        private sealed record RunFormattingSnapshot(int ParagraphIndex, int Start, int Length, FontFamily FontFamily, double FontSize, FontWeight FontWeight, FontStyle FontStyle, Brush Foreground, TextDecorationCollection Decorations);

        private sealed class TextCaretVisual : FrameworkElement
        {
            private double _halo;
            private bool _on;

            public Rect CaretBounds { get; private set; } = Rect.Empty;

            //核心：更新插入符边界、光晕宽度与显示状态；无变化时不重绘。
            public void Update(Rect bounds, double halo, bool on)
            {
                if (CaretBounds == bounds && _halo == halo && _on == on)
                {
                    return;
                }

                CaretBounds = bounds;
                _halo = halo;
                _on = on;
                InvalidateVisual();
            }

            //核心：只改变呼吸状态，测量边界与最后插入符位置保持冻结。
            public void SetBlink(bool on)
            {
                if (_on == on)
                {
                    return;
                }

                _on = on;
                InvalidateVisual();
            }

            //核心：立即清除旧插入符。
            public void Hide()
            {
                // Empty bounds mark the hidden state, so repeated calls cause no redraw. The halo
                // width is kept for the next Update.
                if (CaretBounds.IsEmpty)
                {
                    return;
                }

                CaretBounds = Rect.Empty;
                _on = false;
                InvalidateVisual();
            }

            //核心：先画白色光晕再画黑色矩形，使插入符在任意底色上都可见。
            protected override void OnRender(DrawingContext drawingContext)
            {
                base.OnRender(drawingContext);
                // After Hide, SetBlink(true) sets _on but draws nothing, because the bounds stay
                // empty until Update supplies new ones.
                if (!_on || CaretBounds.IsEmpty)
                {
                    return;
                }

                Rect halo = CaretBounds;
                // The halo is widened only horizontally. Bounds 1 wide with a halo of 2 give a
                // white rectangle 5 wide that extends 2 on each side at the same height.
                halo.Inflate(_halo, 0);
                drawingContext.DrawRectangle(Brushes.White, null, halo);
                drawingContext.DrawRectangle(Brushes.Black, null, CaretBounds);
            }
        }
    }
}
