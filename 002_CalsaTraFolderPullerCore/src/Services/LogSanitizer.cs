/*
 * Masks secrets in log text before it is written to a file or passed to a diagnostic callback,
 * using three regex replacements applied in a fixed order.
 */
using System.Text.RegularExpressions;

namespace CalsaTra.FolderPuller.Core.Services;

public static partial class LogSanitizer
{
    /// <summary>
    /// A null message becomes an empty string.
    /// </summary>
    public static string Sanitize(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return message ?? "";
        }

        var sanitized = SensitiveAssignmentRegex().Replace(message, match =>
            match.Groups["prefix"].Value + "[REDACTED]" + match.Groups["suffix"].Value);
        sanitized = HeaderRegex().Replace(sanitized, match => match.Groups["name"].Value + ": [REDACTED]");
        sanitized = BoxFileLinkRegex().Replace(sanitized, "[REDACTED_FILE_LINK]");
        return sanitized;
    }

    /// <summary>
    /// Matches a sensitive key, optionally quoted, followed by ':' or '='. The value ends at a
    /// quote, whitespace, comma, semicolon, &amp;, } or ], so PWD=abc&amp;SET=1 becomes
    /// PWD=[REDACTED]&amp;SET=1.
    /// </summary>
    [GeneratedRegex(
        "(?<prefix>(?:\"|')?(?:password|pwd|hashvalue|filelink|retrievallinks|session(?:id)?|ssid)(?:\"|')?\\s*(?::|=)\\s*(?:\"|')?)(?<value>[^\"'\\s,;&}\\]]+)(?<suffix>(?:\"|')?)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SensitiveAssignmentRegex();

    /// <summary>
    /// Everything after the header name, up to the end of the line, is masked.
    /// </summary>
    [GeneratedRegex(
        "(?<name>Cookie|Set-Cookie|X-Wui-Exclusive)\\s*:\\s*[^\\r\\n]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HeaderRegex();

    /// <summary>
    /// Masks any path that contains /box/, together with its http or https origin when one is
    /// present.
    /// </summary>
    [GeneratedRegex(@"(?:https?://[^\s""']+)?/box/[^\s""']+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BoxFileLinkRegex();
}
