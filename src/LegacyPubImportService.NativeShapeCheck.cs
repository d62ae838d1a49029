/*
 * Decides whether an imported shape can stay native by reading its shadow, 3D, fill and outline
 * properties through late-bound calls, and returns false at the first refused property.
 */
namespace CaldeVio;

public static partial class LegacyPubImportService
{
    private static partial class PublisherComImporter
    {
        private static bool PublisherShapeCanRemainNative(object shape, bool includeFill)
        {
            // Casting to dynamic makes each property lookup late-bound, so it is resolved at run
            // time.
            dynamic comShape = shape;

            try
            {
                // An exception escaping this read is swallowed by the empty catch, so an
                // unreadable shadow does not refuse the shape. The 3D check below works the same
                // way.
                if (ReadInt(() => comShape.Shadow.Visible, 0) != 0)
                {
                    return false;
                }
            }
            catch
            {
            }

            try
            {
                if (ReadInt(() => comShape.ThreeD.Visible, 0) != 0)
                {
                    return false;
                }
            }
            catch
            {
            }

            // Only solid fills map onto a native object.
            if (includeFill
                && ReadInt(() => comShape.Fill.Visible, -1) != 0
                && ReadInt(() => comShape.Fill.Type, 1) != 1)
            {
                return false;
            }

            // A visible outline must be solid with the plain single style.
            if (ReadInt(() => comShape.Line.Visible, -1) != 0)
            {
                // Either value other than 1 refuses the shape, for example dash 1 with style 2.
                var dashStyle = ReadInt(() => comShape.Line.DashStyle, 1);
                var lineStyle = ReadInt(() => comShape.Line.Style, 1);
                if (dashStyle != 1 || lineStyle != 1)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
