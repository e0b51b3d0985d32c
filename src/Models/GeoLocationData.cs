/*
 * Geolocation section of an analysis result, counted two ways. The top-level dictionaries count
 * distinct IPs per country, province, city and ISP, while IpGeoDistribution counts requests for
 * the same kinds of names. HasGeoData tells readers whether the GeoIP2 lookup was available at
 * all.
 */
namespace LogAnalyzer.Core.Models;

/// <summary>
/// 地理位置分析数据
/// </summary>
public class GeoLocationData
{
    /// <summary>
    /// GeoIP2 数据库是否可用
    /// </summary>
    public bool HasGeoData { get; set; }
    public int TotalUniqueIps { get; set; }
    public int IpsGeolocated { get; set; }
    public double GeolocatedPercentage { get; set; }

    /// <summary>
    /// 各分布均为名称到 IP 数
    /// </summary>
    public Dictionary<string, int> CountryDistribution { get; set; } = new();
    public Dictionary<string, int> ProvinceDistribution { get; set; } = new();
    public Dictionary<string, int> CityDistribution { get; set; } = new();
    public Dictionary<string, int> IspDistribution { get; set; } = new();

    public List<TopCountry> TopCountries { get; set; } = new();
    public List<TopProvince> TopProvinces { get; set; } = new();
    public List<TopCity> TopCities { get; set; } = new();
    public List<TopIsp> TopIsps { get; set; } = new();

    /// <summary>
    /// 按请求量统计的地理分布
    /// </summary>
    public IpGeoDistribution IpGeoDistribution { get; set; } = new();
}

public class TopCountry
{
    public string Country { get; set; } = string.Empty;
    public int Count { get; set; }
}

public class TopProvince
{
    public string Province { get; set; } = string.Empty;
    public int Count { get; set; }
}

public class TopCity
{
    public string City { get; set; } = string.Empty;
    public int Count { get; set; }
}

public class TopIsp
{
    public string Isp { get; set; } = string.Empty;
    public int Count { get; set; }
}

/// <summary>
/// 按请求量统计的地理分布，各字典为名称到请求数
/// </summary>
public class IpGeoDistribution
{
    /// <summary>
    /// Uses the same kinds of names as the IP-count dictionaries, but each value is a request
    /// count. One busy IP therefore raises these values by its number of requests while adding only
    /// one to the IP counts.
    /// </summary>
    public Dictionary<string, int> Countries { get; set; } = new();
    public Dictionary<string, int> Provinces { get; set; } = new();
    public Dictionary<string, int> Cities { get; set; } = new();
    public Dictionary<string, int> Isps { get; set; } = new();

    public List<CountryRequestStat> TopCountries { get; set; } = new();
    public List<ProvinceRequestStat> TopProvinces { get; set; } = new();
    public List<CityRequestStat> TopCities { get; set; } = new();
    public List<IspRequestStat> TopIsps { get; set; } = new();
}

public class CountryRequestStat
{
    public string Country { get; set; } = string.Empty;
    public int Requests { get; set; }
}

public class ProvinceRequestStat
{
    public string Province { get; set; } = string.Empty;
    public int Requests { get; set; }
}

public class CityRequestStat
{
    public string City { get; set; } = string.Empty;
    public int Requests { get; set; }
}

public class IspRequestStat
{
    public string Isp { get; set; } = string.Empty;
    public int Requests { get; set; }
}
