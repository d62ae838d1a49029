/*
 * Finds where a rotated, possibly flipped frame must sit after a resize so that the dragged-from
 * handle stays fixed on the page.
 */
namespace CaldeVio;

/// <summary>
/// Left and Top place the unrotated box, whose centre the resize treats as the rotation pivot.
/// </summary>
internal readonly record struct TextFrameBounds(double Left, double Top, double Width, double Height);

internal static class TextFrameGeometry
{
    /// <summary>
    /// Resizes around an anchor while keeping that handle fixed in page coordinates.
    /// The handle convention matches selection-overlay layout: 0/0.5/1 on each axis, with 0.5
    /// meaning the centered midpoint handle. Flips mirror the matching axis before rotation.
    /// Angle is in degrees on the preview axes, whose vertical axis grows downward.
    /// </summary>
    public static TextFrameBounds ResizeKeepingAnchor(
        TextFrameBounds oldFrame, double width, double height, double anchorX, double anchorY,
        double angleDegrees, bool flipX, bool flipY)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "Frame dimensions must be finite and positive.");
        var radians = angleDegrees * Math.PI / 180;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        double sx = flipX ? -1 : 1;
        double sy = flipY ? -1 : 1;
        // Centre shift in the frame's own axes: with anchor 0 and width shrinking from 100 to 60
        // it is (0 - 0.5) * 40 = -20, so at angle 0 the centre moves 20 left and the left edge
        // stays put, while anchor 0.5 gives no shift.
        var localCentreShiftX = (anchorX - 0.5) * (oldFrame.Width - width) * sx;
        var localCentreShiftY = (anchorY - 0.5) * (oldFrame.Height - height) * sy;
        // The local shift is rotated into page axes and added to the old centre.
        var centerX = oldFrame.Left + oldFrame.Width / 2 + localCentreShiftX * cos - localCentreShiftY * sin;
        var centerY = oldFrame.Top + oldFrame.Height / 2 + localCentreShiftX * sin + localCentreShiftY * cos;
        return new(centerX - width / 2, centerY - height / 2, width, height);
    }
}
