/*
 * Classifies web log requests using three independent static methods that share no state.
 * DetectBotType maps a User-Agent to a crawler label, or null. DetectAttacks matches a URL and
 * User-Agent against fixed pattern groups and returns one AttackInfo per group that hit, plus the
 * highest Score among them. AnalyzeThreatLevel turns an attack count, a maxSeverity on that same
 * 0–10 scale, an error rate and a request total into a numeric score, a label and a color.
 */
using System.Text.RegularExpressions;

namespace LogAnalyzer.Core.Analyzers;

/// <summary>
/// 安全分析器 - 检测爬虫、攻击和安全威胁
/// </summary>
public class SecurityAnalyzer
{
    /// <summary>
    /// 识别爬虫类型
    /// </summary>
    /// <param name="userAgent">User-Agent 字符串</param>
    /// <returns>爬虫类型，如果不是爬虫则返回 null</returns>
    public static string? DetectBotType(string? userAgent)
    {
        // Null, empty or whitespace-only input returns null before ToLower is called, so the
        // string is never dereferenced when absent.
        if (string.IsNullOrWhiteSpace(userAgent))
            return null;

        var ua = userAgent.ToLower();

        // The table is rebuilt on every call. The first entry whose pattern matches wins, so a
        // User-Agent that fits two entries gets whichever label is reached first.
        var botPatterns = new Dictionary<string, Regex>
        {
            ["百度蜘蛛"] = new(@"(baiduspider|baidu)", RegexOptions.IgnoreCase),
            ["谷歌爬虫"] = new(@"(googlebot|google-inspectiontool|adsbot-google)", RegexOptions.IgnoreCase),
            ["必应爬虫"] = new(@"(bingbot|bingpreview|msnbot)", RegexOptions.IgnoreCase),
            ["搜狗蜘蛛"] = new(@"(sogou.*spider)", RegexOptions.IgnoreCase),
            ["360蜘蛛"] = new(@"(360spider)", RegexOptions.IgnoreCase),
            ["头条爬虫"] = new(@"(bytespider|bytedance)", RegexOptions.IgnoreCase),
            ["Yandex"] = new(@"(yandexbot)", RegexOptions.IgnoreCase),
            ["抓虫网"] = new(@"(semrush|ahrefs|majestic)", RegexOptions.IgnoreCase),
            ["社交爬虫"] = new(@"(facebookexternalhit|twitterbot|linkedinbot|pinterest)", RegexOptions.IgnoreCase),
        };

        foreach (var (bot, pattern) in botPatterns)
        {
            if (pattern.IsMatch(ua))
                return bot;
        }

        // 检查通用爬虫特征
        string[] genericPatterns = { "bot", "crawler", "spider", "scraper", "curl", "wget",
                                     "python-requests", "java", "scrapy", "axios", "httpclient" };
        // This runs only when no named pattern matched. It is a plain substring test on the
        // lowered string, so "python-requests/2.31" returns "其他爬虫".
        if (genericPatterns.Any(pattern => ua.Contains(pattern)))
            return "其他爬虫";

        return null;
    }

    /// <summary>
    /// 检测攻击
    /// </summary>
    /// <param name="url">请求URL</param>
    /// <param name="method">HTTP方法</param>
    /// <param name="userAgent">User-Agent</param>
    /// <returns>检测到的攻击列表和威胁评分</returns>
    public static (List<AttackInfo> attacks, int severity) DetectAttacks(string url, string method, string? userAgent)
    {
        // With nothing detected, the result is an empty list and a severity of 0.
        var attacks = new List<AttackInfo>();
        var maxSeverity = 0;
        var urlLower = url.ToLower();
        // A null User-Agent becomes an empty string, so later Contains calls on uaLower never see
        // null.
        var uaLower = userAgent?.ToLower() ?? string.Empty;

        // SQL注入检测
        string[] sqlPatterns = {
            @"(\%27)|(\')|(\-\-)|(\%23)|(#)",
            @"(union.*select)|(select.*from)|(insert.*into)",
            @"(drop.*table)|(update.*set)|(delete.*from)",
            @"(exec|execute)\s*(xp_|sp_)",
            @"(;|\s)shutdown|waitfor\s+delay"
        };

        foreach (var pattern in sqlPatterns)
        {
            // The break after the first hit keeps this group to at most one entry. For example,
            // "?id=1'--" matches the first pattern and adds a single score-10 entry, even though
            // it fits more than one pattern.
            if (Regex.IsMatch(urlLower, pattern))
            {
                attacks.Add(new AttackInfo { Type = "SQL注入尝试", Severity = "高", Score = 10 });
                maxSeverity = Math.Max(maxSeverity, 10);
                break;
            }
        }

        // XSS检测
        string[] xssPatterns = { @"<script", @"javascript:", @"onerror=", @"onload=",
                                 @"<iframe", @"<object", @"<embed", @"eval\(", @"expression\(" };
        foreach (var pattern in xssPatterns)
        {
            if (Regex.IsMatch(urlLower, pattern))
            {
                attacks.Add(new AttackInfo { Type = "XSS攻击尝试", Severity = "高", Score = 10 });
                maxSeverity = Math.Max(maxSeverity, 10);
                break;
            }
        }

        // 路径遍历检测
        if (url.Contains("../") || url.Contains("..\\") || urlLower.Contains("%2e%2e"))
        {
            // Both the raw "../" and "..\" forms and the lowercase-encoded "%2e%2e" count. The
            // earlier group checks do not short-circuit this one, so one URL can collect several
            // entries.
            attacks.Add(new AttackInfo { Type = "路径遍历尝试", Severity = "高", Score = 10 });
            maxSeverity = Math.Max(maxSeverity, 10);
        }

        // 命令注入检测（单个 & 是查询参数分隔符，只把 && 算作命令连接）
        if (new[] { "|", "&&", ";", "`", "$", "(", ")" }.Any(url.Contains))
        {
            // A single occurrence of any listed character anywhere in the raw URL triggers this,
            // so "/a?x=(1)" is flagged because of the parentheses.
            attacks.Add(new AttackInfo { Type = "命令注入尝试", Severity = "高", Score = 10 });
            maxSeverity = Math.Max(maxSeverity, 10);
        }

        // 文件包含检测
        if (Regex.IsMatch(urlLower, @"(include|require|file)="))
        {
            attacks.Add(new AttackInfo { Type = "文件包含尝试", Severity = "中", Score = 7 });
            maxSeverity = Math.Max(maxSeverity, 7);
        }

        // XXE检测
        if (url.Contains("<!ENTITY") || url.Contains("<!DOCTYPE"))
        {
            attacks.Add(new AttackInfo { Type = "XXE攻击尝试", Severity = "中", Score = 7 });
            maxSeverity = Math.Max(maxSeverity, 7);
        }

        // 敏感文件访问
        string[] sensitiveFiles = { ".git", ".svn", ".env", "web.config", ".htaccess",
                                    "config.php", "database.yml", "phpinfo", "admin", "backup" };
        foreach (var file in sensitiveFiles)
        {
            // This is a substring test with a break, so at most one entry is added per URL. A path
            // like "/administrator" matches through "admin".
            if (urlLower.Contains(file))
            {
                attacks.Add(new AttackInfo { Type = "敏感文件访问", Severity = "中", Score = 6 });
                maxSeverity = Math.Max(maxSeverity, 6);
                break;
            }
        }

        // 扫描工具检测
        if (!string.IsNullOrEmpty(userAgent))
        {
            // The scanner list is checked only when a User-Agent was supplied.
            string[] scannerPatterns = { "nikto", "nmap", "masscan", "sqlmap", "burp", "acunetix", "nessus" };
            foreach (var pattern in scannerPatterns)
            {
                if (uaLower.Contains(pattern))
                {
                    attacks.Add(new AttackInfo { Type = "安全扫描工具", Severity = "低", Score = 4 });
                    maxSeverity = Math.Max(maxSeverity, 4);
                    break;
                }
            }
        }

        // Every score is 10, 7, 6 or 4, so maxSeverity is either one of those values or 0.
        return (attacks, maxSeverity);
    }

    /// <summary>
    /// 分析威胁等级
    /// </summary>
    /// <param name="totalRequests">总请求数</param>
    /// <param name="attackCount">攻击数量</param>
    /// <param name="maxSeverity">最大严重度</param>
    /// <param name="errorRate">错误率</param>
    /// <returns>威胁等级</returns>
    public static (string level, double score, string color) AnalyzeThreatLevel(
        int totalRequests, int attackCount, int maxSeverity, double errorRate)
    {
        // Each factor is capped: attacks at most 40, severity 3 per point (30 for a score of 10),
        // error rate at most 20, and volume at most 10. Worked example: 3 attacks give 15,
        // severity 10 gives 30, an errorRate of 0.05 gives 5, and 120 requests give 10. The total
        // is 60, which maps to "高"/orange.
        var threatScore = 0.0;

        // 攻击因素
        if (attackCount > 0)
            threatScore += Math.Min(40, attackCount * 5);

        // 严重度因素
        threatScore += maxSeverity * 3;

        // 错误率因素
        threatScore += Math.Min(20, errorRate * 100);

        // 请求量因素
        if (totalRequests > 100)
            threatScore += 10;
        else if (totalRequests > 50)
            threatScore += 5;

        // The arms are tested top-down, so the highest threshold the score meets decides the
        // result. Anything below 10 falls to "极低"/green.
        return threatScore switch
        {
            >= 70 => ("极高", threatScore, "red"),
            >= 50 => ("高", threatScore, "orange"),
            >= 30 => ("中", threatScore, "yellow"),
            >= 10 => ("低", threatScore, "blue"),
            _ => ("极低", threatScore, "green")
        };
    }

    /// <summary>
    /// 攻击信息
    /// </summary>
    public class AttackInfo
    {
        /// <summary>
        /// Type and Severity are display text. Score is the number DetectAttacks folds into its
        /// maxSeverity.
        /// </summary>
        public string Type { get; set; } = string.Empty;
        public string Severity { get; set; } = string.Empty;
        public int Score { get; set; }
    }
}
