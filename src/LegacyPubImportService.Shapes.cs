/*
 * Turns one Publisher shape, read through COM automation, into page items, choosing between a
 * native editable object and a flattened picture. Each branch tries the native form first or
 * flattens when styling cannot be kept, and it adds a warning to the result when neither works.
 * Groups are sent back through the group reader, and the inherited group id keeps nested items in
 * their outer group. All items go into page.Items and are counted in the result, while
 * importedShapeCount is passed only to the group import.
 */
namespace CaldeVio;

// Publisher's COM automation layer is isolated here so the legacy .pub object
// model and its recursive group reader are preserved.
public static partial class LegacyPubImportService
{
    private static partial class PublisherComImporter
    {
        /// <summary>
        /// Branches are checked in a fixed order: group, table, line, auto shape or text frame,
        /// text effect, picture, leftover text, and then a final flatten. Most branches return once
        /// they have placed something, so a shape that matches none of them reaches the last
        /// fallback.
        /// </summary>
        private static void ImportPublisherShape(
            dynamic shape,
            PageModel page,
            LegacyPubImportResult result,
            string temp,
            int pageNo,
            int shapeNo,
            ref int importedShapeCount,
            string? inheritedGroupId,
            int groupDepth)
        {
            // An unreadable Type becomes -1, which matches no branch. Such a shape is handled as
            // text if it has any, and otherwise it is flattened as "unsupported Publisher object
            // type -1".
            var type = ReadInt(() => shape.Type, -1);
            PublisherPlacement placement = ReadPublisherPlacement(shape);
            var x = placement.Xmm;
            var y = placement.Ymm;
            var width = placement.WidthMm;
            var height = placement.HeightMm;
            var rotation = placement.Rotation;
            // If the name cannot be read, a fallback label such as "Object 3" for shapeNo 3 is
            // used in item names and warnings.
            string name = ReadString(() => shape.Name, $"Object {shapeNo}");

            // The group path always returns. It tries expansion into native children first, then
            // one picture of the whole group, and adds a warning only when both fail.
            if (type == PbGroup || type == PbGroupWizard)
            {
                if (TryImportPublisherGroup(shape, page, result, temp, pageNo, shapeNo, ref importedShapeCount, inheritedGroupId, groupDepth))
                    return;

                if (TryFlattenPublisherShape(
                    shape,
                    page,
                    result,
                    temp,
                    pageNo,
                    shapeNo,
                    "Publisher group contains transforms or features that cannot be represented as independent native objects",
                    countAsFlattened: true,
                    groupId: inheritedGroupId))
                    return;

                result.Warnings.Add($"Page {pageNo}, {name}: grouped object could not be expanded or rendered.");
                return;
            }

            // Reusing the inherited id keeps items inside their enclosing group. At top level a
            // new 32-hex-digit "N" GUID is made so that a shape and its text can be tied together.
            var locallyNativeGroupId = inheritedGroupId ?? Guid.NewGuid().ToString("N");
            if (type == PbTable)
            {
                // Rotated or flipped tables are preserved visually as one
                // flattened picture; other tables are imported natively below.
                if (Math.Abs(rotation) > .01 || placement.FlipHorizontal || placement.FlipVertical)
                {
                    if (TryFlattenPublisherShape(
                        shape,
                        page,
                        result,
                        temp,
                        pageNo,
                        shapeNo,
                        "rotated/flipped Publisher table preserved visually",
                        countAsFlattened: true,
                        groupId: inheritedGroupId))
                        return;
                }
            }

            // A table that cannot be imported natively falls through to the text and fallback
            // paths below.
            if (type == PbTable &&
                TryImportPublisherTable(shape, page, result, x, y, width, height, rotation, locallyNativeGroupId, pageNo, shapeNo))
                return;

            if (type == PbLine)
            {
                // Fill is not checked for lines. If the line cannot be flattened, a native line is
                // still added after the warning, so its styling may differ from the original.
                if (!PublisherShapeCanRemainNative(shape, includeFill: false))
                {
                    // Line styles or effects that have no native equivalent
                    // are preserved as a picture of the authored line.
                    if (TryFlattenPublisherShape(shape, page, result, temp, pageNo, shapeNo, "Publisher line style/effect is not representable natively", countAsFlattened: true, groupId: inheritedGroupId))
                        return;

                    result.Warnings.Add(
                        $"Page {pageNo}, {name}: Publisher could not render the unsupported line style/effect; " +
                        "JalveLor recovered a closest editable native line, so its styling may differ.");
                }

                var line = NewGeometry(
                    DesignObjectType.Line,
                    name,
                    x,
                    y,
                    width,
                    height,
                    rotation,
                    shape);
                // A line takes only the inherited id, so a top-level line stays ungrouped.
                line.GroupId = inheritedGroupId;
                page.Items.Add(line);
                result.ShapeObjects++;
                return;
            }

            string text = TryReadPublisherText(shape);
            var hasText = !string.IsNullOrWhiteSpace(text);
            // Text that is not horizontal is flattened first. If that fails, the code goes on to
            // the native paths.
            if (hasText && !PublisherTextFrameIsHorizontal(shape))
            {
                if (TryFlattenPublisherShape(shape, page, result, temp, pageNo, shapeNo, "non-horizontal Publisher text preserved visually", countAsFlattened: true, groupId: inheritedGroupId))
                    return;
            }

            if (type == PbAutoShape || type == PbCallout || type == PbTextFrame)
            {
                // If AutoShapeType cannot be read, text frames default to 1 and other shapes to
                // -1. A plain text frame with no visible fill or line produces text only, with no
                // geometry.
                var geometryType = MapPublisherAutoShape(ReadInt(() => shape.AutoShapeType, type == PbTextFrame ? 1 : -1));
                bool textFrameHasVisibleFillOrLine = type == PbTextFrame && PublisherShapeHasVisibleFillOrLine(shape);
                var addGeometry = geometryType.HasValue && (type != PbTextFrame || textFrameHasVisibleFillOrLine);

                if (!PublisherShapeCanRemainNative(shape, includeFill: true))
                {
                    if (TryFlattenPublisherShape(shape, page, result, temp, pageNo, shapeNo, "Publisher shape/text-frame styling uses a gradient/pattern/texture, dashed/compound line, shadow or 3D effect that JalveLor cannot represent natively", countAsFlattened: true, groupId: inheritedGroupId))
                        return;

                    result.Warnings.Add(
                        $"Page {pageNo}, {name}: Publisher could not render the unsupported visual effect; " +
                        "JalveLor recovered the closest editable native content, so that object's styling may differ.");
                }

                if (addGeometry)
                {
                    var geometry = NewGeometry(
                        geometryType.Value,
                        name,
                        x,
                        y,
                        width,
                        height,
                        rotation,
                        shape);
                    // A top-level rectangle with text gives the geometry and the text the same new
                    // GUID. Without text, the geometry keeps no group id.
                    if (hasText || inheritedGroupId != null)
                        geometry.GroupId = locallyNativeGroupId;
                    page.Items.Add(geometry);
                    result.ShapeObjects++;
                }

                if (hasText)
                {
                    DesignObjectModel textItem = NewPublisherText(shape, text, name + " text", x, y, width, height, rotation, result);
                    // The text item joins the geometry's group only when geometry was added or the
                    // shape is inside a group.
                    if (addGeometry || inheritedGroupId != null)
                        textItem.GroupId = locallyNativeGroupId;
                    page.Items.Add(textItem);
                    result.TextObjects++;
                    return;
                }

                // A shape that produced neither geometry nor text continues to the later
                // fallbacks.
                if (addGeometry)
                    return;
            }

            if (type == PbTextEffect)
            {
                if (TryFlattenPublisherShape(shape, page, result, temp, pageNo, shapeNo, "Publisher text effect preserved visually", countAsFlattened: true, groupId: inheritedGroupId))
                    return;
            }

            // Pictures that cannot be recovered natively are preserved
            // visually rather than replaced with a placeholder.
            if (type == PbLinkedPicture || type == PbPicture)
            {
                // An unrecoverable picture is flattened with no reason text and is not counted as
                // flattened, unlike the other fallbacks.
                if (TryRecoverPublisherPicture(shape, page, result, temp, pageNo, shapeNo, inheritedGroupId))
                    return;

                if (TryFlattenPublisherShape(shape, page, result, temp, pageNo, shapeNo, null, countAsFlattened: false, groupId: inheritedGroupId))
                    return;
            }

            if (hasText)
            {
                if (TryFlattenPublisherShape(
                    shape,
                    page,
                    result,
                    temp,
                    pageNo,
                    shapeNo,
                    $"Publisher object type {type} contains attached text but its surrounding object/effects are not representable natively",
                    countAsFlattened: true,
                    groupId: inheritedGroupId))
                    return;

                // This is the last native resort: the text is kept as editable text at the shape's
                // placement, the surrounding visuals are lost, and a warning says so.
                DesignObjectModel placeholder = NewPublisherText(shape, text, name, x, y, width, height, rotation, result);
                placeholder.GroupId = inheritedGroupId;
                page.Items.Add(placeholder);
                result.TextObjects++;
                result.Warnings.Add(
                    $"Page {pageNo}, {name}: Publisher could not render unsupported object type {type}; " +
                    "its text was recovered as editable text, but surrounding unsupported geometry/effects could not be preserved.");
                return;
            }

            // This is the final fallback. If rendering fails, nothing is added to the page and
            // only a warning is recorded.
            if (!TryFlattenPublisherShape(
                shape,
                page,
                result,
                temp,
                pageNo,
                shapeNo,
                $"unsupported Publisher object type {type}",
                countAsFlattened: true,
                groupId: inheritedGroupId))
                result.Warnings.Add($"Page {pageNo}, {name}: object could not be represented and Publisher could not render it as a picture.");
        }
    }
}
