/*
 * Turns a grouped shape from the publishing application into page items, either by importing each
 * child separately or by passing rotated or flipped groups to a separate import. Each child goes
 * through the general shape importer, and a child that fails is flattened instead. Before
 * expanding, the method saves the page item count, the warning count, the shape counter and the
 * result tallies. If it does not commit, it restores all of them, so a failed expansion leaves no
 * partial children. A second helper reports whether a shape shows a fill or an outline.
 */
using System;
using System.IO;

namespace CaldeVio
{
    public static partial class LegacyPubImportService
    {
        private static partial class PublisherComImporter
        {
            private static bool TryImportPublisherGroup(dynamic shape, PageModel page, LegacyPubImportResult result, string temp, int pageNo, int shapeNo, ref int importedShapeCount, string inheritedGroupId, int groupDepth)
            {
                // Returning false here lets the caller keep the group as one visual object, so
                // deeply nested groups stop recursing at this depth.
                if (groupDepth >= MaxPublisherGroupDepth)
                {
                    result.Warnings.Add($"Page {pageNo}, group {shapeNo}: nested group depth exceeds {MaxPublisherGroupDepth}; the group will be preserved visually instead.");
                    return false;
                }

                PublisherPlacement place = ReadPublisherPlacement(shape);
                // The 0.01 tolerance treats near-zero rotations as unrotated, so those groups are
                // still expanded child by child.
                if (Math.Abs(place.Rotation) > 0.01 || place.FlipHorizontal || place.FlipVertical)
                {
                    // Selection rectangles for axis-aligned child text/shapes are not valid enough for a rotated/flipped group.
                    if (!PublisherShapeCanRemainNative(shape, includeFill: false)) return false;
                    return TryImportTransformedGroup(shape, page, result, temp, pageNo, shapeNo, ref importedShapeCount, groupDepth);
                }

                // These snapshots are what the finally block restores when the group is not
                // committed.
                int pageCountBefore = page.Items.Count;
                int warningCountBefore = result.Warnings.Count;
                int importedShapeCountBefore = importedShapeCount;
                int textBefore = result.TextObjects;
                int imageBefore = result.ImageObjects;
                int shapeBefore = result.ShapeObjects;
                int tableBefore = result.TableCells;
                int flattenedBefore = result.FlattenedObjects;
                bool commit = false;
                dynamic groupItems = null;
                try
                {
                    groupItems = shape.GroupItems;
                    if (groupItems == null) return false;
                    // A negative or unreadable count is clamped to 0, which ends the import as a
                    // plain failure.
                    int count = Math.Max(0, ReadInt(() => groupItems.Count, 0));
                    if (count == 0) return false;
                    // For example, with 49,990 shapes already counted and 20 children, 50,010
                    // exceeds the limit and the whole conversion is aborted.
                    if (importedShapeCount + count > MaxPublisherObjectsPerPage)
                        throw new InvalidDataException($"Page {pageNo} contains more than {MaxPublisherObjectsPerPage:N0} objects after expanding Publisher groups.");

                    // The group item collection is indexed from 1, so the loop runs from 1 to
                    // count inclusive.
                    for (int i = 1; i <= count; i++)
                    {
                        dynamic child = null;
                        try
                        {
                            child = groupItems.Item(i);
                            if (child == null)
                            {
                                result.Warnings.Add($"Page {pageNo}, group {shapeNo}, child {i}: Publisher returned no shape object; it was skipped.");
                                continue;
                            }
                            // The counter is raised before the call so that the child is numbered
                            // with the new value, while the same counter, passed by ref, keeps
                            // growing inside nested groups.
                            importedShapeCount++;
                            try
                            {
                                ImportPublisherShape(child, page, result, temp, pageNo, importedShapeCount, ref importedShapeCount, null, groupDepth + 1);
                            }
                            catch (InvalidDataException)
                            {
                                // Rethrowing the object-limit error keeps it from being turned
                                // into a per-child warning, so it reaches the outer handler and
                                // the rollback.
                                throw;
                            }
                            catch (Exception childEx)
                            {
                                result.Warnings.Add($"Page {pageNo}, group {shapeNo}, child {i}: {childEx.Message}");
                                TryFlattenPublisherShape(child, page, result, temp, pageNo, importedShapeCount, "group child could not be converted natively", countAsFlattened: true, groupId: null);
                            }
                        }
                        finally { ReleaseCom(child); }
                    }
                    result.Warnings.Add($"Page {pageNo}, group {shapeNo}: Publisher group expanded into {count} individually selectable child object(s) for Editable conversion.");
                    // Setting commit only after every child is handled means any exception or
                    // early return above triggers the rollback.
                    commit = true;
                    return true;
                }
                catch (InvalidDataException)
                {
                    throw;
                }
                catch { return false; }
                finally
                {
                    ReleaseCom(groupItems);
                    if (!commit)
                    {
                        importedShapeCount = importedShapeCountBefore;
                        // This removes only items added since the snapshot; for example, with 10
                        // items before and 14 now, it removes 4 items starting at index 10.
                        page.Items.RemoveRange(pageCountBefore, page.Items.Count - pageCountBefore);
                        result.Warnings.RemoveRange(warningCountBefore, result.Warnings.Count - warningCountBefore);
                        result.TextObjects = textBefore;
                        result.ImageObjects = imageBefore;
                        result.ShapeObjects = shapeBefore;
                        result.TableCells = tableBefore;
                        result.FlattenedObjects = flattenedBefore;
                    }
                }
            }

            // Office Art solid fill is optional.
            // Never reject a selectable rectangle only because Fill cannot be read.
            private static bool PublisherShapeHasVisibleFillOrLine(dynamic shape)
            {
                // Gives true when either the fill or the line visibility flag reads as nonzero.
                return ReadInt(() => shape.Fill.Visible, 0) != 0 || ReadInt(() => shape.Line.Visible, 0) != 0;
            }
        }
    }
}
