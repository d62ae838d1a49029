/*
 * Constants shared by the licensing code: version strings, the licence service and web endpoints,
 * the online refresh interval in days and the request timeout in seconds.
 */
using System;

namespace CaldeVio;

internal static class LicenseConfiguration
{
    public const string ProductVersion = "1.7.0";
    public const string FileBuild = "1.7.0.0";
    public const string ProtocolVersion = "1";

    private const string ProductionEndpoint =
        "https://www.licensing-vendor.example/_functions/productLicense";

    public const string PurchaseUrl = "https://www.licensing-vendor.example/pricing";
    public const string SupportUrl = "https://www.licensing-vendor.example/contact";
    public const int OnlineRefreshDays = 7;
    public const int RequestTimeoutSeconds = 8;

    /// <summary>
    /// Builds a new Uri on each read; UriKind.Absolute makes the constructor throw if the constant
    /// is not an absolute URI.
    /// </summary>
    public static Uri Endpoint =>
        new(ProductionEndpoint, UriKind.Absolute);
}
