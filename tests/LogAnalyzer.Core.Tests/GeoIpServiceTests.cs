using LogAnalyzer.Core.Models;
using LogAnalyzer.Core.Services;

namespace LogAnalyzer.Core.Tests;

public class GeoIpServiceTests
{
    [Fact]
    public void AnalyzeGeoLocation_WithoutDatabase_UsesSimplifiedMapping()
    {
        var logs = new[] { "192.168.1.10", "8.8.8.8", "8.8.8.8", "200.1.1.1", "", "not-an-ip" }
            .Select(ip => new LogEntry { Ip = ip }).ToList();
        using var service = new GeoIpService(null);

        var geo = service.AnalyzeGeoLocation(logs);

        Assert.False(geo.HasGeoData);
        Assert.Equal(4, geo.TotalUniqueIps);
        Assert.Equal(3, geo.IpsGeolocated);
        Assert.Equal(75.0, geo.GeolocatedPercentage);
        Assert.Equal(new[] { "中国", "其他", "本地网络" }, geo.TopCountries.Select(c => c.Country).Order());
        Assert.All(geo.TopCountries, c => Assert.Equal(1, c.Count));
        Assert.Equal(new Dictionary<string, int> { ["中国"] = 2, ["本地网络"] = 1, ["其他"] = 1 }, geo.IpGeoDistribution.Countries);
        Assert.Equal(("中国", 2), (geo.IpGeoDistribution.TopCountries[0].Country, geo.IpGeoDistribution.TopCountries[0].Requests));
        Assert.Empty(geo.TopProvinces);
    }

    [Fact]
    public void ExplicitMissingDatabase_StaysUnavailableAndFallsBack()
    {
        using var service = new GeoIpService(Path.Combine(Path.GetTempPath(), "missing-GeoLite2-City.mmdb"));

        Assert.False(service.IsAvailable);
        Assert.Equal("中国", service.GetGeoInfo("8.8.8.8")?.Country);
        Assert.Equal("本地网络", service.GetGeoInfo("10.0.0.1")?.Country);
        Assert.Equal("未知", service.GetGeoInfo("not-an-ip")?.Country);
    }
}
