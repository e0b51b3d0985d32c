/*
 * One parsed access-log line, filled by StreamParser. Date and Hour are computed from DateTime on
 * each read, so they always follow it and are never set on their own.
 */
namespace LogAnalyzer.Core.Models;

/// <summary>
/// 日志条目 - 访问日志中的一行
/// </summary>
public class LogEntry
{
    /// <summary>
    /// 原始日志行
    /// </summary>
    public string RawLine { get; set; } = string.Empty;

    public string Ip { get; set; } = string.Empty;

    /// <summary>
    /// 方括号中的时间文本（原样）
    /// </summary>
    public string Timestamp { get; set; } = string.Empty;

    /// <summary>
    /// 日志自身时钟上的时间，无法解析时为 null
    /// </summary>
    public DateTime? DateTime { get; set; }

    public DateTime? Date => DateTime?.Date;

    /// <summary>
    /// -1 marks a time that could not be parsed, so code that groups by hour must handle it rather
    /// than treat it as an hour.
    /// </summary>
    public int Hour => DateTime?.Hour ?? -1;

    public string Method { get; set; } = string.Empty;

    /// <summary>
    /// 原样的请求目标（含查询字符串）
    /// </summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// Url without its query string; for example, /a/b.HTML?q=1 becomes /a/b.HTML, and FileExt is
    /// taken from this value.
    /// </summary>
    public string UrlPath { get; set; } = string.Empty;

    public int Status { get; set; }

    public long Size { get; set; }

    public string Referrer { get; set; } = string.Empty;

    public string UserAgent { get; set; } = string.Empty;

    /// <summary>
    /// 小写扩展名（不含点），没有时为空字符串
    /// </summary>
    public string FileExt { get; set; } = string.Empty;

    public string Browser { get; set; } = string.Empty;

    public string Os { get; set; } = string.Empty;
}
