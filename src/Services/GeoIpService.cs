/*
 * Resolves IP address strings to country, province, city and organisation through a MaxMind GeoIP2
 * City database, and rolls a batch of log entries up into per-location counts. The constructor
 * tries once to open the database and records success in a flag. Every lookup checks that flag and
 * goes to a coarse fallback when it is false, when the input is blank, when the address is absent
 * from the database or when the reader throws. AnalyzeGeoLocation calls GetGeoInfo once per
 * distinct IP and builds two views from those lookups: distinct-IP counts per location and request
 * counts per location, each with a top ten. Dispose releases the reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MaxMind.GeoIP2;
using MaxMind.GeoIP2.Exceptions;
using MaxMind.GeoIP2.Responses;
using Serilog;
using LogAnalyzer.Core.Models;
using System.IO;
using System.Net;

namespace LogAnalyzer.Core.Services
{
    /// <summary>
    /// IP 地理位置信息
    /// </summary>
    public class GeoInfo
    {
        /// <summary>
        /// Defaults to empty so a GeoInfo never holds null here; every GeoInfo the service builds
        /// sets all four fields explicitly.
        /// </summary>
        public string Country { get; set; } = string.Empty;
        public string Province { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string Isp { get; set; } = string.Empty;
    }

    /// <summary>
    /// GeoIP2 地理位置服务
    /// 负责初始化 GeoLite2 数据库，根据 IP 返回地理位置信息，以及聚合 IP 地理分布
    /// </summary>
    public class GeoIpService : IDisposable
    {
        /// <summary>
        /// Null when no database was found or opening it threw; GetGeoInfo checks it together with
        /// _isAvailable before any query.
        /// </summary>
        private DatabaseReader? _reader;
        /// <summary>
        /// Either the caller's path or the result of the search; an empty string means nothing was
        /// found.
        /// </summary>
        private readonly string _dbPath;
        /// <summary>
        /// Set only in the constructor and true only after the reader opened without throwing;
        /// AnalyzeGeoLocation reports it as HasGeoData.
        /// </summary>
        private bool _isAvailable = false;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="dbPath">GeoLite2-City.mmdb 数据库文件路径</param>
        public GeoIpService(string? dbPath = null)
        {
            // Only a null argument triggers the search; an empty string passed by the caller is
            // kept, fails the existence check below and so disables the database instead of
            // searching.
            _dbPath = dbPath ?? FindGeoIpDatabase();
            
            // A failure while opening, such as an unreadable file, leaves the service in fallback
            // mode instead of throwing out of the constructor.
            try
            {
                if (!string.IsNullOrEmpty(_dbPath) && File.Exists(_dbPath))
                {
                    _reader = new DatabaseReader(_dbPath);
                    _isAvailable = true;
                    Log.Information("GeoIP2 数据库已加载: {DbPath}", _dbPath);
                }
                else
                {
                    _isAvailable = false;
                    Log.Warning("未找到 GeoIP2 数据库，地理位置功能将使用简化模式");
                }
            }
            catch (Exception ex)
            {
                _isAvailable = false;
                Log.Error(ex, "加载 GeoIP2 数据库失败");
            }
        }

        /// <summary>
        /// 自动查找 GeoIP2 数据库路径
        /// 依次查找当前目录、data 子目录和程序目录
        /// </summary>
        private string FindGeoIpDatabase()
        {
            // Relative entries resolve against the current working directory, which can differ
            // from the executable's folder, so the last two entries anchor on the application base
            // directory. Order is priority: the first existing file wins, e.g. a GeoLite2 file in
            // the working directory beats one under data.
            var possiblePaths = new[]
            {
                // 当前工作目录
                "GeoLite2-City.mmdb",
                "GeoIP2-City.mmdb",
                // data 子目录
                "data/GeoLite2-City.mmdb",
                "data/GeoIP2-City.mmdb",
                // 绝对路径
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GeoLite2-City.mmdb"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "GeoLite2-City.mmdb")
            };

            foreach (var path in possiblePaths)
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }

            // The constructor treats this empty result as no database.
            return string.Empty;
        }

        /// <summary>
        /// 数据库是否可用
        /// </summary>
        public bool IsAvailable => _isAvailable;

        /// <summary>
        /// 根据 IP 地址获取地理位置信息
        /// 如果数据库不可用，使用简化映射
        /// </summary>
        /// <param name="ipAddress">IPv4 或 IPv6 地址</param>
        /// <returns>地理位置信息，无法解析时返回 null</returns>
        public GeoInfo? GetGeoInfo(string ipAddress)
        {
            // Blank input goes to the fallback, which returns an all-"未知" record rather than null.
            if (!_isAvailable || _reader == null || string.IsNullOrWhiteSpace(ipAddress))
            {
                return GetFallbackGeoInfo(ipAddress);
            }

            try
            {
                // Unparseable text yields null here, but when the database is unavailable the
                // fallback returns an all-"未知" record for the same input, so callers must handle
                // both outcomes.
                if (!IPAddress.TryParse(ipAddress, out var ip))
                {
                    return null;
                }

                // 私有 IP 地址直接返回
                if (IsPrivateIp(ip))
                {
                    return new GeoInfo
                    {
                        Country = "本地网络",
                        Province = "私有IP",
                        City = "私有IP",
                        Isp = "私有网络"
                    };
                }

                // City throws AddressNotFoundException for addresses not in the database; that
                // case drops to the fallback below.
                var response = _reader.City(ip);
                
                // Each name prefers the zh-CN localisation, then the default name, then the
                // literal "未知"; AnalyzeGeoLocation filters on that same literal, so changing it
                // here must be matched there.
                return new GeoInfo
                {
                    Country = response.Country.Names.TryGetValue("zh-CN", out var country) ? country : response.Country.Name ?? "未知",
                    Province = response.MostSpecificSubdivision.Names.TryGetValue("zh-CN", out var province) ? province : response.MostSpecificSubdivision.Name ?? "未知",
                    City = response.City.Names.TryGetValue("zh-CN", out var city) ? city : response.City.Name ?? "未知",
                    Isp = response.Traits.Organization ?? "未知"
                };
            }
            catch (AddressNotFoundException)
            {
                return GetFallbackGeoInfo(ipAddress);
            }
            catch (Exception ex)
            {
                // Other errors are logged per address and still produce a fallback record, so one
                // failed lookup does not stop a batch.
                Log.Warning(ex, "解析 IP 地理位置失败: {Ip}", ipAddress);
                return GetFallbackGeoInfo(ipAddress);
            }
        }

        /// <summary>
        /// 判断 IP 是否为私有 IP 地址
        /// </summary>
        private bool IsPrivateIp(IPAddress ip)
        {
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            // IPv6 环回、唯一本地和链路本地地址
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                return IPAddress.IsLoopback(ip) || ip.IsIPv6UniqueLocal || ip.IsIPv6LinkLocal;

            // Past the IPv6 branch the address is IPv4, so the array has exactly four bytes and
            // indexing [0] and [1] is in range.
            var bytes = ip.GetAddressBytes();
            
            // 10.0.0.0/8
            if (bytes[0] == 10) return true;
            
            // 172.16.0.0/12
            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;
            
            // 192.168.0.0/16
            if (bytes[0] == 192 && bytes[1] == 168) return true;
            
            // 127.0.0.0/8 环回地址
            if (bytes[0] == 127) return true;
            
            // Every IPv4 address outside the four ranges above counts as public.
            return false;
        }

        /// <summary>
        /// 简化地区映射（备用方案）
        /// 当数据库不可用时，使用简化的地理归属推断
        /// </summary>
        private GeoInfo GetFallbackGeoInfo(string ipAddress)
        {
            // Blank input, unparseable input and any exception all return a record with every
            // field "未知", never null; AnalyzeGeoLocation then drops such records because their
            // country is "未知".
            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                return new GeoInfo
                {
                    Country = "未知",
                    Province = "未知",
                    City = "未知",
                    Isp = "未知"
                };
            }

            try
            {
                if (!IPAddress.TryParse(ipAddress, out var ip))
                {
                    return new GeoInfo
                    {
                        Country = "未知",
                        Province = "未知",
                        City = "未知",
                        Isp = "未知"
                    };
                }

                var bytes = ip.GetAddressBytes();
                
                // 私有 IP
                if (IsPrivateIp(ip))
                {
                    return new GeoInfo
                    {
                        Country = "本地网络",
                        Province = "私有IP",
                        City = "私有IP",
                        Isp = "私有网络"
                    };
                }

                // 简化地区推断（仅作为备用）
                var firstOctet = bytes[0];
                
                // 中国 IP 段 (简化判断)
                if (firstOctet >= 1 && firstOctet <= 126)
                {
                    return new GeoInfo
                    {
                        Country = "中国",
                        Province = "未知",
                        City = "未知",
                        Isp = "未知"
                    };
                }

                return new GeoInfo
                {
                    Country = "其他",
                    Province = "未知",
                    City = "未知",
                    Isp = "未知"
                };
            }
            catch
            {
                return new GeoInfo
                {
                    Country = "未知",
                    Province = "未知",
                    City = "未知",
                    Isp = "未知"
                };
            }
        }

        /// <summary>
        /// 聚合 IP 地理分布
        /// 基于日志记录中的 IP 统计地理分布
        /// </summary>
        /// <param name="logs">日志条目列表</param>
        /// <returns>IP 地理分布统计</returns>
        public GeoLocationData AnalyzeGeoLocation(List<LogEntry> logs)
        {
            // HasGeoData reflects only whether the database opened; fallback results still
            // populate the distributions below.
            var result = new GeoLocationData
            {
                HasGeoData = _isAvailable
            };

            // Null or empty input returns the result with only HasGeoData set.
            if (logs == null || logs.Count == 0)
            {
                return result;
            }

            // 去重 IP
            var uniqueIps = logs
                .Select(l => l.Ip)
                .Where(ip => !string.IsNullOrWhiteSpace(ip))
                .Distinct()
                .ToList();

            // Distinct compares the IP strings ordinally, so one address written two different
            // ways counts as two IPs.
            result.TotalUniqueIps = uniqueIps.Count;

            // 解析 IP 地理位置
            var ipGeoMap = new Dictionary<string, GeoInfo>();
            // Uses the same blank filter as uniqueIps, so every IP that reaches ipGeoMap has an
            // entry here and the TryGetValue calls below always find it.
            var ipRequestMap = logs
                .Where(l => !string.IsNullOrWhiteSpace(l.Ip))
                .GroupBy(l => l.Ip)
                .ToDictionary(g => g.Key, g => g.Count());

            // Null results and records whose country is "未知" stay out of ipGeoMap, so they affect
            // neither the distributions nor the geolocated count.
            int geolocatedCount = 0;
            foreach (var ip in uniqueIps)
            {
                var geoInfo = GetGeoInfo(ip);
                if (geoInfo != null && geoInfo.Country != "未知")
                {
                    ipGeoMap[ip] = geoInfo;
                    geolocatedCount++;
                }
            }

            result.IpsGeolocated = geolocatedCount;
            // Percentage of distinct IPs located, e.g. 3 of 4 gives 75.0; the zero guard matters
            // when every log IP is blank, which the earlier empty-list return does not catch.
            result.GeolocatedPercentage = result.TotalUniqueIps > 0 
                ? (double)geolocatedCount / result.TotalUniqueIps * 100 
                : 0;

            // 聚合国家分布
            var countryDistribution = ipGeoMap
                .GroupBy(x => x.Value.Country)
                .ToDictionary(g => g.Key, g => g.Count());

            // These values count distinct IPs, not requests; the request-weighted counterparts are
            // built further down.
            result.CountryDistribution = countryDistribution;

            // 聚合省份分布
            var provinceDistribution = ipGeoMap
                .Where(x => x.Value.Province != "未知" && x.Value.Province != "私有IP")
                .GroupBy(x => x.Value.Province)
                .ToDictionary(g => g.Key, g => g.Count());

            // Excludes the placeholders "未知" and "私有IP", so private-network IPs appear in the
            // country counts under "本地网络" but not here.
            result.ProvinceDistribution = provinceDistribution;

            // 聚合城市分布
            var cityDistribution = ipGeoMap
                .Where(x => x.Value.City != "未知" && x.Value.City != "私有IP")
                .GroupBy(x => x.Value.City + ", " + x.Value.Province)
                .ToDictionary(g => g.Key, g => g.Count());

            // Keys take the form "City, Province", so same-named cities in different provinces
            // stay separate, e.g. two IPs in city X of province P give one entry "X, P" with count
            // 2.
            result.CityDistribution = cityDistribution;

            // 聚合 ISP/运营商分布
            var ispDistribution = ipGeoMap
                .Where(x => x.Value.Isp != "未知")
                .GroupBy(x => x.Value.Isp)
                .ToDictionary(g => g.Key, g => g.Count());

            // Excludes only "未知"; private IPs are counted here under "私有网络".
            result.IspDistribution = ispDistribution;

            // 生成 Top 10 国家
            result.TopCountries = countryDistribution
                .OrderByDescending(x => x.Value)
                .Take(10)
                .Select(x => new TopCountry { Country = x.Key, Count = x.Value })
                .ToList();

            // 生成 Top 10 省份
            result.TopProvinces = provinceDistribution
                .OrderByDescending(x => x.Value)
                .Take(10)
                .Select(x => new TopProvince { Province = x.Key, Count = x.Value })
                .ToList();

            // 生成 Top 10 城市
            result.TopCities = cityDistribution
                .OrderByDescending(x => x.Value)
                .Take(10)
                .Select(x => new TopCity { City = x.Key, Count = x.Value })
                .ToList();

            // 生成 Top 10 ISP
            result.TopIsps = ispDistribution
                .OrderByDescending(x => x.Value)
                .Take(10)
                .Select(x => new TopIsp { Isp = x.Key, Count = x.Value })
                .ToList();

            // 按请求量聚合 IpGeoDistribution
            var ipGeoDistribution = new IpGeoDistribution();
            
            // 计算每个国家的请求量（累加 IP 的请求数）
            var countryRequests = new Dictionary<string, int>();
            // Sums each located IP's request count into its country, e.g. two IPs from one country
            // with 5 and 3 requests give 8, whereas CountryDistribution gives 2 for the same data.
            foreach (var item in ipGeoMap)
            {
                var ip = item.Key;
                var geoInfo = item.Value;
                if (ipRequestMap.TryGetValue(ip, out var requestCount))
                {
                    if (countryRequests.ContainsKey(geoInfo.Country))
                    {
                        countryRequests[geoInfo.Country] += requestCount;
                    }
                    else
                    {
                        countryRequests[geoInfo.Country] = requestCount;
                    }
                }
            }
            ipGeoDistribution.Countries = countryRequests;
            ipGeoDistribution.TopCountries = countryRequests
                .OrderByDescending(x => x.Value)
                .Take(10)
                .Select(x => new CountryRequestStat { Country = x.Key, Requests = x.Value })
                .ToList();

            // 计算每个省份的请求量
            var provinceRequests = new Dictionary<string, int>();
            // Same exclusions as ProvinceDistribution, so both province views cover the same set
            // of IPs.
            foreach (var item in ipGeoMap.Where(x => x.Value.Province != "未知" && x.Value.Province != "私有IP"))
            {
                var ip = item.Key;
                var geoInfo = item.Value;
                if (ipRequestMap.TryGetValue(ip, out var requestCount))
                {
                    if (provinceRequests.ContainsKey(geoInfo.Province))
                    {
                        provinceRequests[geoInfo.Province] += requestCount;
                    }
                    else
                    {
                        provinceRequests[geoInfo.Province] = requestCount;
                    }
                }
            }
            ipGeoDistribution.Provinces = provinceRequests;
            ipGeoDistribution.TopProvinces = provinceRequests
                .OrderByDescending(x => x.Value)
                .Take(10)
                .Select(x => new ProvinceRequestStat { Province = x.Key, Requests = x.Value })
                .ToList();

            // 计算每个城市的请求量
            var cityRequests = new Dictionary<string, int>();
            foreach (var item in ipGeoMap.Where(x => x.Value.City != "未知" && x.Value.City != "私有IP"))
            {
                var ip = item.Key;
                var geoInfo = item.Value;
                // Built exactly like the distinct-IP city key so the two city views line up key
                // for key.
                var cityKey = geoInfo.City + ", " + geoInfo.Province;
                if (ipRequestMap.TryGetValue(ip, out var requestCount))
                {
                    if (cityRequests.ContainsKey(cityKey))
                    {
                        cityRequests[cityKey] += requestCount;
                    }
                    else
                    {
                        cityRequests[cityKey] = requestCount;
                    }
                }
            }
            ipGeoDistribution.Cities = cityRequests;
            ipGeoDistribution.TopCities = cityRequests
                .OrderByDescending(x => x.Value)
                .Take(10)
                .Select(x => new CityRequestStat { City = x.Key, Requests = x.Value })
                .ToList();

            // 计算每个运营商的请求量
            var ispRequests = new Dictionary<string, int>();
            // Same filter as IspDistribution, so private IPs are summed under "私有网络".
            foreach (var item in ipGeoMap.Where(x => x.Value.Isp != "未知"))
            {
                var ip = item.Key;
                var geoInfo = item.Value;
                if (ipRequestMap.TryGetValue(ip, out var requestCount))
                {
                    if (ispRequests.ContainsKey(geoInfo.Isp))
                    {
                        ispRequests[geoInfo.Isp] += requestCount;
                    }
                    else
                    {
                        ispRequests[geoInfo.Isp] = requestCount;
                    }
                }
            }
            ipGeoDistribution.Isps = ispRequests;
            ipGeoDistribution.TopIsps = ispRequests
                .OrderByDescending(x => x.Value)
                .Take(10)
                .Select(x => new IspRequestStat { Isp = x.Key, Requests = x.Value })
                .ToList();

            result.IpGeoDistribution = ipGeoDistribution;

            return result;
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Null-conditional because the reader stays null when no database was opened.
            _reader?.Dispose();
        }
    }
}
