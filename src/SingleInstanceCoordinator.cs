/*
 * One editor process per user owns every document window. The first process holds a named mutex
 * and serves a named pipe; a later start sends its request over that pipe (one line: "open" and a
 * full path, "new" for a new window, or "activate") and exits.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace CaldeVio;

internal sealed class SingleInstanceCoordinator : IDisposable
{
    private static readonly string BaseName = "CaldeVio." + Environment.UserName;
    private const int ForwardTimeoutMs = 3000;

    private readonly Mutex _primary;
    private readonly CancellationTokenSource _stop = new();

    public SingleInstanceCoordinator()
    {
        _primary = new Mutex(true, BaseName + ".Primary", out bool createdNew);
        IsPrimaryInstance = createdNew;
    }

    public bool IsPrimaryInstance { get; }

    public static bool TryForwardNewWindow() => TrySend("new");

    public static bool TryForwardDocument(string path) => TrySend("open\t" + path);

    /// <summary>Serves requests on a background task until Dispose; each callback is called on that task.</summary>
    public void StartServer(Action<string> openDocument, Action activate, Action newWindow)
    {
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(BaseName + ".Documents", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(_stop.Token);
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    string? line = await reader.ReadLineAsync(_stop.Token);
                    if (line is null) continue;
                    if (line.StartsWith("open\t", StringComparison.Ordinal)) openDocument(line[5..]);
                    else if (line == "new") newWindow();
                    else if (line == "activate") activate();
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { ErrorLogger.Log("Document-window handoff server", ex); }
            }
        });
    }

    private static bool TrySend(string message)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", BaseName + ".Documents", PipeDirection.Out);
            client.Connect(ForwardTimeoutMs);
            using var writer = new StreamWriter(client, new UTF8Encoding(false));
            writer.WriteLine(message);
            writer.Flush();
            return true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            ErrorLogger.Log("Document-window handoff", ex);
            return false;
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Closing the handle gives up the mutex when the process ends, whichever thread disposes.
        _primary.Dispose();
    }
}
