/*
 * Aggregates parsed web access log entries into one AnalysisResult covering traffic, status codes,
 * referrers, clients, crawlers, errors and attack activity. AnalyzeLogs first narrows the entries
 * through ApplyFilters. It then makes a single pass that fills many counters, capped sample lists
 * and a per-IP threat record, and hands bot and attack detection to SecurityAnalyzer.
 * BuildAnalysisResult derives rates, sizes and peaks, and turns the per-IP records into scored
 * threat IPs. Those threat IPs feed the security-issue, blacklist, pattern, timeline, attack-type
 * and insight builders before each collection is ranked and truncated. All members are static, and
 * every collection is created per call, so nothing is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LogAnalyzer.Core.Models;

namespace LogAnalyzer.Core.Analyzers
{
    public class EnhancedAnalyzer
    {
        /// <summary>
        /// A null or empty list returns the empty result before filtering. A list that the filters
        /// empty completely also returns it. Both date bounds are optional and inclusive, and so
        /// are both exclusion lists.
        /// </summary>
        public static AnalysisResult AnalyzeLogs(
            List<LogEntry> logs,
            DateTime? startDate = null,
            DateTime? endDate = null,
            List<string>? excludeExtensions = null,
            List<string>? excludePaths = null)
        {
            if (logs == null || logs.Count == 0)
            {
                return CreateEmptyResult();
            }

            var filteredLogs = ApplyFilters(logs, startDate, endDate, excludeExtensions, excludePaths);
            // The excluded count is the difference between input and filtered sizes. For example,
            // 1000 entries with 150 removed gives 850 analysed and ExcludedCount 150.
            var excludedCount = logs.Count - filteredLogs.Count;

            if (filteredLogs.Count == 0)
            {
                // CreateEmptyResult sets no ExcludedCount, so a fully filtered run does not report
                // how many entries were removed.
                return CreateEmptyResult();
            }

            var uniqueIps = new HashSet<string>();
            long totalBytes = 0;
            var statusCodes = new Dictionary<string, int>();
            var urls = new Dictionary<string, int>();
            var ips = new Dictionary<string, int>();
            var hours = new Dictionary<int, int>();
            var statusCodeTrends = new Dictionary<int, StatusCodeCategory>();
            var browsers = new Dictionary<string, int>();
            var osTypes = new Dictionary<string, int>();
            var methods = new Dictionary<string, int>();
            var fileTypes = new Dictionary<string, int>();
            var referrers = new Dictionary<string, int>();
            var searchEngines = new Dictionary<string, int>();
            var externalSites = new Dictionary<string, int>();

            // Every hour 0–23 gets a bucket before the loop starts. The trend step below indexes
            // statusCodeTrends[hour] directly and needs the key to exist, and the result then
            // lists all 24 hours, even hours with no traffic.
            for (int i = 0; i < 24; i++)
            {
                statusCodeTrends[i] = new StatusCodeCategory();
            }
            var detailedRecords = new List<AccessRecord>();
            var spiderStats = new Dictionary<string, int>();
            var spiderDetails = new Dictionary<string, SpiderDetailInfo>();
            var errorDetails = new List<ErrorDetail>();
            var errors4xx = new Dictionary<string, int>();
            var errors5xx = new Dictionary<string, int>();
            var responseSizes = new List<long>();
            // A "session" is the set of distinct URLs one IP hit within one clock hour, with the
            // key "ip_hour". The day is not part of the key, so 09:05 on one day and 09:50 on
            // another from the same IP share the key "ip_9".
            var sessions = new Dictionary<string, HashSet<string>>();

            int directVisits = 0;
            var bots = new Dictionary<string, int>();
            // Keyed by attack type, each list holds one tuple per detected attack occurrence. The
            // list length is therefore the attempt count for that type.
            var attackAttempts = new Dictionary<string, List<(string ip, string url, string timestamp, string method, string severity)>>();
            // One accumulator per non-empty IP, holding request, error and attack counts that
            // AnalyzeThreatIps later scores.
            var ipThreatData = new Dictionary<string, IpThreatData>();

            foreach (var log in filteredLogs)
            {
                // Null fields are replaced with defaults so that every counter below has a usable
                // key. A missing method counts as "GET", and a missing referrer becomes "-", which
                // is treated as a direct visit.
                var ip = log.Ip ?? "";
                var url = log.Url ?? log.UrlPath ?? "";
                var status = log.Status;
                var size = log.Size;
                var method = log.Method ?? "GET";
                var userAgent = log.UserAgent ?? "";
                var referrer = log.Referrer ?? "-";
                var timestamp = log.Timestamp ?? "";

                // Only the first 10,000 filtered entries are kept as raw records. In each record
                // an empty or "-" referrer is replaced by a label, and the user agent is cut to 80
                // characters.
                if (detailedRecords.Count < 10000)
                {
                    detailedRecords.Add(new AccessRecord
                    {
                        Time = timestamp,
                        IP = ip,
                        Method = method,
                        URL = url,
                        Referrer = string.IsNullOrEmpty(referrer) || referrer == "-" ? "直接访问" : referrer,
                        UserAgent = userAgent.Length > 80 ? userAgent.Substring(0, 80) : userAgent,
                        StatusCode = status,
                        Size = size
                    });
                }

                if (!string.IsNullOrEmpty(ip))
                {
                    uniqueIps.Add(ip);
                    ips[ip] = ips.GetValueOrDefault(ip) + 1;

                    if (!ipThreatData.ContainsKey(ip))
                        ipThreatData[ip] = new IpThreatData();

                    ipThreatData[ip].TotalRequests++;
                    // FirstSeen is set once and LastSeen is overwritten on each entry, with no
                    // time comparison. They are the earliest and latest times only when the
                    // entries arrive in time order.
                    if (!string.IsNullOrEmpty(timestamp))
                    {
                        if (ipThreatData[ip].FirstSeen == null)
                            ipThreatData[ip].FirstSeen = timestamp;
                        ipThreatData[ip].LastSeen = timestamp;
                    }
                }

                // Zero or negative sizes are left out of both the byte total and the size samples,
                // so they do not pull the average or maximum down.
                if (size > 0)
                {
                    totalBytes += size;
                    responseSizes.Add(size);
                }

                // An entry with status 0 or less skips the status distribution, the hourly trend
                // and all error tracking, but it is still counted in the other statistics.
                if (status > 0)
                {
                    statusCodes[status.ToString()] = statusCodes.GetValueOrDefault(status.ToString()) + 1;

                    // Hours outside 0–23 skip the trend buckets only; the status itself was
                    // already counted.
                    var hour = log.Hour;
                    if (hour >= 0 && hour < 24)
                    {
                        var trend = statusCodeTrends[hour];
                        // Statuses outside 200–599 stay in the distribution but fall into no trend
                        // bucket.
                        if (status >= 200 && status < 300)
                            trend.Code2xx++;
                        else if (status >= 300 && status < 400)
                            trend.Code3xx++;
                        else if (status >= 400 && status < 500)
                            trend.Code4xx++;
                        else if (status >= 500 && status < 600)
                            trend.Code5xx++;
                    }

                    // Statuses 400–499 go to errors4xx and anything 500 or higher goes to
                    // errors5xx, both keyed by URL. At most 100 error samples are kept, in input
                    // order.
                    if (status >= 400)
                    {
                        if (status < 500)
                            errors4xx[url] = errors4xx.GetValueOrDefault(url) + 1;
                        else
                            errors5xx[url] = errors5xx.GetValueOrDefault(url) + 1;

                        if (errorDetails.Count < 100)
                        {
                            errorDetails.Add(new ErrorDetail
                            {
                                Time = timestamp,
                                IP = ip,
                                Method = method,
                                URL = url,
                                Status = status,
                                UserAgent = userAgent.Length > 100 ? userAgent.Substring(0, 100) : userAgent
                            });
                        }

                        // The per-IP error count becomes the error-rate input to threat scoring.
                        if (!string.IsNullOrEmpty(ip))
                            ipThreatData[ip].ErrorCount++;
                    }
                }

                // A file extension is counted only when the entry also has a non-empty URL.
                if (!string.IsNullOrEmpty(url))
                {
                    urls[url] = urls.GetValueOrDefault(url) + 1;

                    if (!string.IsNullOrEmpty(log.FileExt))
                    {
                        fileTypes[log.FileExt] = fileTypes.GetValueOrDefault(log.FileExt) + 1;
                    }
                }

                if (!string.IsNullOrEmpty(method))
                {
                    methods[method] = methods.GetValueOrDefault(method) + 1;
                }

                // Referrer hosts are matched by lower-case substring, first match wins. Any host
                // containing a fragment, subdomains included, is credited to that search engine,
                // and only unmatched hosts count as external sites.
                if (!string.IsNullOrEmpty(referrer) && referrer != "-")
                {
                    var domain = ExtractDomain(referrer);
                    referrers[domain] = referrers.GetValueOrDefault(domain) + 1;

                    var refLower = domain.ToLower();
                    if (refLower.Contains("baidu.com"))
                        searchEngines["百度"] = searchEngines.GetValueOrDefault("百度") + 1;
                    else if (refLower.Contains("google.com") || refLower.Contains("google.cn"))
                        searchEngines["谷歌"] = searchEngines.GetValueOrDefault("谷歌") + 1;
                    else if (refLower.Contains("bing.com"))
                        searchEngines["必应"] = searchEngines.GetValueOrDefault("必应") + 1;
                    else if (refLower.Contains("sogou.com"))
                        searchEngines["搜狗"] = searchEngines.GetValueOrDefault("搜狗") + 1;
                    else if (refLower.Contains("so.com") || refLower.Contains("360.cn"))
                        searchEngines["360搜索"] = searchEngines.GetValueOrDefault("360搜索") + 1;
                    else
                        externalSites[domain] = externalSites.GetValueOrDefault(domain) + 1;
                }
                else
                {
                    // An empty or "-" referrer is the only way an entry counts as a direct visit.
                    directVisits++;
                }

                // The hourly histogram and sessions use the parsed DateTime, not log.Hour. Entries
                // without a DateTime are left out of the peak-hour figure and the session figures.
                if (log.DateTime.HasValue)
                {
                    var hour = log.DateTime.Value.Hour;
                    hours[hour] = hours.GetValueOrDefault(hour) + 1;

                    if (!string.IsNullOrEmpty(ip))
                    {
                        var session = $"{ip}_{hour}";
                        if (!sessions.ContainsKey(session))
                            sessions[session] = new HashSet<string>();
                        // The set deduplicates URLs, so repeated hits on one page within the same
                        // IP and hour count once.
                        sessions[session].Add(url);
                    }
                }

                if (!string.IsNullOrEmpty(log.Browser))
                    browsers[log.Browser] = browsers.GetValueOrDefault(log.Browser) + 1;

                if (!string.IsNullOrEmpty(log.Os))
                    osTypes[log.Os] = osTypes.GetValueOrDefault(log.Os) + 1;

                // Bot hits are keyed by the IP as it stands, so bot entries without an IP are all
                // counted under the empty-string key.
                var botType = SecurityAnalyzer.DetectBotType(userAgent);
                if (botType != null)
                {
                    bots[ip] = bots.GetValueOrDefault(ip) + 1;

                    spiderStats[botType] = spiderStats.GetValueOrDefault(botType) + 1;

                    if (!spiderDetails.ContainsKey(botType))
                        spiderDetails[botType] = new SpiderDetailInfo();

                    var detail = spiderDetails[botType];
                    detail.Count++;
                    detail.Ips.Add(ip);
                    // Urls is a list, so repeats are kept, and collection stops after the first
                    // ten.
                    if (detail.Urls.Count < 10)
                        detail.Urls.Add(url);
                }

                // Attacks found on entries without an IP are dropped entirely. They reach neither
                // ipThreatData nor attackAttempts, because both updates sit inside this check.
                var (attacks, maxSeverity) = SecurityAnalyzer.DetectAttacks(url, method, userAgent);
                if (attacks.Count > 0 && !string.IsNullOrEmpty(ip))
                {
                    ipThreatData[ip].AttackCount += attacks.Count;
                    ipThreatData[ip].MaxSeverity = Math.Max(ipThreatData[ip].MaxSeverity, maxSeverity);
                    ipThreatData[ip].TargetUrls.Add(url);

                    foreach (var attack in attacks)
                    {
                        // The per-IP set records each attack type once, while attackAttempts
                        // records every occurrence.
                        ipThreatData[ip].AttackTypes.Add(attack.Type);

                        if (!attackAttempts.ContainsKey(attack.Type))
                            attackAttempts[attack.Type] = new List<(string, string, string, string, string)>();

                        attackAttempts[attack.Type].Add((ip, url, timestamp, method, attack.Severity));
                    }
                }
            }

            return BuildAnalysisResult(
                totalRequests: filteredLogs.Count,
                excludedCount: excludedCount,
                uniqueIps: uniqueIps,
                totalBytes: totalBytes,
                statusCodes: statusCodes,
                urls: urls,
                ips: ips,
                hours: hours,
                statusCodeTrends: statusCodeTrends,
                browsers: browsers,
                osTypes: osTypes,
                methods: methods,
                fileTypes: fileTypes,
                referrers: referrers,
                searchEngines: searchEngines,
                externalSites: externalSites,
                directVisits: directVisits,
                detailedRecords: detailedRecords,
                spiderStats: spiderStats,
                spiderDetails: spiderDetails,
                errorDetails: errorDetails,
                errors4xx: errors4xx,
                errors5xx: errors5xx,
                responseSizes: responseSizes,
                sessions: sessions,
                bots: bots,
                attackAttempts: attackAttempts,
                ipThreatData: ipThreatData);
        }

        /// <summary>
        /// The filters chain lazily and run once, at ToList. Date bounds compare against
        /// LogEntry.Date inclusively. Extensions match case-insensitively with a leading dot
        /// ignored. Paths match as substrings of the URL, falling back to UrlPath.
        /// </summary>
        private static List<LogEntry> ApplyFilters(
            List<LogEntry> logs,
            DateTime? startDate,
            DateTime? endDate,
            List<string>? excludeExtensions,
            List<string>? excludePaths)
        {
            var query = logs.AsEnumerable();

            if (startDate.HasValue)
            {
                query = query.Where(l => l.Date >= startDate.Value);
            }

            if (endDate.HasValue)
            {
                query = query.Where(l => l.Date <= endDate.Value);
            }

            if (excludeExtensions != null && excludeExtensions.Count > 0)
            {
                // Normalising both sides means ".PNG", "png" and "Png" all exclude entries whose
                // extension lowercases to "png".
                var exts = excludeExtensions.Select(e => e.ToLower().TrimStart('.')).ToHashSet();
                query = query.Where(l => !exts.Contains(l.FileExt.ToLower()));
            }

            if (excludePaths != null && excludePaths.Count > 0)
            {
                // string.Contains here is ordinal and case-sensitive. A pattern "/static" excludes
                // "/static/a.js" and also "/x?r=/static", but not "/Static/a.js".
                query = query.Where(l =>
                    !excludePaths.Any(p => (l.Url ?? l.UrlPath ?? "").Contains(p)));
            }

            return query.ToList();
        }

        /// <summary>
        /// Absolute URLs yield their host. A relative or malformed value makes the Uri constructor
        /// throw, and the raw string is returned, so such referrers are counted under their full
        /// text.
        /// </summary>
        private static string ExtractDomain(string url)
        {
            try
            {
                return new Uri(url).Host;
            }
            catch
            {
                return url;
            }
        }

        /// <summary>
        /// Turns the raw per-pass collections into the final result. The threat builders run first,
        /// because the issues, blacklist, patterns and insights all depend on them.
        /// </summary>
        private static AnalysisResult BuildAnalysisResult(
            int totalRequests,
            int excludedCount,
            HashSet<string> uniqueIps,
            long totalBytes,
            Dictionary<string, int> statusCodes,
            Dictionary<string, int> urls,
            Dictionary<string, int> ips,
            Dictionary<int, int> hours,
            Dictionary<int, StatusCodeCategory> statusCodeTrends,
            Dictionary<string, int> browsers,
            Dictionary<string, int> osTypes,
            Dictionary<string, int> methods,
            Dictionary<string, int> fileTypes,
            Dictionary<string, int> referrers,
            Dictionary<string, int> searchEngines,
            Dictionary<string, int> externalSites,
            int directVisits,
            List<AccessRecord> detailedRecords,
            Dictionary<string, int> spiderStats,
            Dictionary<string, SpiderDetailInfo> spiderDetails,
            List<ErrorDetail> errorDetails,
            Dictionary<string, int> errors4xx,
            Dictionary<string, int> errors5xx,
            List<long> responseSizes,
            Dictionary<string, HashSet<string>> sessions,
            Dictionary<string, int> bots,
            Dictionary<string, List<(string, string, string, string, string)>> attackAttempts,
            Dictionary<string, IpThreatData> ipThreatData)
        {
            // Keys are status codes written by int.ToString in the main loop, so parsing them back
            // succeeds. The rate is a percentage: 50 errors in 2000 requests gives 2.5.
            var errorCount = statusCodes.Where(x => int.Parse(x.Key) >= 400).Sum(x => x.Value);
            var errorRate = totalRequests > 0 ? (errorCount * 100.0 / totalRequests) : 0;

            // Sizes use 1024-based units. Bandwidth and the maximum response size are reported in
            // MB, and the average in KB.
            var bandwidthMB = totalBytes / (1024.0 * 1024.0);
            var avgResponseSize = responseSizes.Count > 0 ? responseSizes.Average() : 0;
            var maxResponseSize = responseSizes.Count > 0 ? responseSizes.Max() : 0;

            // The busiest hour wins. Ties go to whichever hour the dictionary enumerates first,
            // because OrderByDescending keeps the original order for equal counts.
            var peakHour = hours.Count > 0 ? hours.OrderByDescending(x => x.Value).First().Key : 0;
            var peakHourRequests = hours.Count > 0 ? hours.OrderByDescending(x => x.Value).First().Value : 0;

            var totalSessions = sessions.Count;
            // Average distinct pages per IP-hour key. Sessions of 3 and 1 pages give 2.0.
            var avgSessionPages = totalSessions > 0 ? sessions.Sum(s => s.Value.Count) * 1.0 / totalSessions : 0;

            // AnalyzeThreatIps returns its list sorted by descending score, and the issue,
            // blacklist and pattern builders rely on that order when they take the first entries.
            var threatIps = AnalyzeThreatIps(ipThreatData);

            var securityIssues = GenerateSecurityIssues(threatIps, attackAttempts, bots, ips);

            var blacklistRecommendations = GenerateBlacklistRecommendations(threatIps);

            var attackPatterns = AnalyzeAttackPatterns(threatIps);

            var attackTimeline = GenerateAttackTimeline(attackAttempts);

            var attackTypeStats = GenerateAttackTypeStats(attackAttempts);

            // A peak hour of -1 tells GenerateInsights that no hour was recorded. The attack value
            // passed is attackAttempts.Count, which is the number of distinct attack types rather
            // than the number of attempts.
            var insights = GenerateInsights(
                totalRequests,
                errorRate,
                hours.Count > 0 ? peakHour : -1,
                bots.Count,
                attackAttempts.Count,
                maxResponseSize,
                blacklistRecommendations.Count);

            // Most distributions are sorted by descending count, and the lists are truncated as
            // follows. Top URLs, IPs and referrers keep 20, external sites and error URLs 10,
            // error details 20 of the up to 100 collected, and issues 100. Threat IPs keep 20,
            // blacklist entries 50 and timeline items 100. MethodDistribution stays unsorted.
            // SpiderDetails TopIPs are the first five IPs the set yields, not ranked by count.
            return new AnalysisResult
            {
                TotalRequests = totalRequests,
                UniqueVisitors = uniqueIps.Count,
                TotalBandwidthMB = Math.Round(bandwidthMB, 2),
                ErrorRate = Math.Round(errorRate, 2),
                ExcludedCount = excludedCount,
                StatusCodeDistribution = statusCodes.OrderByDescending(x => x.Value).ToDictionary(x => x.Key, x => x.Value),
                TopUrls = urls.OrderByDescending(x => x.Value).Take(20).ToDictionary(x => x.Key, x => x.Value),
                TopIPs = ips.OrderByDescending(x => x.Value).Take(20).ToDictionary(x => x.Key, x => x.Value),
                HourlyDistribution = hours.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value),
                StatusCodeTrends = statusCodeTrends,
                BrowserStats = browsers.OrderByDescending(x => x.Value).ToDictionary(x => x.Key, x => x.Value),
                OsStats = osTypes.OrderByDescending(x => x.Value).ToDictionary(x => x.Key, x => x.Value),
                MethodDistribution = methods,
                FileTypeDistribution = fileTypes.OrderByDescending(x => x.Value).ToDictionary(x => x.Key, x => x.Value),
                DetailedRecords = detailedRecords,
                SpiderStats = spiderStats.OrderByDescending(x => x.Value).ToDictionary(x => x.Key, x => x.Value),
                SpiderDetails = spiderDetails.ToDictionary(x => x.Key, x => new SpiderDetail
                {
                    Count = x.Value.Count,
                    UniqueIPs = x.Value.Ips.Count,
                    TopIPs = x.Value.Ips.Take(5).ToList(),
                    SampleUrls = x.Value.Urls.Take(5).ToList()
                }),
                SearchEngineStats = searchEngines.OrderByDescending(x => x.Value).ToDictionary(x => x.Key, x => x.Value),
                TopReferrers = referrers.OrderByDescending(x => x.Value).Take(20).ToDictionary(x => x.Key, x => x.Value),
                ExternalSites = externalSites.OrderByDescending(x => x.Value).Take(10).ToDictionary(x => x.Key, x => x.Value),
                DirectVisits = directVisits,
                Top404Urls = errors4xx.OrderByDescending(x => x.Value).Take(10).ToDictionary(x => x.Key, x => x.Value),
                Top500Urls = errors5xx.OrderByDescending(x => x.Value).Take(10).ToDictionary(x => x.Key, x => x.Value),
                ErrorDetails = errorDetails.Take(20).ToList(),
                AvgResponseSize = Math.Round(avgResponseSize / 1024, 2),
                MaxResponseSize = Math.Round(maxResponseSize / (1024.0 * 1024.0), 2),
                PeakHour = peakHour,
                PeakHourRequests = peakHourRequests,
                TotalSessions = totalSessions,
                AvgPagesPerSession = Math.Round(avgSessionPages, 2),
                SecurityIssues = securityIssues.OrderByDescending(x => x.ThreatScore).Take(100).ToList(),
                TotalBots = bots.Count,
                TotalAttackAttempts = attackAttempts.Sum(x => x.Value.Count),
                ThreatIPs = threatIps.OrderByDescending(x => x.ThreatScore).Take(20).ToList(),
                BlacklistRecommendations = blacklistRecommendations.Take(50).ToList(),
                AttackPatterns = attackPatterns,
                AttackTimeline = attackTimeline.Take(100).ToList(),
                AttackTypeStats = attackTypeStats,
                Insights = insights
            };
        }

        /// <summary>
        /// Only IPs with at least one attack or more than 50 requests are scored, and only scores
        /// of 30 or more are kept. The score is truncated to int before being stored.
        /// </summary>
        private static List<ThreatIP> AnalyzeThreatIps(Dictionary<string, IpThreatData> ipThreatData)
        {
            var threatIps = new List<ThreatIP>();

            foreach (var (ip, data) in ipThreatData)
            {
                if (data.AttackCount != 0 || data.TotalRequests > 50)
                {
                    // The error rate is passed as a fraction, not a percentage: 12 errors in 60
                    // requests gives 0.2.
                    var errorRate = data.TotalRequests > 0 ? data.ErrorCount * 1.0 / data.TotalRequests : 0;
                    var (threatLevel, threatScore, _) = SecurityAnalyzer.AnalyzeThreatLevel(
                        data.TotalRequests, data.AttackCount, data.MaxSeverity, errorRate);

                    if (threatScore >= 30)
                    {
                        threatIps.Add(new ThreatIP
                        {
                            IP = ip,
                            ThreatLevel = threatLevel,
                            ThreatScore = (int)threatScore,
                            AttackCount = data.AttackCount,
                            TotalRequests = data.TotalRequests,
                            AttackTypes = data.AttackTypes.ToList(),
                            TargetUrls = data.TargetUrls.Take(5).ToList(),
                            FirstSeen = data.FirstSeen ?? "",
                            LastSeen = data.LastSeen ?? ""
                        });
                    }
                }
            }

            return threatIps.OrderByDescending(x => x.ThreatScore).ToList();
        }

        /// <summary>
        /// Issues come from four sources in this order. First the top 50 threat IPs, then one entry
        /// per attack type, then busy bot IPs, and finally high-frequency IPs not already listed as
        /// threats.
        /// </summary>
        private static List<SecurityIssue> GenerateSecurityIssues(
            List<ThreatIP> threatIps,
            Dictionary<string, List<(string ip, string url, string timestamp, string method, string severity)>> attackAttempts,
            Dictionary<string, int> bots,
            Dictionary<string, int> ips)
        {
            var issues = new List<SecurityIssue>();

            foreach (var threat in threatIps.Take(50))
            {
                // At most three attack types are named, joined by a separator, and a suffix marks
                // that more exist.
                var attackTypeStr = string.Join("、", threat.AttackTypes.Take(3));
                if (threat.AttackTypes.Count > 3)
                    attackTypeStr += "等";

                issues.Add(new SecurityIssue
                {
                    Type = $"威胁IP ({threat.ThreatLevel})",
                    IP = threat.IP,
                    Description = $"攻击类型: {attackTypeStr}, 攻击次数: {threat.AttackCount}, 威胁评分: {threat.ThreatScore:F0}",
                    Count = threat.AttackCount,
                    Severity = threat.ThreatLevel,
                    ThreatScore = threat.ThreatScore
                });
            }

            foreach (var (attackType, attempts) in attackAttempts)
            {
                // The issue's IP field holds the three IPs with the most attempts of this type,
                // joined into one string.
                var uniqueIps = attempts.Select(a => a.ip).Distinct().Count();
                var topIps = string.Join("、", attempts.GroupBy(a => a.ip)
                    .OrderByDescending(g => g.Count())
                    .Take(3)
                    .Select(g => g.Key));

                // Severity is taken from the first recorded attempt of this type, and the score is
                // twice the attempt count: 15 attempts give 30.
                issues.Add(new SecurityIssue
                {
                    Type = attackType,
                    IP = topIps,
                    Description = $"共{attempts.Count}次攻击，涉及{uniqueIps}个IP",
                    Count = attempts.Count,
                    Severity = attempts.FirstOrDefault().severity ?? "高",
                    ThreatScore = attempts.Count * 2
                });
            }

            // Only the ten busiest bot IPs are considered, and each needs more than 10 hits. Their
            // score of 0 ranks them last when the caller sorts issues.
            foreach (var (ip, count) in bots.OrderByDescending(x => x.Value).Take(10))
            {
                if (count > 10)
                {
                    issues.Add(new SecurityIssue
                    {
                        Type = "爬虫访问",
                        IP = ip,
                        Description = $"检测到爬虫行为，请求次数: {count}",
                        Count = count,
                        Severity = "低",
                        ThreatScore = 0
                    });
                }
            }

            var existingIps = threatIps.Select(t => t.IP).ToHashSet();
            // IPs with more than 200 requests that are not already threat IPs score min(50,
            // count/10) truncated. For example, 350 requests gives 35 and 800 gives 50.
            foreach (var (ip, count) in ips.OrderByDescending(x => x.Value).Take(100))
            {
                if (count > 200 && !existingIps.Contains(ip))
                {
                    issues.Add(new SecurityIssue
                    {
                        Type = "异常高频访问",
                        IP = ip,
                        Description = $"短时间内请求{count}次，可能是DDoS或爬虫",
                        Count = count,
                        Severity = "中",
                        ThreatScore = (int)Math.Min(50, count / 10.0)
                    });

                    // Only this loop adds this issue type, so the whole-list count caps these
                    // entries at ten.
                    if (issues.Count(i => i.Type == "异常高频访问") >= 10)
                        break;
                }
            }

            return issues;
        }

        /// <summary>
        /// The blacklist is the subset of threat IPs scoring 50 or more. They already passed the
        /// threshold of 30 in AnalyzeThreatIps.
        /// </summary>
        private static List<BlacklistRecommendation> GenerateBlacklistRecommendations(List<ThreatIP> threatIps)
        {
            return threatIps
                .Where(t => t.ThreatScore >= 50)
                .Select(t => new BlacklistRecommendation
                {
                    IP = t.IP,
                    Reason = $"威胁等级: {t.ThreatLevel}, 攻击次数: {t.AttackCount}, 评分: {t.ThreatScore:F0}",
                    AttackTypes = t.AttackTypes,
                    ThreatScore = t.ThreatScore
                })
                .OrderByDescending(r => r.ThreatScore)
                .ToList();
        }

        /// <summary>
        /// Looks only at the ten highest-scoring threat IPs and reports those with three or more
        /// attacks. Ten or more attacks selects the stronger label, and a score of 70 or more
        /// switches the advice from monitoring to blocking.
        /// </summary>
        private static List<AttackPattern> AnalyzeAttackPatterns(List<ThreatIP> threatIps)
        {
            var patterns = new List<AttackPattern>();

            foreach (var threat in threatIps.Take(10))
            {
                if (threat.AttackCount >= 3)
                {
                    // FirstSeen and LastSeen cover every request from the IP, not only its
                    // attacks, so the stated period can be wider than the attacks themselves.
                    patterns.Add(new AttackPattern
                    {
                        IP = threat.IP,
                        Pattern = threat.AttackCount >= 10 ? "连续多次攻击" : "多次尝试攻击",
                        Description = $"在 {threat.FirstSeen} 到 {threat.LastSeen} 期间发起 {threat.AttackCount} 次攻击",
                        AttackTypes = threat.AttackTypes,
                        Recommendation = threat.ThreatScore >= 70 ? "建议立即封禁该IP" : "建议监控该IP"
                    });
                }
            }

            return patterns;
        }

        /// <summary>
        /// Takes at most 20 attempts per attack type in recorded order and at most 100 overall.
        /// Types are visited in dictionary order, so later types may be cut off. The final sort is
        /// by the Time string, which is lexicographic, not parsed time.
        /// </summary>
        private static List<AttackTimelineItem> GenerateAttackTimeline(
            Dictionary<string, List<(string ip, string url, string timestamp, string method, string severity)>> attackAttempts)
        {
            var timeline = new List<AttackTimelineItem>();

            foreach (var (attackType, attempts) in attackAttempts)
            {
                foreach (var attempt in attempts.Take(20))
                {
                    // This break leaves only the inner loop. Once 100 items exist, each remaining
                    // type adds nothing.
                    if (timeline.Count >= 100) break;

                    timeline.Add(new AttackTimelineItem
                    {
                        Time = attempt.timestamp,
                        IP = attempt.ip,
                        Type = attackType,
                        URL = attempt.url.Length > 100 ? attempt.url.Substring(0, 100) : attempt.url,
                        Severity = attempt.severity
                    });
                }
            }

            return timeline.OrderByDescending(t => t.Time).ToList();
        }

        /// <summary>
        /// Each TopAttackers entry is a two-element list of [ip, count] for the five IPs with the
        /// most attempts of that type.
        /// </summary>
        private static Dictionary<string, AttackTypeStat> GenerateAttackTypeStats(
            Dictionary<string, List<(string ip, string url, string timestamp, string method, string severity)>> attackAttempts)
        {
            return attackAttempts.ToDictionary(
                x => x.Key,
                x => new AttackTypeStat
                {
                    Count = x.Value.Count,
                    UniqueIPs = x.Value.Select(a => a.ip).Distinct().Count(),
                    TopAttackers = x.Value.GroupBy(a => a.ip)
                        .OrderByDescending(g => g.Count())
                        .Take(5)
                        .Select(g => new List<object> { g.Key, g.Count() })
                        .ToList()
                });
        }

        /// <summary>
        /// Each check is independent and appends in a fixed order. The error-rate check here takes
        /// the percentage form. Rates above 1 and up to 10 produce no quality insight.
        /// </summary>
        private static List<Insight> GenerateInsights(
            int totalRequests,
            double errorRate,
            int peakHour,
            int botCount,
            int attackTypeCount,
            long maxSize,
            int blacklistCount)
        {
            var insights = new List<Insight>();

            if (blacklistCount > 0)
            {
                insights.Add(new Insight
                {
                    Category = "安全",
                    Type = "danger",
                    Title = $"检测到 {blacklistCount} 个高威胁IP",
                    Description = $"发现 {blacklistCount} 个威胁评分>=50的恶意IP，强烈建议立即将这些IP加入黑名单。"
                });
            }

            if (attackTypeCount > 10)
            {
                insights.Add(new Insight
                {
                    Category = "安全",
                    Type = "danger",
                    Title = $"检测到 {attackTypeCount} 种攻击类型",
                    Description = "系统检测到多种攻击模式。建议：1) 检查WAF配置 2) 启用SQL注入和XSS防护 3) 实施IP限流策略"
                });
            }

            if (totalRequests > 10000)
            {
                insights.Add(new Insight
                {
                    Category = "流量",
                    Type = "info",
                    Title = "高流量网站",
                    Description = $"网站流量较大（{totalRequests:N0}次请求），建议考虑使用CDN加速和负载均衡。"
                });
            }

            if (errorRate > 10)
            {
                insights.Add(new Insight
                {
                    Category = "质量",
                    Type = "warning",
                    Title = "错误率偏高",
                    Description = $"当前错误率为{errorRate:F1}%，建议检查服务器配置和应用程序代码。"
                });
            }
            else if (errorRate <= 1)
            {
                insights.Add(new Insight
                {
                    Category = "质量",
                    Type = "success",
                    Title = "错误率良好",
                    Description = $"错误率仅为{errorRate:F1}%，网站运行状况良好。"
                });
            }

            // -1 means no hour was recorded; hour 0 is a real midnight peak.
            if (peakHour >= 0)
            {
                insights.Add(new Insight
                {
                    Category = "性能",
                    Type = "info",
                    Title = "访问高峰时段",
                    Description = $"每天{peakHour}:00-{peakHour + 1}:00是访问高峰期，建议在此时段前完成系统维护。"
                });
            }

            // botCount is the number of distinct IP keys that showed a bot user agent, not the
            // number of bot requests.
            if (botCount > 10)
            {
                insights.Add(new Insight
                {
                    Category = "安全",
                    Type = "warning",
                    Title = "爬虫活动频繁",
                    Description = $"检测到{botCount}个爬虫IP，建议配置robots.txt并考虑使用验证码保护关键页面。"
                });
            }

            // 10485760 bytes is 10 × 1024 × 1024, so responses larger than 10 MB trigger the
            // insight. The size is shown in MB with one decimal.
            if (maxSize > 10485760)
            {
                insights.Add(new Insight
                {
                    Category = "性能",
                    Type = "warning",
                    Title = "存在大文件响应",
                    Description = $"检测到{(maxSize / 1048576.0):F1}MB的大文件响应，建议启用GZIP压缩或使用CDN。"
                });
            }

            return insights;
        }

        /// <summary>
        /// Sets only the four headline figures and one explanatory insight. Every other property
        /// keeps whatever default AnalysisResult gives it.
        /// </summary>
        private static AnalysisResult CreateEmptyResult()
        {
            return new AnalysisResult
            {
                TotalRequests = 0,
                UniqueVisitors = 0,
                TotalBandwidthMB = 0,
                ErrorRate = 0,
                Insights = new List<Insight>
                {
                    new Insight
                    {
                        Category = "信息",
                        Type = "info",
                        Title = "没有可分析的数据",
                        Description = "日志文件为空或所有日志都被过滤器排除。"
                    }
                }
            };
        }

        /// <summary>
        /// A mutable per-IP accumulator filled during the main pass and read only by
        /// AnalyzeThreatIps.
        /// </summary>
        private class IpThreatData
        {
            public int TotalRequests { get; set; }
            /// <summary>
            /// Sums attacks across entries, and one entry can add several.
            /// </summary>
            public int AttackCount { get; set; }
            public HashSet<string> AttackTypes { get; set; } = new();
            /// <summary>
            /// The highest severity value DetectAttacks reported for any of this IP's entries,
            /// combined with Math.Max.
            /// </summary>
            public int MaxSeverity { get; set; }
            public int ErrorCount { get; set; }
            /// <summary>
            /// Raw timestamp strings, left null until the IP is seen with a non-empty timestamp.
            /// </summary>
            public string? FirstSeen { get; set; }
            public string? LastSeen { get; set; }
            /// <summary>
            /// Distinct URLs on which attacks from this IP were detected. ThreatIP keeps the first
            /// five.
            /// </summary>
            public HashSet<string> TargetUrls { get; set; } = new();
        }

        /// <summary>
        /// Per bot type, Ips holds the distinct IPs seen, and Urls the first ten URLs including
        /// repeats, of which the result keeps five.
        /// </summary>
        private class SpiderDetailInfo
        {
            public int Count { get; set; }
            public HashSet<string> Ips { get; set; } = new();
            public List<string> Urls { get; set; } = new();
        }
    }
}
