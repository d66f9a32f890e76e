/*
 * Reads a mailbox listing from an HTML page whose data sits in JavaScript array literals, using
 * regular expressions on the raw text rather than running any script. ParseList first turns the
 * cmp and job arrays into lookup tables keyed by position, so the numeric codes in each document
 * row can be shown by name. It then reads the mailbox header from the box array by position.
 * ExtractDownloadPath works separately on a later reply and finds the file link for one output
 * format.
 */
using System.Net;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using CalsaTra.FolderPuller.Core.Models;

namespace CalsaTra.FolderPuller.Core.Services;

public sealed partial class MailboxHtmlParser
{
    /// <summary>응답 HTML의 var box/cmp/job 구조를 해석합니다.</summary>
    public MailboxListResult ParseList(string html)
    {
        ArgumentNullException.ThrowIfNull(html);
        var compressions = ParseStringArray(html, "cmp");
        var jobs = ParseStringArray(html, "job");
        var outputFormats = ParseOutputFormats(html);
        var boxValues = ParseBoxValues(html);
        var documents = ParseDocuments(html, compressions, jobs);

        // Reads box array positions 0, 1, 2 and 4, not 3. A missing position gives 0 or an empty
        // string, except the order, which defaults to DD.
        return new MailboxListResult
        {
            MailboxNumber = ReadInt(boxValues, 0),
            PasswordToken = ReadString(boxValues, 1),
            Order = ReadString(boxValues, 2, "DD"),
            MailboxName = ReadString(boxValues, 4),
            CompressionNames = compressions,
            JobNames = jobs,
            OutputFormats = outputFormats,
            Documents = documents
        };
    }

    /// <summary>추출 응답에서 출력 형식별 다운로드 경로를 추출합니다.</summary>
    public string ExtractDownloadPath(string html, string outputFormat)
    {
        ArgumentNullException.ThrowIfNull(html);
        // Maps the format to a set of allowed extensions. TIFJPG accepts several image extensions
        // and zip, and any other format is escaped and matched literally, so png matches only
        // .png.
        var extensionPattern = outputFormat.ToUpperInvariant() switch
        {
            "PDF" => "pdf",
            "TIFJPG" => "(?:tif|tiff|jpg|jpeg|zip)",
            "XDW" => "xdw",
            "XPS" => "xps",
            _ => Regex.Escape(outputFormat.ToLowerInvariant())
        };
        // The link must start with /box/ and contain no quote, angle bracket or whitespace. Case
        // is ignored, so .PDF counts, and only the first hit is used.
        var match = Regex.Match(
            html,
            "(/box/[^'\"<>\\s]+\\.(?:" + extensionPattern + "))",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success) throw new InvalidOperationException("추출 응답에서 다운로드 파일 링크를 찾지 못했습니다.");
        return WebUtility.HtmlDecode(match.Groups[1].Value);
    }

    private static IReadOnlyDictionary<int, string> ParseStringArray(string html, string variableName)
    {
        var match = Regex.Match(
            html,
            "var\\s+" + Regex.Escape(variableName) + "\\s*=\\s*\\[(?<body>.*?)\\];",
            RegexOptions.Singleline | RegexOptions.CultureInvariant);
        if (!match.Success) return new Dictionary<int, string>();
        // Keys are array positions, so cmp = ['A','B'] gives 0 → A and 1 → B, matching the codes
        // used in document rows.
        return ParseJavaScriptArrayValues(match.Groups["body"].Value)
            .Select((value, index) => new { index, value })
            .ToDictionary(item => item.index, item => item.value);
    }

    private static IReadOnlyDictionary<string, string> ParseOutputFormats(string html)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Every pair of quoted strings anywhere in the page is examined, but only the four known
        // format codes are kept, keyed by code with the label as value. A later pair for the same
        // code overwrites an earlier one.
        foreach (Match match in Regex.Matches(
                     html,
                     @"\['(?<label>[^']+)'\s*,\s*'(?<value>[^']+)'\]",
                     RegexOptions.CultureInvariant))
        {
            var label = match.Groups["label"].Value.Trim();
            var value = match.Groups["value"].Value.Trim();
            if (value is "PDF" or "TIFJPG" or "XDW" or "XPS")
                result[value] = label;
        }
        // When the page lists no known format, PDF and TIFJPG are offered as defaults.
        return result.Count == 0
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["PDF"] = "PDF",
                ["TIFJPG"] = "TIFF / JPEG"
            }
            : result;
    }

    private static IReadOnlyList<string> ParseBoxValues(string html)
    {
        var match = Regex.Match(
            html,
            "var\\s+box\\s*=\\s*\\[(?<body>.*?)\\];",
            RegexOptions.Singleline | RegexOptions.CultureInvariant);
        return match.Success ? ParseJavaScriptArrayValues(match.Groups["body"].Value) : [];
    }

    private static IReadOnlyList<MailboxDocument> ParseDocuments(
        string html,
        IReadOnlyDictionary<int, string> compressionNames,
        IReadOnlyDictionary<int, string> jobNames)
    {
        var documents = new List<MailboxDocument>();
        // Only text that matches the nine-field row layout exactly becomes a document; everything
        // else in the page is skipped.
        foreach (Match match in DocumentRowRegex().Matches(html))
        {
            var compressionCode = int.Parse(match.Groups["compression"].Value);
            var jobCode = int.Parse(match.Groups["job"].Value);
            documents.Add(new MailboxDocument
            {
                DocumentNumber = int.Parse(match.Groups["doc"].Value),
                RegisteredAtRaw = match.Groups["date"].Value,
                CompressionCode = compressionCode,
                PageCount = int.Parse(match.Groups["pages"].Value),
                JobCode = jobCode,
                DocumentName = WebUtility.HtmlDecode(match.Groups["name"].Value),
                CompressionName = compressionNames.TryGetValue(compressionCode, out var compressionName)
                    ? compressionName
                    : compressionCode.ToString(),
                JobName = jobNames.TryGetValue(jobCode, out var jobName) ? jobName : jobCode.ToString()
            });
        }
        // Sorts newest first. A document whose RegisteredAt is null maps to DateTime.MinValue and
        // so sorts after every dated one. Equal times put the higher document number first.
        return documents
            .OrderByDescending(document => document.RegisteredAt ?? DateTime.MinValue)
            .ThenByDescending(document => document.DocumentNumber)
            .ToList();
    }

    private static IReadOnlyList<string> ParseJavaScriptArrayValues(string body)
    {
        var result = new List<string>();
        foreach (Match match in JavaScriptValueRegex().Matches(body))
        {
            // Each token is either a single-quoted string, returned without its quotes but with
            // backslash escapes left in place, or a signed integer; 3,'ab' yields 3 and ab.
            result.Add(match.Groups["string"].Success
                ? match.Groups["string"].Value
                : match.Groups["number"].Value);
        }
        return result;
    }

    /// <summary>
    /// Falls back when the position is missing or not an integer, so a short or empty box array
    /// still gives a result.
    /// </summary>
    private static int ReadInt(IReadOnlyList<string> values, int index, int fallback = 0)
        => index < values.Count && int.TryParse(values[index], out var value) ? value : fallback;

    private static string ReadString(IReadOnlyList<string> values, int index, string fallback = "")
        => index < values.Count ? values[index] : fallback;

    [GeneratedRegex(@"\[(?<doc>\d+),'(?<date>[^']+)',(?<compression>\d+),(?<pages>\d+),(?<job>\d+),'(?<name>[^']*)',(?<f1>\d+),(?<f2>\d+),(?<f3>\d+)\]", RegexOptions.CultureInvariant)]
    private static partial Regex DocumentRowRegex();

    [GeneratedRegex(@"'(?<string>(?:\\'|[^'])*)'|(?<number>-?\d+)", RegexOptions.CultureInvariant)]
    private static partial Regex JavaScriptValueRegex();
}
