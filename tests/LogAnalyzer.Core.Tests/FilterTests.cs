using LogAnalyzer.Core.Models;
using LogAnalyzer.Core.Services;

namespace LogAnalyzer.Core.Tests;

public class FilterTests
{
    private static FilterRule Rule(FilterType type, string value, FilterLogic logic = FilterLogic.Include, bool caseSensitive = false) =>
        new() { Name = type.ToString(), Type = type, Value = value, Logic = logic, CaseSensitive = caseSensitive };

    [Fact]
    public async Task AnalyzeLogAsync_KeepsOnlyEntriesTheFilterSelects()
    {
        const string bot = "Mozilla/5.0 (compatible; Googlebot/2.1)";
        var path = TestLog.Write(
            TestLog.Line("10.0.0.1", "10/Oct/2024:10:00:00", "GET / HTTP/1.1", 200, "1", "-", TestLog.Chrome),
            TestLog.Line("10.0.0.1", "10/Oct/2024:10:00:01", "GET /a HTTP/1.1", 200, "1", "-", TestLog.Chrome),
            TestLog.Line("10.0.0.2", "10/Oct/2024:10:00:02", "GET / HTTP/1.1", 200, "1", "-", bot),
            TestLog.Line("192.168.0.5", "10/Oct/2024:10:00:03", "GET / HTTP/1.1", 200, "1", "-", TestLog.Chrome),
            TestLog.Line("192.168.0.9", "10/Oct/2024:10:00:04", "GET / HTTP/1.1", 200, "1", "-", bot));
        var filter = new FilterGroup
        {
            Rules = { Rule(FilterType.IpRange, "10.0.0.0/24"), Rule(FilterType.UserAgent, "BOT", FilterLogic.Exclude) }
        };
        var service = new CSharpAnalyzerService();

        var and = await service.AnalyzeLogAsync(path, "Apache", null, CancellationToken.None, filterConfig: filter);
        filter.CombineLogic = CombineLogic.Or;
        var or = await service.AnalyzeLogAsync(path, "Apache", null, CancellationToken.None, filterConfig: filter);

        Assert.Equal(2, and.TotalRequests);
        Assert.Equal(new[] { "10.0.0.1" }, and.TopIPs.Keys);
        Assert.Equal(4, or.TotalRequests);
        Assert.Equal(new[] { "10.0.0.1", "10.0.0.2", "192.168.0.5" }, or.TopIPs.Keys.Order());
        Assert.Equal(3, or.GeoLocationData?.TotalUniqueIps);
    }

    [Fact]
    public void Matches_FollowsEachRuleTypeWithExcludeAndCase()
    {
        var entry = new LogEntry
        {
            RawLine = "10.0.0.1 - - [x] \"POST /api/users?id=1 HTTP/1.1\" 503 2048 \"-\" \"Mozilla Chrome\"",
            Ip = "10.0.0.1", Method = "POST", Url = "/api/users?id=1", Status = 503, Size = 2048, UserAgent = "Mozilla Chrome"
        };

        Assert.True(FilterService.Matches(Rule(FilterType.Keyword, "chrome"), entry));
        Assert.False(FilterService.Matches(Rule(FilterType.Keyword, "chrome", caseSensitive: true), entry));
        Assert.True(FilterService.Matches(Rule(FilterType.Regex, @"^10\.0\.0\.1 .*503"), entry));
        Assert.False(FilterService.Matches(Rule(FilterType.Regex, "MOZILLA", caseSensitive: true), entry));
        Assert.True(FilterService.Matches(Rule(FilterType.IpAddress, "10.0.0.1"), entry));
        Assert.False(FilterService.Matches(Rule(FilterType.IpAddress, "10.0.0.10"), entry));
        Assert.True(FilterService.Matches(Rule(FilterType.IpRange, "10.0.0.0/30"), entry));
        Assert.False(FilterService.Matches(Rule(FilterType.IpRange, "10.0.0.4/30"), entry));
        Assert.True(FilterService.Matches(Rule(FilterType.IpRange, "0.0.0.0/0"), entry));
        Assert.True(FilterService.Matches(Rule(FilterType.UserAgent, "chrome$"), entry));
        Assert.False(FilterService.Matches(Rule(FilterType.UserAgent, "chrome$", caseSensitive: true), entry));
        Assert.True(FilterService.Matches(Rule(FilterType.Url, "^/api/users"), entry));
        Assert.True(FilterService.Matches(Rule(FilterType.StatusCode, "5[0-9]{2}"), entry));
        Assert.False(FilterService.Matches(Rule(FilterType.StatusCode, "^4"), entry));
        Assert.True(FilterService.Matches(Rule(FilterType.Method, "post"), entry));
        Assert.True(FilterService.Matches(Rule(FilterType.ResponseSize, "2047"), entry));
        Assert.False(FilterService.Matches(Rule(FilterType.ResponseSize, "2048"), entry));
        Assert.False(FilterService.Matches(Rule(FilterType.Method, "post", FilterLogic.Exclude), entry));
        Assert.True(FilterService.Matches(Rule(FilterType.Url, "^/admin", FilterLogic.Exclude), entry));
    }

    [Fact]
    public void Matches_CombinesEnabledRulesWithAndOrNot()
    {
        var entry = new LogEntry { Ip = "10.0.0.1", Method = "GET" };
        var group = new FilterGroup
        {
            Rules =
            {
                Rule(FilterType.Method, "GET"),
                Rule(FilterType.IpAddress, "10.0.0.2"),
                new FilterRule { Type = FilterType.Method, Value = "PUT", Enabled = false }
            }
        };

        Assert.False(FilterService.Matches(group, entry));
        group.CombineLogic = CombineLogic.Or;
        Assert.True(FilterService.Matches(group, entry));
        group.CombineLogic = CombineLogic.Not;
        Assert.False(FilterService.Matches(group, entry));
        group.Rules.RemoveAt(0);
        Assert.True(FilterService.Matches(group, entry));
    }

    [Fact]
    public void Validators_AcceptOnlyWellFormedValues()
    {
        Assert.True(FilterService.ValidateRegex(@"^/api/.*"));
        Assert.False(FilterService.ValidateRegex("[a-"));
        Assert.False(FilterService.ValidateRegex(" "));
        Assert.True(FilterService.ValidateIpAddress("10.0.0.1"));
        Assert.True(FilterService.ValidateIpAddress("::1"));
        Assert.False(FilterService.ValidateIpAddress("300.1.1.1"));
        Assert.True(FilterService.ValidateCidr("192.168.1.0/24"));
        Assert.False(FilterService.ValidateCidr("192.168.1.0/33"));
        Assert.False(FilterService.ValidateCidr("192.168.1.0"));
        Assert.True(FilterService.ValidateCidr("::/64"));
    }
}
