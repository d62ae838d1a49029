/*
 * Stand-in for the licence service, which can't be had here. It listens on this machine only and
 * refuses every request (activation, refresh and deactivation) with a JSON answer in the shape
 * that LicenseService reads. Point the LicenseEndpoint setting at its Endpoint to use it.
 */
using System.Net;
using System.Text;

namespace CaldeVio;

internal sealed class LicenseServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    public LicenseServerStandIn(int port)
    {
        Endpoint = new Uri($"http://localhost:{port}/licence/");
        _listener.Prefixes.Add(Endpoint.ToString());
        _listener.Start();
        _ = ServeAsync();
    }

    public Uri Endpoint { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            byte[] body = Encoding.UTF8.GetBytes("{\"ok\":false,\"message\":\"The licence service refused this request.\"}");
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
