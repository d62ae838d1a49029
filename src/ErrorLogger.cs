/*
 * Diagnostic log: one UTF-8 text file per day in LogFolder (under SettingsStore.AppFolder), each
 * entry stamped in UTC with its context. Logging never throws, so it is safe from any catch block.
 */
using System.IO;
using System.Text;

namespace CaldeVio;

public static class ErrorLogger
{
    private static readonly object Gate = new();

    public static string LogFolder => Path.Combine(SettingsStore.AppFolder, "Logs");

    public static void Log(string context, Exception exception) => Write(context, exception.ToString());

    public static void LogMessage(string context, string message) => Write(context, message);

    private static void Write(string context, string details)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(LogFolder);
                string path = Path.Combine(LogFolder, $"jalvelor-{DateTime.UtcNow:yyyyMMdd}.log");
                File.AppendAllText(path, $"[{DateTime.UtcNow:O}] {context}{Environment.NewLine}{details}{Environment.NewLine}{Environment.NewLine}", new UTF8Encoding(false));
            }
        }
        catch
        {
            // A log that cannot be written must not raise a second fault.
        }
    }
}
