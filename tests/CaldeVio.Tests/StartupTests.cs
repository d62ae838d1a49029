/*
 * Checks startup services against the test run's temporary app folder. A machine without
 * activation is refused at startup, and activation against a local licence server is refused with
 * a fixed message. A second SingleInstanceCoordinator is not primary, and a document path it
 * forwards reaches the first instance's callback. ErrorLogger must write its entry to a .log file
 * in its folder. The class shares the "Settings file" collection because it rewrites the saved
 * licence endpoint.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace CaldeVio.Tests;

[Collection("Settings file")]
public class StartupTests
{
    [Fact]
    public async Task MachineWithoutActivationStaysUnlicensedAndTheServiceRefusesActivation()
    {
        Assert.False(LicenseService.CheckLocalStartup().Allowed);
        Assert.False(LicenseService.GetLocalStatus().Activated);

        // Binding to port 0 lets the system pick a free port; the listener is stopped at once so
        // the local server can bind to that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var server = new LicenseServerStandIn(port);
        var settings = SettingsStore.Load();
        // LicenseService finds the server through the saved settings, so they must be saved before
        // ActivateAsync.
        settings.LicenseEndpoint = server.Endpoint.ToString();
        SettingsStore.Save(settings);

        var result = await LicenseService.ActivateAsync("RPS-ABCDE-FGHJK-LMNPQ-RSTUV");
        Assert.False(result.Success);
        Assert.Equal("The licence service refused this request.", result.Message);
        Assert.False(LicenseService.CheckLocalStartup().Allowed);
        // A refused activation stores nothing, so both startup and refresh stay disallowed.
        Assert.False((await LicenseService.RefreshExistingActivationAsync()).Allowed);

        var malformed = await LicenseService.ActivateAsync("not a key");
        Assert.False(malformed.Success);
    }

    [Fact]
    public async Task SecondInstanceHandsItsDocumentToTheFirst()
    {
        using var first = new SingleInstanceCoordinator();
        Assert.True(first.IsPrimaryInstance);
        var received = new TaskCompletionSource<string>();
        // The document callback and the new-window callback complete the same task, so the
        // assertion below tells which one fired.
        first.StartServer(path => received.TrySetResult(path), () => { }, () => received.TrySetResult("new window"));

        using (var second = new SingleInstanceCoordinator())
            Assert.False(second.IsPrimaryInstance);
        // The forward is sent after the first instance's server has started, so the path can reach
        // the handler.
        Assert.True(SingleInstanceCoordinator.TryForwardDocument("/tmp/brochure.jalvelor"));
        Assert.Equal("/tmp/brochure.jalvelor", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void ErrorLoggerWritesAnEntryToItsFolder()
    {
        ErrorLogger.LogMessage("Startup test", "printer not found");
        // Single expects exactly one log file in the folder.
        string log = Directory.GetFiles(ErrorLogger.LogFolder, "*.log").Single();
        Assert.Contains("printer not found", File.ReadAllText(log));
    }
}
