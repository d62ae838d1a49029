/*
 * Walks a shape collection from the automation interface to gather font usage into a scan payload,
 * recursing into groups and handing tables and text ranges to sibling scanners. The shared state
 * is the payload, whose Complete flag stops the walk once cleared, plus a character counter and a
 * one-time fallback-warning flag passed by reference through every call. Each shape, text frame,
 * text range and group collection obtained here is released in a finally block.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace CaldeVio
{
    /// <summary>
    /// Handles bounded legacy-publication import for JalveLor Studio.
    /// </summary>
    public static partial class LegacyPubImportService
    {
        private static partial class PublisherComImporter
        {
            /// <summary>
            /// Depth counts nested group levels; callers start at zero and each group recursion
            /// adds one.
            /// </summary>
            private static void ScanPublisherShapeFonts(
                dynamic shapes,
                PublisherFontScanPayload payload,
                ref int scannedCharacters,
                ref bool warnedCharacterFallback,
                int depth = 0)
            {
                // Reaching the depth limit marks the whole scan incomplete instead of silently
                // skipping deeper shapes.
                if (depth >= MaxPublisherGroupDepth)
                {
                    payload.Complete = false;
                    payload.Warnings.Add("Publisher font scan reached its nested-group safety limit.");
                    return;
                }

                // A failed Count read yields zero, so the loop does nothing; the value is then
                // clamped to the batch-file limit, so a count of -3 becomes 0.
                int shapeCount = ReadInt(() => shapes.Count, 0);
                if (shapeCount > MaxBatchPubFiles)
                {
                    payload.Complete = false;
                    payload.Warnings.Add("Publisher font scan reached its shape-count safety limit.");
                }
                shapeCount = Math.Clamp(shapeCount, 0, MaxBatchPubFiles);
                // Collection indices are 1-based, and the loop exits as soon as any nested call
                // clears Complete.
                for (int i = 1; i <= shapeCount && payload.Complete; i++)
                {
                    dynamic? shape = null;
                    try
                    {
                        shape = shapes.Item(i);
                        if (shape == null)
                        {
                            continue;
                        }

                        // An unreadable Type becomes -1, which matches none of the checks below,
                        // so only the text-frame attempt runs for that shape.
                        int type = ReadInt(() => shape.Type, -1);
                        if (type == PbTable)
                        {
                            // Tables go to their own scanner and skip both the text-frame and the
                            // group handling.
                            ScanPublisherTableFonts(shape, payload, ref scannedCharacters, ref warnedCharacterFallback);
                            continue;
                        }

                        dynamic? textFrame = null;
                        dynamic? textRange = null;
                        try
                        {
                            textFrame = shape.TextFrame;
                            if (textFrame != null)
                            {
                                textRange = textFrame.TextRange;
                                if (textRange != null)
                                {
                                    ScanPublisherTextRangeFonts(
                                        textRange,
                                        payload,
                                        ref scannedCharacters,
                                        ref warnedCharacterFallback);
                                }
                            }
                        }
                        catch
                        {
                            // Only failures on auto shapes, callouts or text frames mark the scan
                            // incomplete; failures on other shape types are ignored.
                            if (type is PbAutoShape or PbCallout || type == PbTextFrame)
                            {
                                payload.Complete = false;
                                payload.Warnings.Add("Publisher could not expose a potentially text-bearing shape during font preflight.");
                            }
                        }
                        finally
                        {
                            ReleaseCom(textRange);
                            ReleaseCom(textFrame);
                        }

                        // Group handling runs after the text attempt, so a group that also exposes
                        // a text frame has both scanned.
                        if (type == PbGroupWizard || type == PbGroup)
                        {
                            dynamic? groupItems = null;
                            try
                            {
                                groupItems = shape.GroupItems;
                                if (groupItems != null)
                                {
                                    // The recursive call shares the same payload, counter and
                                    // warning flag.
                                    ScanPublisherShapeFonts(groupItems, payload, ref scannedCharacters, ref warnedCharacterFallback, depth + 1);
                                }
                            }
                            catch
                            {
                                payload.Complete = false;
                                payload.Warnings.Add("Publisher group font scan could not be completed.");
                            }
                            finally
                            {
                                ReleaseCom(groupItems);
                            }
                        }
                    }
                    finally
                    {
                        // Runs on every path, including the early continue statements.
                        ReleaseCom(shape);
                    }
                }
            }
        }
    }
}
