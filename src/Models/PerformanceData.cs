/*
 * Response-time statistics for an analysis, in milliseconds. Both level methods read the same
 * grade, so the label and its colour always agree.
 */
namespace LogAnalyzer.Core.Models;

/// <summary>
/// 性能数据 - 仅当日志带有响应时间时才有内容
/// </summary>
public class PerformanceData
{
    public bool HasPerformanceData { get; set; }

    /// <summary>
    /// 平均响应时间（毫秒）
    /// </summary>
    public double AverageResponseTime { get; set; }
    public double Percentile50 { get; set; }
    public double Percentile95 { get; set; }
    public double Percentile99 { get; set; }
    public double MaxResponseTime { get; set; }

    /// <summary>
    /// 响应时间区间（如 "0-50ms"）到请求数
    /// </summary>
    public Dictionary<string, int> ResponseTimeDistribution { get; set; } = new();

    /// <summary>
    /// 小时（"0" 到 "23"）到该小时的响应时间统计
    /// </summary>
    public Dictionary<string, HourlyPerformanceStat> HourlyPerformance { get; set; } = new();

    public List<object> UrlPerformance { get; set; } = new();
    public List<object> SlowRequests { get; set; } = new();

    /// <summary>
    /// 按平均响应时间评定性能等级
    /// </summary>
    public string GetPerformanceLevel() => Grade().Level;

    /// <summary>
    /// 性能等级对应的颜色（#RRGGBB）
    /// </summary>
    public string GetPerformanceLevelColor() => Grade().Color;

    /// <summary>
    /// Bands by average: under 100 is 优秀, under 300 is 良好, and under 1000 is 一般; 1000 or more is
    /// 较差. For example, 250 ms gives 良好 and #8BC34A. The default average of 0 also grades as 优秀, so
    /// check HasPerformanceData first.
    /// </summary>
    private (string Level, string Color) Grade() => AverageResponseTime switch
    {
        < 100 => ("优秀", "#4CAF50"),
        < 300 => ("良好", "#8BC34A"),
        < 1000 => ("一般", "#FF9800"),
        _ => ("较差", "#F44336")
    };
}

/// <summary>
/// 某小时的响应时间统计（毫秒）
/// </summary>
public class HourlyPerformanceStat
{
    public double AvgResponseTime { get; set; }
    public double MedianResponseTime { get; set; }
    public double P95ResponseTime { get; set; }
}
