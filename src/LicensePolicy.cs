/*
 * Validates and formats licence keys, masks them for display, checks device hash strings and
 * decides when a stored validation has gone stale. CompactKey and MaskKey both go through
 * TryNormalizeKey, so they accept exactly the inputs it accepts. LicenseStartupResult carries the
 * outcome of a startup check, built through three factories that fix its flags.
 */
using System;
using System.Linq;
using System.Text;

namespace CaldeVio;

public static class LicensePolicy
{
    /// <summary>
    /// The key body alphabet is the uppercase letters and digits, leaving out I, O, 0 and 1.
    /// </summary>
    private const string KeyAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Strips dashes and whitespace, uppercases the rest and requires 23 characters: "RPS" plus 20
    /// from KeyAlphabet. For example, "rps abcde-fghjk lmnpq rstuv" gives
    /// "RPS-ABCDE-FGHJK-LMNPQ-RSTUV". Input longer than 80 characters fails before scanning.
    /// </summary>
    public static bool TryNormalizeKey(string value, out string formatted)
    {
        formatted = string.Empty;
        if (string.IsNullOrWhiteSpace(value) || value.Length > 80)
            return false;

        var clean = new StringBuilder(23);
        foreach (char ch in value)
        {
            if (ch == '-' || ch == ' ' || ch == '\t' || ch == '\r' || ch == '\n')
                continue;
            char upper = char.ToUpperInvariant(ch);
            if (!char.IsAsciiLetterOrDigit(upper))
                return false;
            clean.Append(upper);
            // Fails as soon as the cleaned text passes 23 characters, so long input is rejected
            // early.
            if (clean.Length > 23)
                return false;
        }

        string compact = clean.ToString();
        if (compact.Length != 23 || !compact.StartsWith("RPS", StringComparison.Ordinal))
            return false;

        for (int i = 3; i < compact.Length; i++)
        {
            if (KeyAlphabet.IndexOf(compact[i]) < 0)
                return false;
        }

        formatted = $"RPS-{compact.Substring(3, 5)}-{compact.Substring(8, 5)}-{compact.Substring(13, 5)}-{compact.Substring(18, 5)}";
        return true;
    }

    public static string CompactKey(string formatted)
    {
        if (!TryNormalizeKey(formatted, out string compact))
            throw new ArgumentException("Invalid JalveLor licence key.", nameof(formatted));
        // Yields "RPS" followed by the 20 body characters, 23 in all.
        return compact.Replace("-", string.Empty, StringComparison.Ordinal);
    }

    public static string MaskKey(string value)
    {
        if (!TryNormalizeKey(value, out string formatted))
            return "Not available";
        var parts = formatted.Split('-');
        // Only the last five-character group stays visible; an invalid key shows a fixed
        // placeholder instead.
        return $"RPS-•••••-•••••-•••••-{parts[^1]}";
    }

    public static bool IsDeviceHash(string value)
    {
        // Requires exactly 64 lowercase hexadecimal characters; null input or any uppercase letter
        // fails.
        return value is { Length: 64 }
            && value.All(ch => (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f'));
    }

    /// <summary>
    /// A refresh is due when the licence was never validated, when the stamp is more than five
    /// minutes in the future, or when seven days or more have passed. Six days and 23 hours gives
    /// false; exactly seven days gives true.
    /// </summary>
    public static bool ShouldRefresh(DateTime lastValidatedUtc, DateTime utcNow)
    {
        return lastValidatedUtc == default
            || lastValidatedUtc > utcNow.AddMinutes(5)
            || utcNow - lastValidatedUtc >= TimeSpan.FromDays(7);
    }
}

internal sealed record LicenseStartupResult(
    bool Allowed,
    bool NeedsActivation,
    bool Offline,
    string Message)
{
    public static LicenseStartupResult Active(string message = "Licence active.") =>
        new(true, false, false, message);

    public static LicenseStartupResult ActiveOffline(string message) =>
        new(true, false, true, message);

    /// <summary>
    /// The only factory that denies use; its Allowed flag is false.
    /// </summary>
    public static LicenseStartupResult ActivationRequired(string message) =>
        new(false, true, false, message);
}
