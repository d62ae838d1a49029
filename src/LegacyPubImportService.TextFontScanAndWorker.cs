/*
 * Counts how many characters of a text range use each font, and runs the import in a child copy of
 * the same executable, then reads back what that child produced. The font scan checks each
 * character through COM within a shared character budget. If character-level reads fail, it
 * credits the uncounted rest of the scanned span to the range's own font and warns once per caller-held flag. The
 * import stages a source copy and fixed output and result paths in a fresh temp folder, then
 * starts the worker with a hidden argument and a timeout. It then turns the worker's JSON result
 * and converted file into an import result, deleting the folder afterward.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Documents;
using Microsoft.Win32;
using WpfPoint = System.Windows.Point;

namespace CaldeVio;

/// <summary>
/// Imports older Microsoft Publisher .pub files.
/// </summary>
public static partial class LegacyPubImportService
{
    private static partial class PublisherComImporter
    {
        private static void ScanPublisherTextRangeFonts(dynamic range, PublisherFontScanPayload payload, ref int scannedCharacters, ref bool warnedCharacterFallback)
        {
            string text = ReadString(() => range.Text, string.Empty);
            // Empty text consumes no budget and leaves the payload's completeness untouched.
            if (text.Length == 0) return;

            // The budget is shared across ranges through the ref counter, so once earlier ranges
            // exhaust it, every later non-empty range only marks the scan incomplete.
            int remainingBudget = MaxPublisherFontScanCharacters - scannedCharacters;
            if (remainingBudget <= 0)
            {
                payload.Complete = false;
                return;
            }

            // For example, 300 characters with 200 left in the budget scans 200, and the check at
            // the end marks the payload incomplete because text remains.
            int count = Math.Min(text.Length, remainingBudget);
            bool allCharactersSucceeded = true;
            int countedCharacters = 0;
            // Character positions are 1-based here, so the loop runs from 1 through count
            // inclusive.
            for (int index = 1; index <= count; index++)
            {
                dynamic? character = null;
                try
                {
                    character = range.Characters(index, 1);
                    if (character == null)
                    {
                        allCharactersSucceeded = false;
                        break;
                    }

                    // A blank font name is treated like a failed read and stops the per-character
                    // scan for this range.
                    string fontName = ReadString(() => character.Font.Name, string.Empty).Trim();
                    if (fontName.Length == 0)
                    {
                        allCharactersSucceeded = false;
                        break;
                    }
                    // Names are capped at 512 characters so one odd value cannot create an
                    // oversized dictionary key.
                    if (fontName.Length > 512)
                        fontName = fontName.Substring(0, 512);

                    payload.FontCharacterCounts[fontName] = payload.FontCharacterCounts.TryGetValue(fontName, out int existingCount) ? existingCount + 1 : 1;
                    countedCharacters++;
                }
                catch
                {
                    allCharactersSucceeded = false;
                    break;
                }
                finally
                {
                    // Sits in finally so it also runs when a break or an exception leaves the loop
                    // early.
                    ReleaseCom(character);
                }
            }

            // Any failure stops the loop, so later characters in the range are never inspected
            // individually.
            if (!allCharactersSucceeded)
            {
                payload.Complete = false;
                string fallbackFont = ReadString(() => range.Font.Name, string.Empty).Trim();
                if (fallbackFont.Length > 0)
                {
                    if (fallbackFont.Length > 512)
                        fallbackFont = fallbackFont.Substring(0, 512);
                    // The fallback adds the scanned characters not yet counted to the range font.
                    // For example, a failure at character 5 of 200 adds 196, since the first four
                    // characters were already counted by their own fonts.
                    int uncounted = count - countedCharacters;
                    payload.FontCharacterCounts[fallbackFont] = payload.FontCharacterCounts.TryGetValue(fallbackFont, out int priorCount) ? priorCount + uncounted : uncounted;
                }
                // The ref flag makes this warning appear once per scan, not once per failing
                // range.
                if (!warnedCharacterFallback)
                {
                    payload.Warnings.Add("Publisher did not expose character-level font information for at least one text range. JalveLor used the range-level font for that range, so the preflight list may miss a mixed font used only inside it.");
                    warnedCharacterFallback = true;
                }
            }

            // Advances the shared counter by the scanned span whether or not the per-character
            // reads succeeded.
            scannedCharacters += count;
            if (text.Length > count || scannedCharacters >= MaxPublisherFontScanCharacters)
                payload.Complete = false;
        }

        /// <summary>
        /// Runs the actual Publisher COM work in a bounded child process.
        /// </summary>
        public static LegacyPubImportResult Import(string path, LegacyPubImportMode mode)
        {
            // A GUID-named folder keeps concurrent imports from sharing output or result files.
            string staging = Path.Combine(Path.GetTempPath(), "JalveLor-PUB-Worker-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            string outputPath = Path.Combine(staging, "converted.jalvelor");
            string resultPath = Path.Combine(staging, "result.json");

            try
            {
                // The worker reads the staged copy rather than the caller's path.
                string sourceCopy = StagePublisherSourceSnapshot(path, staging);
                string? executable = Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable))
                    throw new InvalidOperationException("JalveLor could not locate its executable to start the isolated Publisher import worker.");

                ProcessStartInfo startInfo = new()
                {
                    FileName = executable,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = AppContext.BaseDirectory
                };

                // Under the dotnet host the process path is the host itself, so the entry assembly
                // must come first in the argument list. Otherwise the worker would start the host
                // without an application.
                string executableName = Path.GetFileNameWithoutExtension(executable);
                if (string.Equals(executableName, "dotnet", StringComparison.OrdinalIgnoreCase))
                {
                    string? entryAssembly = Environment.GetCommandLineArgs().FirstOrDefault(arg =>
                        arg.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && File.Exists(arg));
                    if (string.IsNullOrWhiteSpace(entryAssembly))
                        throw new InvalidOperationException("JalveLor could not locate its entry assembly for the Publisher import worker.");
                    startInfo.ArgumentList.Add(Path.GetFullPath(entryAssembly));
                }

                // The worker reads these positionally: flag, source copy, converted-document path,
                // result JSON path, then the mode name.
                startInfo.ArgumentList.Add("--jalvelor-pub-worker");
                startInfo.ArgumentList.Add(sourceCopy);
                startInfo.ArgumentList.Add(outputPath);
                startInfo.ArgumentList.Add(resultPath);
                startInfo.ArgumentList.Add(mode.ToString());

                using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("JalveLor could not start the isolated Publisher import worker.");
                if (!process.WaitForExit((int)ImportTimeout.TotalMilliseconds))
                {
                    // Setting this flag before killing the worker means the disable takes effect
                    // even if the cleanup below throws.
                    _disabledAfterTimeout = true;
                    // Killing the whole tree also stops any application the worker launched.
                    // Errors here and in the short wait are ignored so the timeout exception is
                    // still thrown.
                    try { process.Kill(entireProcessTree: true); } catch { }
                    try { process.WaitForExit(5000); } catch { }
                    throw new TimeoutException($"Publisher did not finish importing within {ImportTimeout.TotalMinutes:0} minutes. The isolated import worker was stopped and Publisher-assisted import has been disabled for this JalveLor session; LibreOffice/libmspub will be used as the fallback when available.");
                }

                PublisherWorkerPayload? payload = null;
                if (File.Exists(resultPath))
                    payload = JsonSerializer.Deserialize<PublisherWorkerPayload>(File.ReadAllText(resultPath), JsonOptions.Default);

                // Any one of these counts as failure: a nonzero exit code, a missing or unreadable
                // result, a false success flag, or a missing converted file.
                if (process.ExitCode != 0 || payload == null || !payload.Success || !File.Exists(outputPath))
                {
                    // Prefers the worker's own error text and falls back to the exit code when
                    // none was written.
                    string? details = payload?.Error;
                    if (string.IsNullOrWhiteSpace(details))
                        details = $"Publisher worker exited with code {process.ExitCode}.";
                    throw new InvalidOperationException("Publisher-assisted import failed: " + details);
                }

                // The document is loaded before the finally block deletes the staging folder that
                // holds it.
                JalveLorDocument document = DocumentPersistence.Load(outputPath);
                LegacyPubImportResult result = new()
                {
                    Document = document,
                    Engine = payload.Engine,
                    TextObjects = payload.TextObjects,
                    ImageObjects = payload.ImageObjects,
                    ShapeObjects = payload.ShapeObjects,
                    TableCells = payload.TableCells,
                    FlattenedObjects = payload.FlattenedObjects
                };
                // A result with null warnings adds nothing instead of failing.
                result.Warnings.AddRange(payload.Warnings ?? new List<string>());
                return result;
            }
            finally
            {
                // Runs on success, failure and timeout alike, and deletion errors are ignored so
                // they cannot replace the real outcome.
                try { Directory.Delete(staging, recursive: true); } catch { }
            }
        }

        /// <summary>
        /// The child-process implementation, reached through a hidden argument
        /// so the one JalveLor executable can serve as both the UI process and
        /// the one-shot Publisher worker.
        /// </summary>
        public static LegacyPubImportResult ImportInCurrentSta(string path, LegacyPubImportMode mode)
        {
            // Does no setup of its own and returns whatever ImportSta produces for the same
            // arguments.
            return ImportSta(path, mode);
        }
    }
}
