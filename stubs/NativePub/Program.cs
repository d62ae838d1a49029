/*
 * Stand-in for the outside libmspub-based converter that StandalonePublisherImporter starts as
 * NativePub/bin/JalveLorPubBridge.exe with three arguments: the .pub, the XHTML path and the JSON path.
 * It hands the .pub to pub2xhtml (libmspub-tools 0.1.4), writes its XHTML unchanged to the XHTML path
 * and the JSON metadata read from that XHTML (PubMetadata) to the JSON path. Where pub2xhtml is missing
 * or fails it exits non-zero with the reason on stderr, which the importer shows.
 */
using System.ComponentModel;
using System.Diagnostics;
using CaldeVio.NativePub;

if (args.Length != 3)
{
    Console.Error.WriteLine("Usage: JalveLorPubBridge SOURCE.pub OUTPUT.xhtml OUTPUT.json");
    return 2;
}
try
{
    var start = new ProcessStartInfo("pub2xhtml") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
    start.ArgumentList.Add(args[0]);
    using var process = Process.Start(start)!;
    var error = process.StandardError.ReadToEndAsync();
    // The XHTML is copied byte for byte, so its UTF-8 text never passes through the console encoding.
    using (var xhtml = File.Create(args[1])) process.StandardOutput.BaseStream.CopyTo(xhtml);
    process.WaitForExit();
    if (process.ExitCode != 0)
    {
        Console.Error.WriteLine($"pub2xhtml could not convert this file (exit code {process.ExitCode}): {error.Result.Trim()}");
        return 1;
    }
    File.WriteAllText(args[2], PubMetadata.FromXhtml(args[1]));
    return 0;
}
catch (Win32Exception e)
{
    Console.Error.WriteLine("pub2xhtml (libmspub-tools) could not be started: " + e.Message);
    return 3;
}
catch (Exception e)
{
    Console.Error.WriteLine("The converter stand-in failed: " + e.Message);
    return 1;
}
