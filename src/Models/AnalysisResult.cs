/*
 * Holds everything one log analysis produces: totals, counters keyed by status code, URL, IP,
 * hour, browser, OS and similar, crawler and attack details, threat and blacklist lists, insights,
 * and optional performance and geolocation sections. The classes carry data only. Analyzers fill
 * them, and views and exporters such as PdfExportService read them, so renaming or retyping a
 * property affects both sides. Every collection starts empty rather than null.
 */
namespace LogAnalyzer.Core.Models;

/// <summary>
/// 日志分析结果
/// </summary>
public class AnalysisResult
{
    /// <summary>
    /// Counts only entries left after the date, extension and path filters. Input that is fully
    /// excluded gives 0, and the dropped entries go to ExcludedCount.
    /// </summary>
    public int TotalRequests { get; set; }
    public int UniqueVisitors { get; set; }
    public double TotalBandwidthMB { get; set; }
    /// <summary>
    /// A percentage, not a fraction; the PDF prints it with one decimal and a % sign.
    /// </summary>
    public double ErrorRate { get; set; }
    /// <summary>
    /// Counts entries dropped by the date range or by excluded extensions and paths, not lines that
    /// failed to parse.
    /// </summary>
    public int ExcludedCount { get; set; }

    /// <summary>
    /// Keys are status codes as text, such as "200", and the PDF sorts them as text.
    /// </summary>
    public Dictionary<string, int> StatusCodeDistribution { get; set; } = new();
    public Dictionary<string, int> TopUrls { get; set; } = new();
    public Dictionary<string, int> TopIPs { get; set; } = new();
    /// <summary>
    /// Keys are hours on the log's own clock. Hours without requests are absent: in the sample only
    /// 13, 14 and 15 appear.
    /// </summary>
    public Dictionary<int, int> HourlyDistribution { get; set; } = new();
    public Dictionary<int, StatusCodeCategory> StatusCodeTrends { get; set; } = new();
    public Dictionary<string, int> BrowserStats { get; set; } = new();
    public Dictionary<string, int> OsStats { get; set; } = new();
    public Dictionary<string, int> MethodDistribution { get; set; } = new();
    public Dictionary<string, int> FileTypeDistribution { get; set; } = new();
    public List<AccessRecord> DetailedRecords { get; set; } = new();

    /// <summary>
    /// Keyed by crawler name, such as 百度蜘蛛 in the sample test, while SearchEngineStats is keyed by
    /// engine name, such as 百度.
    /// </summary>
    public Dictionary<string, int> SpiderStats { get; set; } = new();
    public Dictionary<string, SpiderDetail> SpiderDetails { get; set; } = new();
    public Dictionary<string, int> SearchEngineStats { get; set; } = new();
    public Dictionary<string, int> TopReferrers { get; set; } = new();
    public Dictionary<string, int> ExternalSites { get; set; } = new();
    public int DirectVisits { get; set; }
    public Dictionary<string, int> Top404Urls { get; set; } = new();
    public Dictionary<string, int> Top500Urls { get; set; } = new();
    public List<ErrorDetail> ErrorDetails { get; set; } = new();

    /// <summary>
    /// 平均响应大小（KB）
    /// </summary>
    public double AvgResponseSize { get; set; }

    /// <summary>
    /// 最大响应大小（MB）
    /// </summary>
    public double MaxResponseSize { get; set; }

    public int PeakHour { get; set; }
    public int PeakHourRequests { get; set; }
    public int TotalSessions { get; set; }
    public double AvgPagesPerSession { get; set; }
    public int TotalBots { get; set; }
    public int TotalAttackAttempts { get; set; }

    /// <summary>
    /// When this is empty, the PDF writes a single line saying that no issues were found, instead
    /// of a table.
    /// </summary>
    public List<SecurityIssue> SecurityIssues { get; set; } = new();
    /// <summary>
    /// In the threat test, an IP with four SQL-injection requests scores 50 and is graded 高, and
    /// one with three scores 45 and is graded 中. An IP with a single /.env request is not listed,
    /// so low scores are left out.
    /// </summary>
    public List<ThreatIP> ThreatIPs { get; set; } = new();
    /// <summary>
    /// In that same test only the 50-point IP is recommended here, not the 45-point one.
    /// </summary>
    public List<BlacklistRecommendation> BlacklistRecommendations { get; set; } = new();
    public List<AttackPattern> AttackPatterns { get; set; } = new();
    public List<AttackTimelineItem> AttackTimeline { get; set; } = new();
    public Dictionary<string, AttackTypeStat> AttackTypeStats { get; set; } = new();
    /// <summary>
    /// Empty or fully filtered input yields exactly one insight, titled 没有可分析的数据, and empty top
    /// lists.
    /// </summary>
    public List<Insight> Insights { get; set; } = new();

    /// <summary>
    /// Nullable, so readers must check both sections before use; the sample analysis test expects
    /// GeoLocationData to be set.
    /// </summary>
    public PerformanceData? PerformanceData { get; set; }
    public GeoLocationData? GeoLocationData { get; set; }
}

/// <summary>
/// 某小时内各类状态码的数量
/// </summary>
public class StatusCodeCategory
{
    public int Code2xx { get; set; }
    public int Code3xx { get; set; }
    public int Code4xx { get; set; }
    public int Code5xx { get; set; }
}

/// <summary>
/// 访问记录
/// </summary>
public class AccessRecord
{
    public string Time { get; set; } = string.Empty;
    public string IP { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    public string URL { get; set; } = string.Empty;
    public string Referrer { get; set; } = string.Empty;
    public string UserAgent { get; set; } = string.Empty;
    public int StatusCode { get; set; }
    public long Size { get; set; }
}

/// <summary>
/// 错误请求详情
/// </summary>
public class ErrorDetail
{
    public string Time { get; set; } = string.Empty;
    public string IP { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    public string URL { get; set; } = string.Empty;
    public int Status { get; set; }
    public string UserAgent { get; set; } = string.Empty;
}

/// <summary>
/// 爬虫详情
/// </summary>
public class SpiderDetail
{
    public int Count { get; set; }
    public int UniqueIPs { get; set; }
    public List<string> TopIPs { get; set; } = new();
    public List<string> SampleUrls { get; set; } = new();
}

/// <summary>
/// 安全问题
/// </summary>
public class SecurityIssue
{
    public string Type { get; set; } = string.Empty;
    public string IP { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int Count { get; set; }
    public string Severity { get; set; } = string.Empty;
    public int ThreatScore { get; set; }
}

/// <summary>
/// 威胁IP
/// </summary>
public class ThreatIP
{
    public string IP { get; set; } = string.Empty;
    public string ThreatLevel { get; set; } = string.Empty;
    public int ThreatScore { get; set; }
    public int AttackCount { get; set; }
    public int TotalRequests { get; set; }
    public List<string> AttackTypes { get; set; } = new();
    public List<string> TargetUrls { get; set; } = new();
    public string FirstSeen { get; set; } = string.Empty;
    public string LastSeen { get; set; } = string.Empty;
}

/// <summary>
/// 黑名单建议
/// </summary>
public class BlacklistRecommendation
{
    public string IP { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public List<string> AttackTypes { get; set; } = new();
    public int ThreatScore { get; set; }
}

/// <summary>
/// 攻击模式
/// </summary>
public class AttackPattern
{
    public string IP { get; set; } = string.Empty;
    public string Pattern { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<string> AttackTypes { get; set; } = new();
    public string Recommendation { get; set; } = string.Empty;
}

/// <summary>
/// 攻击时间线条目
/// </summary>
public class AttackTimelineItem
{
    public string Time { get; set; } = string.Empty;
    public string IP { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string URL { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
}

/// <summary>
/// 攻击类型统计
/// </summary>
public class AttackTypeStat
{
    public int Count { get; set; }
    public int UniqueIPs { get; set; }

    /// <summary>
    /// 每项为 [IP, 次数]
    /// </summary>
    public List<List<object>> TopAttackers { get; set; } = new();
}

/// <summary>
/// 分析洞察
/// </summary>
public class Insight
{
    public string Category { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// 分析进度
/// </summary>
public class AnalysisProgress
{
    /// <summary>
    /// Runs up to 100, and the sample analysis test expects the last report to be exactly 100.
    /// </summary>
    public double Percentage { get; set; }
    public string Message { get; set; } = string.Empty;
}
