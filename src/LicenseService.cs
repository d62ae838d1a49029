/*
 * The licence client. The activation that the licence service accepted is kept in the app folder
 * (licence.json) with this computer's code; the local check reads it without the network, and the
 * refresh, activation and deactivation ask the service at LicenseConfiguration.Endpoint (or the
 * LicenseEndpoint setting). Only the service's answer writes or removes the stored activation.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CaldeVio;

/// <summary>
/// Allowed is true only when ReadActivation returns an activation for this device. RefreshDue comes
/// from LicensePolicy.ShouldRefresh on its last validation time. No network call is involved.
/// </summary>
internal sealed record LicenseLocalStartupResult(bool Allowed, bool RefreshDue, string Message);

internal sealed record LicenseLocalStatus(bool Activated, string KeyDisplay, string DeviceCode, DateTime LastValidatedUtc);

internal sealed record LicenseOperationResult(bool Success, string Message);

internal static class LicenseService
{
    /// <summary>
    /// The JSON shape of licence.json. Key holds the formatted key from TryNormalizeKey. Device
    /// must equal DeviceCode, or ReadActivation ignores the file.
    /// </summary>
    private sealed record StoredActivation(string Key, string Device, DateTime LastValidatedUtc);

    /// <summary>
    /// The body AskAsync posts. Action is "activate", "refresh" or "deactivate", and Key is sent in
    /// the compact form from LicensePolicy.CompactKey, not the stored formatted form.
    /// </summary>
    private sealed record ServiceRequest(string Action, string Key, string Device, string Protocol, string Version);

    private sealed record ServiceAnswer(bool Ok, string? Message);

    private static string ActivationPath => Path.Combine(SettingsStore.AppFolder, "licence.json");

    /// <summary>A hash of this computer and user, 64 lowercase hexadecimal characters.</summary>
    public static string DeviceCode =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion.Platform}"))).ToLowerInvariant();

    /// <summary>
    /// The settings are loaded on each read. Only a LicenseEndpoint that parses as an absolute URI
    /// is used; empty or relative text falls back to LicenseConfiguration.Endpoint.
    /// </summary>
    public static Uri Endpoint =>
        Uri.TryCreate(SettingsStore.Load().LicenseEndpoint, UriKind.Absolute, out Uri? configured) ? configured : LicenseConfiguration.Endpoint;

    public static LicenseLocalStartupResult CheckLocalStartup()
    {
        StoredActivation? stored = ReadActivation();
        if (stored is null)
            return new(false, false, "This computer has no JalveLor licence activation.");
        // The stored time is compared with the current UTC time, so a computer whose clock changes
        // can move the refresh point.
        return new(true, LicensePolicy.ShouldRefresh(stored.LastValidatedUtc, DateTime.UtcNow), "Licence active.");
    }

    public static LicenseLocalStatus GetLocalStatus()
    {
        StoredActivation? stored = ReadActivation();
        // When nothing is stored, the key display is a fixed text and LastValidatedUtc is
        // default(DateTime). DeviceCode is still reported so the user can see it.
        return new(stored is not null, stored is null ? "Not available" : LicensePolicy.MaskKey(stored.Key), DeviceCode, stored?.LastValidatedUtc ?? default);
    }

    public static async Task<LicenseOperationResult> ActivateAsync(string key, CancellationToken cancellation = default)
    {
        // A malformed key is rejected locally before any request is sent.
        if (!LicensePolicy.TryNormalizeKey(key, out string formatted))
            return new(false, "That is not a JalveLor licence key.");
        ServiceAnswer? answer = await AskAsync("activate", formatted, cancellation);
        if (answer is null)
            return new(false, "The licence service could not be reached. Check the connection and try again.");
        if (!answer.Ok)
            return new(false, answer.Message ?? "The licence service refused this key.");
        // The activation is written only after an Ok answer. Its timestamp starts the interval
        // that CheckLocalStartup later checks.
        WriteActivation(new StoredActivation(formatted, DeviceCode, DateTime.UtcNow));
        return new(true, answer.Message ?? "Licence activated.");
    }

    public static async Task<LicenseStartupResult> RefreshExistingActivationAsync(CancellationToken cancellation = default)
    {
        StoredActivation? stored = ReadActivation();
        if (stored is null)
            return LicenseStartupResult.ActivationRequired("This computer has no JalveLor licence activation.");
        ServiceAnswer? answer = await AskAsync("refresh", stored.Key, cancellation);
        // An unreachable service keeps the activation; only its answer can end it.
        if (answer is null)
            return LicenseStartupResult.ActiveOffline("The licence service could not be reached; the licence stays active.");
        // An explicit refusal deletes licence.json, so later local checks report that no
        // activation exists.
        if (!answer.Ok)
        {
            File.Delete(ActivationPath);
            return LicenseStartupResult.ActivationRequired(answer.Message ?? "The licence is no longer active.");
        }
        // The with copy keeps Key and Device and only moves the validation time forward.
        WriteActivation(stored with { LastValidatedUtc = DateTime.UtcNow });
        return LicenseStartupResult.Active();
    }

    public static async Task<LicenseOperationResult> DeactivateAsync(CancellationToken cancellation = default)
    {
        StoredActivation? stored = ReadActivation();
        if (stored is null)
            return new(false, "This computer has no licence activation to remove.");
        ServiceAnswer? answer = await AskAsync("deactivate", stored.Key, cancellation);
        // The file is removed only after an Ok answer. A null answer or a refusal leaves the local
        // activation as it was.
        if (answer is null)
            return new(false, "The licence service could not be reached, so the licence stays on this computer.");
        if (!answer.Ok)
            return new(false, answer.Message ?? "The licence service did not release this computer.");
        File.Delete(ActivationPath);
        return new(true, answer.Message ?? "The licence was removed from this computer.");
    }

    /// <summary>Null when the service gives no answer (network fault, timeout or unreadable reply).</summary>
    private static async Task<ServiceAnswer?> AskAsync(string action, string key, CancellationToken cancellation)
    {
        try
        {
            // Each call uses its own HttpClient. When the configured timeout expires, a
            // TaskCanceledException is raised, and the catch filter turns it into a null answer.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(LicenseConfiguration.RequestTimeoutSeconds) };
            var request = new ServiceRequest(action, LicensePolicy.CompactKey(key), DeviceCode, LicenseConfiguration.ProtocolVersion, LicenseConfiguration.ProductVersion);
            using HttpResponseMessage response = await client.PostAsJsonAsync(Endpoint, request, JsonOptions.Default, cancellation);
            // The reply body is parsed whatever the HTTP status. A JSON null body also gives null,
            // which callers treat the same as an unreachable service.
            return await response.Content.ReadFromJsonAsync<ServiceAnswer>(JsonOptions.Default, cancellation);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or NotSupportedException && !cancellation.IsCancellationRequested)
        {
            // This point is reached only when the caller has not cancelled. A cancellation by the
            // caller propagates out of AskAsync instead of being reported as a service fault.
            ErrorLogger.Log("Licence service " + action, ex);
            return null;
        }
    }

    private static StoredActivation? ReadActivation()
    {
        try
        {
            // A missing file means no activation and is not logged. Only read or parse faults
            // reach the log.
            if (!File.Exists(ActivationPath)) return null;
            var stored = JsonSerializer.Deserialize<StoredActivation>(File.ReadAllText(ActivationPath), JsonOptions.Default);
            // An activation copied from another computer or holding a malformed key does not count.
            return stored is not null && LicensePolicy.TryNormalizeKey(stored.Key, out _) && stored.Device == DeviceCode ? stored : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            ErrorLogger.Log("Read licence activation", ex);
            return null;
        }
    }

    /// <summary>
    /// The activation is serialised with JsonOptions.Default, the same options ReadActivation uses
    /// to read it back.
    /// </summary>
    private static void WriteActivation(StoredActivation activation) =>
        DocumentPersistence.AtomicWriteAllText(ActivationPath, JsonSerializer.Serialize(activation, JsonOptions.Default));
}
