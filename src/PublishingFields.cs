/*
 * Replaces {{PAGE}} with the one-based page number and {{PAGES}} with the page count,
 * case-insensitively with invariant digits; null text yields "", and a count below 1 prints as 1,
 * so index 0 of 0 gives "1" and "1".
 */
using System;
using System.Globalization;

namespace CaldeVio;

/// <summary>
/// Tiny deterministic publishing-field substitution: replaces the page-number and
/// page-count tokens in a text.
/// </summary>
public static class PublishingFields
{
    public const string Page = "{{PAGE}}";
    public const string Pages = "{{PAGES}}";

    public static string Resolve(string? text, int pageIndex, int pageCount)
        => (text ?? "")
            .Replace(Page, (pageIndex + 1).ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace(Pages, Math.Max(1, pageCount).ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
}
