/*
 * Turns an access-log file into batches of LogEntry objects. ParseFileAsync reads lines lazily and
 * hands each to ParseLine, which tries the combined pattern and falls back to the bare common
 * pattern only in auto mode. ParseLine also fills the derived fields: path, extension, parsed
 * time, browser and OS. Lines that match no pattern are dropped silently but still counted for
 * progress. Each yielded batch is a new list, so callers may keep it.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using LogAnalyzer.Core.Models;

namespace LogAnalyzer.Core.Parsers;

/// <summary>
/// 流式日志解析器 - 逐行读取访问日志，按批返回解析结果
/// </summary>
public class StreamParser
{
    // 通用日志格式：IP ident user [时间] "方法 目标 协议" 状态码 大小
    private const string CommonPattern = @"^(\S+) \S+ \S+ \[([^\]]+)\] ""(\S+) (\S+)[^""]*"" (\d{3}) (\S+)";

    /// <summary>
    /// Appends the quoted referrer and user agent as groups 7 and 8. Groups 1 to 6 are IP, time,
    /// method, target, status and size.
    /// </summary>
    private static readonly Regex CombinedRegex = new(CommonPattern + @" ""([^""]*)"" ""([^""]*)""", RegexOptions.Compiled);
    /// <summary>
    /// Has no groups 7 and 8, so a common-format line gets empty Referrer and UserAgent, because
    /// the Value of a group that did not take part is the empty string.
    /// </summary>
    private static readonly Regex CommonRegex = new(CommonPattern, RegexOptions.Compiled);

    private readonly string _format;
    private readonly int _batchSize;

    /// <param name="format">apache_combined、nginx_combined 或 auto（auto 也接受通用格式）</param>
    /// <param name="batchSize">每批最多条数</param>
    public StreamParser(string format, int batchSize)
    {
        _format = format;
        _batchSize = batchSize;
    }

    /// <summary>
    /// 逐行解析日志文件，不匹配的行被跳过
    /// </summary>
    /// <param name="progressCallback">每批返回前以已读行数调用</param>
    public async IAsyncEnumerable<List<LogEntry>> ParseFileAsync(
        string filePath,
        Action<long>? progressCallback = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var reader = new StreamReader(filePath);
        // A batchSize of 0 behaves like 1, because Count >= 0 holds after every Add; a negative
        // one makes this constructor throw before any line is read.
        var batch = new List<LogEntry>(_batchSize);
        long linesRead = 0;
        string? line;

        while ((line = await reader.ReadLineAsync(cancellationToken)) != null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Counts every line read, including skipped ones, so progress reflects how far into
            // the file reading has got rather than how many entries were found.
            linesRead++;

            var entry = ParseLine(line);
            if (entry == null)
                continue;

            batch.Add(entry);
            if (batch.Count >= _batchSize)
            {
                progressCallback?.Invoke(linesRead);
                yield return batch;
                // A fresh list rather than Clear, because the consumer still holds the batch just
                // yielded.
                batch = new List<LogEntry>(_batchSize);
            }
        }

        // Flushes the last partial batch. An empty or fully unmatched file yields no batch and no
        // progress call.
        if (batch.Count > 0)
        {
            progressCallback?.Invoke(linesRead);
            yield return batch;
        }
    }

    private LogEntry? ParseLine(string line)
    {
        var match = CombinedRegex.Match(line);
        // The combined pattern is tried for every format, so apache_combined and nginx_combined
        // behave the same; only auto also accepts common-format lines.
        if (!match.Success && _format == "auto")
            match = CommonRegex.Match(line);
        if (!match.Success)
            return null;

        var timestamp = match.Groups[2].Value;
        var url = match.Groups[4].Value;
        var urlPath = url.Split('?')[0];
        var userAgent = match.Groups[8].Value;
        // Only the text before the space is parsed, so a zone such as +0800 is dropped and the
        // time stays on the log's clock with Kind Unspecified. An unreadable time gives null
        // instead of skipping the line.
        DateTime? time = DateTime.TryParseExact(timestamp.Split(' ')[0], "dd/MMM/yyyy:HH:mm:ss",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : null;

        return new LogEntry
        {
            RawLine = line,
            Ip = match.Groups[1].Value,
            Timestamp = timestamp,
            DateTime = time,
            Method = match.Groups[3].Value,
            Url = url,
            UrlPath = urlPath,
            Status = int.Parse(match.Groups[5].Value),
            Size = long.TryParse(match.Groups[6].Value, out var size) ? size : 0,
            Referrer = match.Groups[7].Value,
            UserAgent = userAgent,
            FileExt = Path.GetExtension(urlPath).TrimStart('.').ToLowerInvariant(),
            Browser = DetectBrowser(userAgent),
            Os = DetectOs(userAgent)
        };
    }

    /// <summary>
    /// 从 User-Agent 识别浏览器，空 User-Agent 返回空字符串
    /// </summary>
    private static string DetectBrowser(string userAgent)
    {
        if (string.IsNullOrEmpty(userAgent)) return string.Empty;
        // Order matters: Edge agents also contain Chrome/ and Safari/, and Chrome agents contain
        // Safari/, so the more specific tokens are checked first.
        if (userAgent.Contains("Edg")) return "Edge";
        if (userAgent.Contains("Chrome/")) return "Chrome";
        if (userAgent.Contains("Firefox/")) return "Firefox";
        if (userAgent.Contains("Safari/")) return "Safari";
        if (userAgent.Contains("MSIE") || userAgent.Contains("Trident/")) return "IE";
        return "其他";
    }

    /// <summary>
    /// 从 User-Agent 识别操作系统，空 User-Agent 返回空字符串
    /// </summary>
    private static string DetectOs(string userAgent)
    {
        if (string.IsNullOrEmpty(userAgent)) return string.Empty;
        // Checked in order, so an IE agent naming Windows NT returns Windows and an Android agent
        // returns Android before Linux. An iPhone agent, which also contains "like Mac OS X",
        // returns iOS because the iOS tokens are tested before macOS.
        if (userAgent.Contains("Windows")) return "Windows";
        if (userAgent.Contains("Android")) return "Android";
        if (userAgent.Contains("iPhone") || userAgent.Contains("iPad") || userAgent.Contains("iPod")) return "iOS";
        if (userAgent.Contains("Mac OS X") || userAgent.Contains("Macintosh")) return "macOS";
        if (userAgent.Contains("Linux")) return "Linux";
        return "其他";
    }
}
