/*
 * Copies a Publisher group through COM late binding, checks that the copy matches the original's
 * placement and transform, ungroups only the copy, and passes its children to a caller-supplied
 * callback. InspectUngrouped drives the sequence and uses ReadPageId to reject children on a
 * different page than the source. Every exit runs the finally block, which deletes temporary
 * objects only when their identities were shown to differ from the original, then releases each
 * COM wrapper through Release.
 */
#pragma warning disable CA1416

using System.IO;
using System.Runtime.InteropServices;

namespace CaldeVio;

public static class PublisherDuplicateWorkspace
{
    /// <summary>
    /// The callback runs only after every check passes, and its children are released as soon as it
    /// returns, so it must not keep them.
    /// </summary>
    public static void InspectUngrouped(object originalObject, Action<IReadOnlyList<object>> inspect)
    {
        ArgumentNullException.ThrowIfNull(inspect);

        dynamic original = originalObject;
        object? duplicate = null;
        object? ungroupedRange = null;
        var expanded = new List<object>();
        // These flags decide in the finally block what may be deleted: the ungrouped range only
        // once inspected, the bare duplicate only when its ID differs from the source.
        var duplicateWasInspected = false;
        var duplicateIsIndependent = false;

        try
        {
            // Captured before duplicating so the copy can be moved back onto these coordinates and
            // its IDs compared with the source.
            double left = Convert.ToDouble(original.Left);
            double top = Convert.ToDouble(original.Top);
            int sourceId = Convert.ToInt32(original.ID);
            int sourcePageId = ReadPageId(originalObject);

            // Work on a copy and never ungroup or move the original artwork.
            duplicate = original.Duplicate();
            if (duplicate is null || ReferenceEquals(duplicate, originalObject))
            {
                throw new PublisherWorkspaceDirtyException(
                    "Publisher did not return an independent duplicate; the group was not altered.");
            }

            dynamic publisherDuplicate = duplicate;
            // Set before the ID check so a duplicate that fails a later step is still deleted, and
            // reset on a matching ID so the original is never deleted.
            duplicateIsIndependent = true;
            if (Convert.ToInt32(publisherDuplicate.ID) == sourceId)
            {
                duplicateIsIndependent = false;
                throw new PublisherWorkspaceDirtyException(
                    "Publisher returned the original group identity instead of a duplicate; import was stopped.");
            }

            publisherDuplicate.Left = left;
            publisherDuplicate.Top = top;

            // Each numeric property allows 0.02 of drift; a width of 100 against 100.015 passes,
            // while 100.03 throws.
            if (Math.Abs(Convert.ToDouble(publisherDuplicate.Left) - left) > 0.02
                || Math.Abs(Convert.ToDouble(publisherDuplicate.Top) - top) > 0.02
                || Math.Abs(Convert.ToDouble(publisherDuplicate.Width) - Convert.ToDouble(original.Width)) > 0.02
                || Math.Abs(Convert.ToDouble(publisherDuplicate.Height) - Convert.ToDouble(original.Height)) > 0.02
                || Math.Abs(Convert.ToDouble(publisherDuplicate.Rotation) - Convert.ToDouble(original.Rotation)) > 0.02
                || Convert.ToInt32(publisherDuplicate.HorizontalFlip) != Convert.ToInt32(original.HorizontalFlip)
                || Convert.ToInt32(publisherDuplicate.VerticalFlip) != Convert.ToInt32(original.VerticalFlip))
            {
                throw new InvalidDataException(
                    "Publisher's duplicate did not preserve the group's placement and transform.");
            }

            // From here on the finally block deletes this child range instead of the duplicate.
            ungroupedRange = publisherDuplicate.Ungroup();
            if (ungroupedRange is null)
            {
                throw new PublisherWorkspaceDirtyException(
                    "Publisher ungrouped a duplicate without returning its children; import was stopped for safety.");
            }

            dynamic range = ungroupedRange;
            int count = Convert.ToInt32(range.Count);
            if (count < 1 || count > 50_000)
                throw new InvalidDataException("Invalid expanded-group object count.");

            var seenIds = new HashSet<int>();
            // The collection is indexed from 1 to count inclusive, and each child joins expanded
            // before its ID check so a rejected child is still released.
            for (int i = 1; i <= count; i++)
            {
                object child = range.Item(i) ?? throw new InvalidDataException("Publisher returned a missing group child.");
                expanded.Add(child);
                int childId = Convert.ToInt32(((dynamic)child).ID);
                if (childId == sourceId || !seenIds.Add(childId))
                    throw new PublisherWorkspaceDirtyException("Expanded group identities were not independent; import stopped.");
            }
            duplicateWasInspected = true;

            // Children that land on another page than the source are not accepted.
            bool onAnotherPage = expanded.Any(child => ReadPageId(child) != sourcePageId);
            if (onAnotherPage)
                throw new InvalidOperationException("Ungrouping crossed a Publisher page boundary; preserve this group visually.");

            inspect(expanded);
        }
        finally
        {
            Exception? cleanupException = null;

            try
            {
                // A range that failed the identity loop is left in place because it might contain
                // the original; this throw is caught below and reported as a cleanup failure.
                if (ungroupedRange is not null)
                {
                    if (!duplicateWasInspected)
                    {
                        throw new PublisherWorkspaceDirtyException(
                            "The duplicated child range could not be proven independent. It was not deleted; discard the isolated publication.");
                    }

                    ((dynamic)ungroupedRange).Delete();
                }
                else if (duplicateIsIndependent && duplicate is not null)
                {
                    ((dynamic)duplicate).Delete();
                }
            }
            catch (Exception ex)
            {
                cleanupException = ex;
            }

            // Wrappers are released whether or not deletion succeeded.
            foreach (object child in expanded)
                Release(child);
            Release(ungroupedRange);
            Release(duplicate);

            // Throwing from finally replaces any exception already leaving the try block.
            if (cleanupException is not null)
            {
                throw new PublisherWorkspaceDirtyException(
                    "Publisher could not remove temporary duplicate objects. The import was aborted instead of returning duplicated artwork. The original source file was not saved.",
                    cleanupException);
            }
        }
    }

    /// <summary>
    /// Reads PageID from the shape's Parent and releases that parent wrapper even when the read
    /// fails.
    /// </summary>
    private static int ReadPageId(object shape)
    {
        object? parent = null;
        try
        {
            parent = ((dynamic)shape).Parent;
            if (parent is null)
                throw new InvalidOperationException("Publisher did not expose the owning page.");
            return Convert.ToInt32(((dynamic)parent).PageID);
        }
        finally
        {
            try
            {
                if (parent is not null && Marshal.IsComObject(parent))
                    Marshal.ReleaseComObject(parent);
            }
            catch
            {
            }
        }
    }

    // The duplicate and every child are temporary COM wrappers; release all of them.
    private static void Release(object? value)
    {
        // FinalReleaseComObject drops every reference on the wrapper, so other variables holding
        // it become unusable; errors are ignored so cleanup continues.
        try
        {
            if (value is not null && Marshal.IsComObject(value))
                Marshal.FinalReleaseComObject(value);
        }
        catch
        {
        }
    }
}
