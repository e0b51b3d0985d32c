/*
 * Reads a web server log file, parses it in batches into one in-memory list, optionally narrows it
 * with a filter group, runs the enhanced analyzer and a geolocation step, and returns a newly
 * built result object. AnalyzeLogAsync runs these steps in a fixed order: check the path, count
 * lines for progress, stream-parse, filter, read the date and exclusion options, analyze,
 * geolocate, convert. Progress goes out at fixed percentages (0, 10, 70, 72, 75, 80, 90, 100),
 * with parsing spread across the 10–70 band. ConvertToWpfModel and ConvertStatusCodeTrends rebuild
 * nested records as new objects and assign the other properties directly. Cancellation and other
 * failures are logged and then rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LogAnalyzer.Core.Analyzers;
using LogAnalyzer.Core.Models;
using LogAnalyzer.Core.Parsers;
using Serilog;

namespace LogAnalyzer.Core.Services
{
    /// <summary>
    /// C# 原生日志分析服务
    /// </summary>
    public class CSharpAnalyzerService
    {
        /// <summary>
        /// 异步分析日志
        /// </summary>
        public async Task<AnalysisResult> AnalyzeLogAsync(
            string logFilePath,
            string logType,
            IProgress<AnalysisProgress>? progress,
            CancellationToken cancellationToken,
            string? startDate = null,
            string? endDate = null,
            string? excludeExtensions = null,
            string? excludePaths = null,
            FilterGroup? filterConfig = null)
        {
            // The whole pipeline sits in one try, so the argument and file checks below are logged
            // by the general catch before they reach the caller.
            try
            {
                // A null, empty or whitespace-only path is rejected before touching the file
                // system.
                if (string.IsNullOrWhiteSpace(logFilePath))
                {
                    throw new ArgumentException("日志文件路径不能为空", nameof(logFilePath));
                }

                // File.Exists also returns false when the path cannot be checked, so an unreadable
                // location is reported as not found.
                if (!File.Exists(logFilePath))
                {
                    throw new FileNotFoundException($"日志文件不存在: {logFilePath}");
                }

                // Progress is optional; every report uses the null-conditional call, so a null
                // progress simply means no reports.
                progress?.Report(new AnalysisProgress { Percentage = 0, Message = "开始分析..." });

                // 解析日志类型
                var logTypeConfig = new Dictionary<string, string>
                {
                    ["apache"] = "apache_combined",
                    ["nginx"] = "nginx_combined",
                    ["iis"] = "apache_combined",
                    ["custom"] = "apache_combined",
                    ["auto"] = "auto"
                }.GetValueOrDefault(logType.ToLower(), "auto");

                // The parser gets the format key from the lookup above. logType is lower-cased
                // first, so "IIS" maps to "apache_combined", and any value outside the five keys
                // falls back to "auto".
                var parser = new StreamParser(logTypeConfig, 1000);

                // 解析日志
                progress?.Report(new AnalysisProgress { Percentage = 10, Message = "正在解析日志文件..." });

                // Every parsed entry is kept at once, because filtering, analysis and geolocation
                // all need the full list.
                var allLogs = new List<LogEntry>();
                long totalLines = 0;
                long processedLines = 0;

                // 先快速统计总行数用于进度显示
                using (var reader = new StreamReader(logFilePath))
                {
                    // This first pass reads the file only to count lines, throwing each line away,
                    // so the file is read twice in total. If cancellation is requested, counting
                    // stops early, and the same token is then passed to the parser.
                    while (!reader.EndOfStream && !cancellationToken.IsCancellationRequested)
                    {
                        await reader.ReadLineAsync();
                        totalLines++;
                    }
                }

                // 流式解析
                await foreach (var batch in parser.ParseFileAsync(logFilePath, null, cancellationToken))
                {
                    // Batches are appended in the order the parser yields them.
                    allLogs.AddRange(batch);
                    processedLines += batch.Count;

                    // Maps parse progress into the 10–70 band. With 5000 of 20000 lines done, this
                    // gives 10 + 0.25 × 60 = 25. Math.Max avoids dividing by zero on an empty
                    // file. processedLines counts parsed entries, not raw lines, so if the parser
                    // yields fewer entries than lines, the value ends below 70.
                    var percentage = 10 + (processedLines / (double)Math.Max(totalLines, 1)) * 60;
                    progress?.Report(new AnalysisProgress
                    {
                        Percentage = percentage,
                        Message = $"已解析 {processedLines}/{totalLines} 行"
                    });
                }

                // The count shown here is parsed entries, which can differ from the raw line
                // total.
                progress?.Report(new AnalysisProgress { Percentage = 70, Message = $"解析完成，共 {allLogs.Count} 条记录" });

                // 应用高级过滤器（如果提供）
                if (filterConfig?.Rules?.Any(r => r.Enabled) == true)
                {
                    // Only the entries that the group's enabled rules select go on to the analyzer
                    // and the geolocation step below.
                    progress?.Report(new AnalysisProgress { Percentage = 72, Message = "应用高级过滤器..." });
                    // The comparison with true treats a null group, null rules or all-disabled
                    // rules as "no filter", leaving the list unchanged. Otherwise the list is
                    // replaced by a new one holding only the entries FilterService.Matches
                    // accepts.
                    allLogs = allLogs.Where(l => FilterService.Matches(filterConfig, l)).ToList();
                }

                // 解析日期范围
                DateTime? startDateTime = null;
                DateTime? endDateTime = null;

                // A blank or unparsable date leaves the bound null instead of failing. TryParse
                // uses the current culture's date formats.
                if (!string.IsNullOrWhiteSpace(startDate) && DateTime.TryParse(startDate, out var start))
                {
                    startDateTime = start;
                }
                if (!string.IsNullOrWhiteSpace(endDate) && DateTime.TryParse(endDate, out var end))
                {
                    endDateTime = end;
                }

                // 解析排除规则
                var excludedExtensions = string.IsNullOrWhiteSpace(excludeExtensions)
                    ? null
                    : excludeExtensions.Split(',').Select(e => e.Trim()).ToList();

                // Both exclusion options are comma-separated and trimmed, so "a, b" gives
                // ["a","b"], and a blank option gives null. Empty items survive the split, so
                // "a,,b" yields an empty string between them.
                var excludedPaths = string.IsNullOrWhiteSpace(excludePaths)
                    ? null
                    : excludePaths.Split(',').Select(p => p.Trim()).ToList();

                progress?.Report(new AnalysisProgress { Percentage = 75, Message = "正在进行深度分析..." });

                // 使用增强分析器分析日志
                var analysisResult = EnhancedAnalyzer.AnalyzeLogs(
                    allLogs,
                    startDateTime,
                    endDateTime,
                    excludedExtensions,
                    excludedPaths
                );

                // 地理位置分析
                progress?.Report(new AnalysisProgress { Percentage = 80, Message = "正在进行地理位置分析..." });
                // geoData stays null if geolocation throws, and that null is what ends up on the
                // result.
                GeoLocationData? geoData = null;
                // A geolocation failure is only logged as a warning; the rest of the analysis
                // still returns normally.
                try
                {
                    // A new service is created for each call and disposed when this try block
                    // ends.
                    using var geoIpService = new GeoIpService(null);
                    // Geolocation sees the list after the filter group but without the date range
                    // or exclusions, which are passed only to the analyzer.
                    geoData = geoIpService.AnalyzeGeoLocation(allLogs);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "地理位置分析失败");
                }

                progress?.Report(new AnalysisProgress { Percentage = 90, Message = "正在生成报告..." });

                // 转换为 WPF 模型
                var wpfResult = ConvertToWpfModel(analysisResult);
                // This is set after conversion because ConvertToWpfModel always leaves
                // GeoLocationData null.
                wpfResult.GeoLocationData = geoData;

                progress?.Report(new AnalysisProgress { Percentage = 100, Message = "分析完成！" });

                // The logged total comes from the converted result.
                Log.Information("日志分析完成，总请求数: {TotalRequests}", wpfResult.TotalRequests);

                return wpfResult;
            }
            catch (OperationCanceledException)
            {
                // This catch must come before the general one, because OperationCanceledException
                // is also an Exception. It is logged at information level and rethrown unchanged.
                Log.Information("用户取消了分析操作");
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is logged with its details and rethrown unchanged, so the
                // caller handles it.
                Log.Error(ex, "分析日志时发生错误");
                throw;
            }
        }

        /// <summary>
        /// 转换为 WPF 模型
        /// </summary>
        private AnalysisResult ConvertToWpfModel(AnalysisResult coreResult)
        {
            // Builds a new AnalysisResult from the analyzer's one. Security issues, records,
            // spider details, error details, threat IPs, blacklist items, attack patterns,
            // timeline items, attack stats and insights are rebuilt one field at a time. A null
            // one of these becomes an empty list or dictionary. The remaining properties are
            // assigned directly, and PerformanceData and GeoLocationData are always set to null
            // here.
            return new AnalysisResult
            {
                TotalRequests = coreResult.TotalRequests,
                UniqueVisitors = coreResult.UniqueVisitors,
                TotalBandwidthMB = coreResult.TotalBandwidthMB,
                ErrorRate = coreResult.ErrorRate,
                SecurityIssues = coreResult.SecurityIssues?.Select(s => new SecurityIssue
                {
                    Type = s.Type,
                    IP = s.IP,
                    Description = s.Description,
                    Count = s.Count,
                    Severity = s.Severity,
                    ThreatScore = s.ThreatScore
                }).ToList() ?? new List<SecurityIssue>(),
                StatusCodeDistribution = coreResult.StatusCodeDistribution,
                TopUrls = coreResult.TopUrls,
                TopIPs = coreResult.TopIPs,
                HourlyDistribution = coreResult.HourlyDistribution,
                StatusCodeTrends = ConvertStatusCodeTrends(coreResult.StatusCodeTrends),
                BrowserStats = coreResult.BrowserStats,
                OsStats = coreResult.OsStats,
                ExcludedCount = coreResult.ExcludedCount,
                MethodDistribution = coreResult.MethodDistribution,
                FileTypeDistribution = coreResult.FileTypeDistribution,
                DetailedRecords = coreResult.DetailedRecords?.Select(r => new AccessRecord
                {
                    Time = r.Time,
                    IP = r.IP,
                    Method = r.Method,
                    URL = r.URL,
                    Referrer = r.Referrer,
                    UserAgent = r.UserAgent,
                    StatusCode = r.StatusCode,
                    Size = r.Size
                }).ToList() ?? new List<AccessRecord>(),

                // 爬虫、来源、错误与会话字段
                SpiderStats = coreResult.SpiderStats,
                SpiderDetails = coreResult.SpiderDetails?.ToDictionary(
                    x => x.Key,
                    x => new SpiderDetail
                    {
                        Count = x.Value.Count,
                        UniqueIPs = x.Value.UniqueIPs,
                        TopIPs = x.Value.TopIPs,
                        SampleUrls = x.Value.SampleUrls
                    }) ?? new Dictionary<string, SpiderDetail>(),
                SearchEngineStats = coreResult.SearchEngineStats,
                TopReferrers = coreResult.TopReferrers,
                ExternalSites = coreResult.ExternalSites,
                DirectVisits = coreResult.DirectVisits,
                Top404Urls = coreResult.Top404Urls,
                Top500Urls = coreResult.Top500Urls,
                ErrorDetails = coreResult.ErrorDetails?.Select(e => new ErrorDetail
                {
                    Time = e.Time,
                    IP = e.IP,
                    Method = e.Method,
                    URL = e.URL,
                    Status = e.Status,
                    UserAgent = e.UserAgent
                }).ToList() ?? new List<ErrorDetail>(),
                AvgResponseSize = coreResult.AvgResponseSize,
                MaxResponseSize = coreResult.MaxResponseSize,
                PeakHour = coreResult.PeakHour,
                PeakHourRequests = coreResult.PeakHourRequests,
                TotalSessions = coreResult.TotalSessions,
                AvgPagesPerSession = coreResult.AvgPagesPerSession,
                TotalBots = coreResult.TotalBots,
                TotalAttackAttempts = coreResult.TotalAttackAttempts,

                // 安全分析字段
                ThreatIPs = coreResult.ThreatIPs?.Select(t => new ThreatIP
                {
                    IP = t.IP,
                    ThreatLevel = t.ThreatLevel,
                    ThreatScore = t.ThreatScore,
                    AttackCount = t.AttackCount,
                    TotalRequests = t.TotalRequests,
                    AttackTypes = t.AttackTypes,
                    TargetUrls = t.TargetUrls,
                    FirstSeen = t.FirstSeen,
                    LastSeen = t.LastSeen
                }).ToList() ?? new List<ThreatIP>(),
                BlacklistRecommendations = coreResult.BlacklistRecommendations?.Select(b => new BlacklistRecommendation
                {
                    IP = b.IP,
                    Reason = b.Reason,
                    AttackTypes = b.AttackTypes,
                    ThreatScore = b.ThreatScore
                }).ToList() ?? new List<BlacklistRecommendation>(),
                AttackPatterns = coreResult.AttackPatterns?.Select(a => new AttackPattern
                {
                    IP = a.IP,
                    Pattern = a.Pattern,
                    Description = a.Description,
                    AttackTypes = a.AttackTypes,
                    Recommendation = a.Recommendation
                }).ToList() ?? new List<AttackPattern>(),
                AttackTimeline = coreResult.AttackTimeline?.Select(a => new AttackTimelineItem
                {
                    Time = a.Time,
                    IP = a.IP,
                    Type = a.Type,
                    URL = a.URL,
                    Severity = a.Severity
                }).ToList() ?? new List<AttackTimelineItem>(),
                AttackTypeStats = coreResult.AttackTypeStats?.ToDictionary(
                    x => x.Key,
                    x => new AttackTypeStat
                    {
                        Count = x.Value.Count,
                        UniqueIPs = x.Value.UniqueIPs,
                        TopAttackers = x.Value.TopAttackers
                    }) ?? new Dictionary<string, AttackTypeStat>(),
                Insights = coreResult.Insights?.Select(i => new Insight
                {
                    Category = i.Category,
                    Type = i.Type,
                    Title = i.Title,
                    Description = i.Description
                }).ToList() ?? new List<Insight>(),

                // 性能和地理位置数据
                PerformanceData = null,
                GeoLocationData = null
            };
        }

        /// <summary>
        /// Keeps each key and rebuilds its category with the four class counts.
        /// </summary>
        private Dictionary<int, StatusCodeCategory> ConvertStatusCodeTrends(Dictionary<int, StatusCodeCategory> coreTrends)
        {
            // The source is a dictionary, so its keys are unique and ToDictionary cannot meet a
            // duplicate key.
            return coreTrends.ToDictionary(
                x => x.Key,
                x => new StatusCodeCategory
                {
                    Code2xx = x.Value.Code2xx,
                    Code3xx = x.Value.Code3xx,
                    Code4xx = x.Value.Code4xx,
                    Code5xx = x.Value.Code5xx
                });
        }
    }
}
