/*
 * Tests the analysis pipeline end to end and in parts: CSharpAnalyzerService on sample and
 * hand-built log files, StreamParser batching and field extraction, and the static
 * SecurityAnalyzer and EnhancedAnalyzer helpers. TestLog writes lines to a file and supplies
 * sample user agents. Analyze and Parse wrap the common calls, so each test states only its inputs
 * and the values it expects. The expected numbers follow from the inputs written here, so changing
 * an analyzer's rules means updating them.
 */
using LogAnalyzer.Core.Analyzers;
using LogAnalyzer.Core.Models;
using LogAnalyzer.Core.Parsers;
using LogAnalyzer.Core.Services;

namespace LogAnalyzer.Core.Tests;

public class AnalysisTests
{
    /// <summary>
    /// Fixes the Apache format and passes no progress reporter, so a test varies only the date
    /// range and the exclusion lists, all given as strings.
    /// </summary>
    private static Task<AnalysisResult> Analyze(string path, string? startDate = null, string? endDate = null,
        string? excludeExtensions = null, string? excludePaths = null) =>
        new CSharpAnalyzerService().AnalyzeLogAsync(path, "Apache", null, CancellationToken.None,
            startDate, endDate, excludeExtensions, excludePaths);

    [Fact]
    public async Task AnalyzeLogAsync_ReportsTrafficErrorsCrawlersAndAttacks()
    {
        var progress = new RecordingProgress<AnalysisProgress>();

        var result = await new CSharpAnalyzerService().AnalyzeLogAsync(
            TestLog.Write(TestLog.Sample), "Apache", progress, CancellationToken.None);

        Assert.Equal(5, result.TotalRequests);
        Assert.Equal(4, result.UniqueVisitors);
        Assert.Equal(3, result.StatusCodeDistribution["200"]);
        Assert.Equal(1, result.StatusCodeDistribution["404"]);
        Assert.Equal(1, result.StatusCodeDistribution["500"]);
        // 40.0 is 2 errors (the 404 and the 500) out of 5 requests, so the rate is a percentage.
        Assert.Equal(40.0, result.ErrorRate);
        // Compares whole dictionaries by content, so no other hour may appear.
        Assert.Equal(new Dictionary<int, int> { [13] = 2, [14] = 2, [15] = 1 }, result.HourlyDistribution);
        var sqlIssue = Assert.Single(result.SecurityIssues, i => i.Type == "SQL注入尝试");
        Assert.Equal("6.6.6.6", sqlIssue.IP);
        Assert.Contains(result.SecurityIssues, i => i.IP == "6.6.6.6" && i.ThreatScore == 35);
        Assert.Equal("SQL注入尝试", Assert.Single(result.AttackTimeline).Type);
        Assert.Equal(1, result.SpiderStats["百度蜘蛛"]);
        Assert.Equal(1, result.SearchEngineStats["百度"]);
        Assert.Equal(100, progress.Reports.Last().Percentage);
        Assert.NotNull(result.GeoLocationData);
    }

    [Fact]
    public async Task AnalyzeLogAsync_RejectsBlankPathMissingFileAndCancelledToken()
    {
        var service = new CSharpAnalyzerService();
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();

        // A whitespace-only path counts as blank and must fail with ArgumentException, separately
        // from a path to a file that does not exist.
        await Assert.ThrowsAsync<ArgumentException>(() => service.AnalyzeLogAsync(" ", "Apache", null, CancellationToken.None));
        await Assert.ThrowsAsync<FileNotFoundException>(() => service.AnalyzeLogAsync("/no/such/file.log", "Apache", null, CancellationToken.None));
        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            service.AnalyzeLogAsync(TestLog.Write(TestLog.Sample), "Apache", null, cancelled.Token));
    }

    [Fact]
    public async Task AnalyzeLogAsync_DateRangeIncludesTheWholeEndDay()
    {
        var path = TestLog.Write(
            TestLog.Line("1.1.1.1", "10/Oct/2024:23:59:59", "GET / HTTP/1.1", 200, "1", "-", TestLog.Chrome),
            TestLog.Line("1.1.1.2", "11/Oct/2024:00:00:00", "GET / HTTP/1.1", 200, "1", "-", TestLog.Chrome),
            TestLog.Line("1.1.1.3", "11/Oct/2024:23:30:00", "GET / HTTP/1.1", 200, "1", "-", TestLog.Chrome),
            TestLog.Line("1.1.1.4", "12/Oct/2024:00:00:01", "GET / HTTP/1.1", 200, "1", "-", TestLog.Chrome));

        // Start and end are the same day, and the whole end day counts. The entries at 00:00:00
        // and 23:30:00 on the 11th stay, while 23:59:59 on the 10th and 00:00:01 on the 12th are
        // excluded.
        var result = await Analyze(path, "2024-10-11", "2024-10-11");

        // Order() sorts the keys, so the test does not depend on dictionary order.
        Assert.Equal(new[] { "1.1.1.2", "1.1.1.3" }, result.TopIPs.Keys.Order());
        Assert.Equal(2, result.ExcludedCount);
    }

    [Fact]
    public async Task AnalyzeLogAsync_ExcludesExtensionsAndPaths()
    {
        var path = TestLog.Write(
            TestLog.Line("1.1.1.1", "10/Oct/2024:10:00:00", "GET /img/logo.PNG HTTP/1.1", 200, "1", "-", TestLog.Chrome),
            TestLog.Line("1.1.1.1", "10/Oct/2024:10:00:01", "GET /admin/login HTTP/1.1", 200, "1", "-", TestLog.Chrome),
            TestLog.Line("1.1.1.1", "10/Oct/2024:10:00:02", "GET /index.html HTTP/1.1", 200, "1", "-", TestLog.Chrome));

        // Extensions are given with dots and spaces and match regardless of case, since .png
        // excludes logo.PNG. /admin excludes /admin/login, so a path rule also removes entries
        // beneath it.
        var result = await Analyze(path, excludeExtensions: ".png, .css", excludePaths: "/admin");

        Assert.Equal("/index.html", Assert.Single(result.TopUrls).Key);
        Assert.Equal(2, result.ExcludedCount);
    }

    private static async Task<List<LogEntry>> Parse(string format, int batchSize, params string[] lines)
    {
        var entries = new List<LogEntry>();
        await foreach (var batch in new StreamParser(format, batchSize).ParseFileAsync(TestLog.Write(lines)))
        {
            // Every yielded batch must be non-empty and no larger than batchSize.
            Assert.InRange(batch.Count, 1, batchSize);
            entries.AddRange(batch);
        }
        return entries;
    }

    [Fact]
    public async Task StreamParser_ReadsCombinedLinesAndSkipsOthers()
    {
        // A batch size of 1 makes each parsed line its own batch, exercising the yield inside the
        // loop.
        var entries = await Parse("apache_combined", 1,
            TestLog.Line("1.2.3.4", "10/Oct/2024:13:55:36", "GET /a/b.HTML?q=1 HTTP/1.1", 200, "2326", "http://ref/", TestLog.Chrome),
            "this is not a log line",
            TestLog.Line("1.2.3.5", "10/Oct/2024:13:55:37", "GET /dir/ HTTP/1.1", 304, "-", "-", ""),
            "1.2.3.6 - - [10/Oct/2024:13:55:38 +0800] \"GET / HTTP/1.1\" 200 10");

        // Only the two combined lines survive. The plain text line and the common-format line are
        // dropped, because apache_combined does not fall back.
        Assert.Equal(2, entries.Count);
        var first = entries[0];
        Assert.Equal("1.2.3.4", first.Ip);
        // Timestamp keeps the zone text, while DateTime below ignores the zone.
        Assert.Equal("10/Oct/2024:13:55:36 +0800", first.Timestamp);
        Assert.Equal(new DateTime(2024, 10, 10, 13, 55, 36), first.DateTime);
        Assert.Equal(new DateTime(2024, 10, 10), first.Date);
        Assert.Equal(13, first.Hour);
        Assert.Equal("GET", first.Method);
        Assert.Equal("/a/b.HTML?q=1", first.Url);
        Assert.Equal("/a/b.HTML", first.UrlPath);
        Assert.Equal("html", first.FileExt);
        Assert.Equal(200, first.Status);
        Assert.Equal(2326, first.Size);
        Assert.Equal("http://ref/", first.Referrer);
        Assert.Equal(TestLog.Chrome, first.UserAgent);

        var second = entries[1];
        // A "-" size gives 0, and an empty quoted user agent gives empty Browser and Os rather
        // than 其他.
        Assert.Equal(0, second.Size);
        Assert.Equal("", second.FileExt);
        Assert.Equal("", second.Browser);
        Assert.Equal("", second.Os);
    }

    [Fact]
    public async Task StreamParser_AutoAlsoReadsCommonFormat()
    {
        // Under auto a common-format line parses, with an empty UserAgent because that group did
        // not take part.
        var entries = await Parse("auto", 1000, "1.2.3.6 - - [10/Oct/2024:13:55:38 +0800] \"GET /x.js HTTP/1.1\" 200 10");

        var entry = Assert.Single(entries);
        Assert.Equal("/x.js", entry.Url);
        Assert.Equal("js", entry.FileExt);
        Assert.Equal("", entry.UserAgent);
    }

    [Fact]
    public async Task StreamParser_NamesBrowserAndOsFromUserAgent()
    {
        var agents = new[]
        {
            "Mozilla/5.0 (Windows NT 10.0) AppleWebKit/537.36 Chrome/120.0 Safari/537.36 Edg/120.0",
            "Mozilla/5.0 (Linux; Android 14) AppleWebKit/537.36 Chrome/120.0 Mobile Safari/537.36",
            "Mozilla/5.0 (iPhone; CPU iPhone OS 17_0 like Mac OS X) AppleWebKit/605.1.15 Version/17.0 Mobile/15E148 Safari/604.1",
            TestLog.Firefox,
            "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.1; Trident/6.0)",
            "curl/8.0"
        };

        var entries = await Parse("nginx_combined", 1000, agents
            .Select(a => TestLog.Line("1.1.1.1", "10/Oct/2024:10:00:00", "GET / HTTP/1.1", 200, "1", "-", a)).ToArray());

        // Edge is found before Chrome, the Android Chrome agent is Chrome, and the iPhone agent is
        // Safari because it lacks Chrome/. curl falls through to 其他.
        Assert.Equal(new[] { "Edge", "Chrome", "Safari", "Firefox", "IE", "其他" }, entries.Select(e => e.Browser));
        // The iPhone agent is iOS although it contains Mac OS X, and the MSIE agent is Windows.
        Assert.Equal(new[] { "Windows", "Android", "iOS", "Linux", "Windows", "其他" }, entries.Select(e => e.Os));
    }

    [Fact]
    public void DetectBotType_NamesCrawlersInPatternOrder()
    {
        Assert.Equal("百度蜘蛛", SecurityAnalyzer.DetectBotType(TestLog.Baiduspider));
        Assert.Equal("谷歌爬虫", SecurityAnalyzer.DetectBotType("Mozilla/5.0 (compatible; Googlebot/2.1)"));
        // An agent naming both crawlers gives 百度蜘蛛, so the Baidu pattern is checked ahead of
        // Googlebot.
        Assert.Equal("百度蜘蛛", SecurityAnalyzer.DetectBotType("Googlebot baidu"));
        // Tools such as python-requests count as 其他爬虫, while an ordinary browser or a blank agent
        // gives null.
        Assert.Equal("其他爬虫", SecurityAnalyzer.DetectBotType("python-requests/2.31"));
        Assert.Null(SecurityAnalyzer.DetectBotType(TestLog.Chrome));
        Assert.Null(SecurityAnalyzer.DetectBotType(" "));
    }

    [Fact]
    public void DetectAttacks_FindsEachCategoryOnceWithTheHighestSeverity()
    {
        // One request can match several categories; each is listed once, in detection order, and
        // severity is the highest single value, 10 here.
        var (attacks, severity) = SecurityAnalyzer.DetectAttacks("/index.php?file=../../etc/passwd", "GET", "sqlmap/1.7");
        Assert.Equal(new[] { "路径遍历尝试", "文件包含尝试", "安全扫描工具" }, attacks.Select(a => a.Type));
        Assert.Equal(10, severity);

        (attacks, severity) = SecurityAnalyzer.DetectAttacks("/a?id=1'--<script>", "GET", null);
        Assert.Equal(new[] { "SQL注入尝试", "XSS攻击尝试" }, attacks.Select(a => a.Type));

        (attacks, severity) = SecurityAnalyzer.DetectAttacks("/.env", "GET", null);
        Assert.Equal(6, severity);

        (attacks, severity) = SecurityAnalyzer.DetectAttacks("/index.html", "GET", TestLog.Chrome);
        Assert.Empty(attacks);
        Assert.Equal(0, severity);

        (attacks, severity) = SecurityAnalyzer.DetectAttacks("/search?q=shoes&page=2&sort=price", "GET", TestLog.Chrome);
        Assert.Empty(attacks);
        (attacks, severity) = SecurityAnalyzer.DetectAttacks("/run?cmd=id&&whoami", "GET", null);
        Assert.Equal("命令注入尝试", Assert.Single(attacks).Type);
    }

    [Fact]
    public void AnalyzeThreatLevel_GradesScoresIntoBands()
    {
        // Each case pins one band: a score of 70 is 极高, 60 is 高, 40 is 中, 20 is 低 and 5 is 极低.
        Assert.Equal(("高", 60.0), Level(SecurityAnalyzer.AnalyzeThreatLevel(120, 3, 10, 0.05)));
        Assert.Equal(("极高", 70.0), Level(SecurityAnalyzer.AnalyzeThreatLevel(10, 8, 10, 0)));
        Assert.Equal(("中", 40.0), Level(SecurityAnalyzer.AnalyzeThreatLevel(10, 20, 0, 0)));
        Assert.Equal(("低", 20.0), Level(SecurityAnalyzer.AnalyzeThreatLevel(10, 0, 0, 0.5)));
        Assert.Equal(("极低", 5.0), Level(SecurityAnalyzer.AnalyzeThreatLevel(60, 0, 0, 0)));

        // Drops the colour, so only level and score are compared.
        static (string, double) Level((string level, double score, string color) r) => (r.level, r.score);
    }

    [Fact]
    public void AnalyzeLogs_ListsThreatsFrom30AndBlacklistsFrom50()
    {
        var logs = new List<LogEntry>();
        void Add(string ip, string url, int times)
        {
            for (var i = 0; i < times; i++)
                logs.Add(new LogEntry { Ip = ip, Url = url, Method = "GET", Status = 200, UserAgent = TestLog.Chrome });
        }
        // Four union select requests score 50 (高, blacklisted), and three score 45 (中, listed
        // only). The single /.env request stays below the listing threshold.
        Add("1.1.1.1", "/q?x=union select 1", 4);
        Add("2.2.2.2", "/q?x=union select 1", 3);
        Add("3.3.3.3", "/.env", 1);

        var result = EnhancedAnalyzer.AnalyzeLogs(logs);

        Assert.Equal(new[] { ("1.1.1.1", 50, "高"), ("2.2.2.2", 45, "中") },
            result.ThreatIPs.Select(t => (t.IP, t.ThreatScore, t.ThreatLevel)));
        // Blacklisting needs a higher score than being listed as a threat.
        Assert.Equal("1.1.1.1", Assert.Single(result.BlacklistRecommendations).IP);
        Assert.Contains(result.Insights, i => i.Title == "检测到 1 个高威胁IP");
    }

    [Fact]
    public void AnalyzeLogs_EmptyOrFullyFilteredInputGivesOneInsight()
    {
        // Built directly rather than parsed, so fields such as UserAgent and DateTime stay at
        // their defaults.
        var logs = new List<LogEntry> { new() { Ip = "1.1.1.1", Url = "/a", Status = 200 } };

        // An empty list and a list whose only entry is excluded by path must both be reported as
        // no data.
        foreach (var result in new[] { EnhancedAnalyzer.AnalyzeLogs(new List<LogEntry>()), EnhancedAnalyzer.AnalyzeLogs(logs, excludePaths: new List<string> { "/a" }) })
        {
            Assert.Equal(0, result.TotalRequests);
            Assert.Equal("没有可分析的数据", Assert.Single(result.Insights).Title);
            Assert.Empty(result.TopUrls);
        }
    }
}
