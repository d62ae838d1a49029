/*
 * Font references in documents name installed families only: a comma-separated list of family
 * names, never a path, a URL or an embedded font reference.
 */
namespace CaldeVio;

public static class FontReferencePolicy
{
    public static IReadOnlyList<string> Tokens(string? families) =>
        (families ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim('"', '\'')).Where(t => t.Length > 0).ToArray();

    public static bool IsLocalFamilyList(string? families)
    {
        var tokens = Tokens(families);
        return tokens.Count > 0 && families!.Length <= 512
            && tokens.All(t => t.IndexOfAny(['/', '\\', ':', '#', '?', '<', '>', '*', '|']) < 0 && !t.Any(char.IsControl));
    }
}
