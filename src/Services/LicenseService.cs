/*
 * Reports a program start to a license endpoint and turns the reply into license details. The
 * constructor fixes the endpoint, key, version, install path and install time, and builds one
 * HttpClient. ReportStartupAsync then runs the collector methods. These read WMI, the environment,
 * DNS and a public IP lookup service, and their four dictionaries are nested into one JSON body.
 * That body is posted, and the reply's code, message and data fields are read by hand. The call
 * either returns a LicenseResponse or throws a LicenseValidationException or a wrapped exception.
 * Each hardware probe catches its own errors and returns a placeholder, so a failed probe changes
 * the reported values instead of ending the call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Directory = System.IO.Directory;
using NetworkInterface = System.Net.NetworkInformation.NetworkInterface;
using NetworkInterfaceType = System.Net.NetworkInformation.NetworkInterfaceType;
using OperationalStatus = System.Net.NetworkInformation.OperationalStatus;
using AddressFamily = System.Net.Sockets.AddressFamily;
using ManagementObject = System.Management.ManagementObject;
using ManagementObjectSearcher = System.Management.ManagementObjectSearcher;
using Path = System.IO.Path;
using FileInfo = System.IO.FileInfo;
using File = System.IO.File;
using SearchOption = System.IO.SearchOption;
using ArgumentException = System.ArgumentException;
using FileNotFoundException = System.IO.FileNotFoundException;
using DirectoryNotFoundException = System.IO.DirectoryNotFoundException;
using IOException = System.IO.IOException;

namespace LogAnalyzer.Core.Services
{
    public class LicenseService
    {
        private readonly string _apiUrl;
        private readonly string _licenseKey;
        private readonly string _softwareVersion;
        private readonly string _installPath;
        /// <summary>
        /// Kept as an already formatted string and sent unchanged in the software section of every
        /// report.
        /// </summary>
        private readonly string _installTime;
        /// <summary>
        /// Shared by the public IP lookup and the license post, so both requests share the same 10
        /// second timeout set in the constructor.
        /// </summary>
        private readonly HttpClient _httpClient;

        /// <summary>
        /// 授权服务构造函数
        /// </summary>
        /// <param name="apiUrl">授权验证接口地址</param>
        /// <param name="licenseKey">授权密钥</param>
        /// <param name="softwareVersion">当前软件版本</param>
        /// <param name="installPath">软件安装路径（默认自动获取）</param>
        /// <param name="installTime">软件安装时间（默认使用当前时间）</param>
        public LicenseService(string apiUrl, string licenseKey, string softwareVersion,
                             string? installPath = null, string? installTime = null)
        {
            _apiUrl = apiUrl;
            _licenseKey = licenseKey;
            _softwareVersion = softwareVersion;
            // When no path is given, the application's base directory is used, which is the folder
            // the running program was loaded from.
            _installPath = installPath ?? AppDomain.CurrentDomain.BaseDirectory;
            // The default is the moment this service is built, not a stored install date, so each
            // new instance reports a new time unless the caller passes one.
            _installTime = installTime ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        }

        #region 设备信息收集方法

        /// <summary>
        /// 获取物理网卡MAC地址（兼容Windows）
        /// </summary>
        private string GetMacAddress()
        {
            try
            {
                // Takes the first interface, in the order the system lists them, that is up and
                // not loopback; nothing here checks whether it is a physical card.
                var networkInterface = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(nic => nic.OperationalStatus == OperationalStatus.Up &&
                                          nic.NetworkInterfaceType != NetworkInterfaceType.Loopback);
                // An interface whose address is empty leaves this string empty, which the next
                // step maps to the all-zero placeholder.
                var macAddress = networkInterface?.GetPhysicalAddress().ToString();
                // Splits the bare hex string into two-character pairs joined by colons, e.g.
                // "AABBCCDDEEFF" has length 12, giving 6 pairs and "AA:BB:CC:DD:EE:FF".
                return string.IsNullOrEmpty(macAddress) ? "00:00:00:00:00:00" :
                       string.Join(":", Enumerable.Range(0, macAddress.Length / 2)
                           .Select(i => macAddress.Substring(i * 2, 2)));
            }
            catch
            {
                return "00:00:00:00:00:00";
            }
        }

        /// <summary>
        /// 获取CPU型号
        /// </summary>
        private string GetCpuInfo()
        {
            try
            {
                // WMI query; only the first processor returned is used, so a multi-socket machine
                // reports one name.
                using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor"))
                {
                    var cpu = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
                    return cpu?["Name"]?.ToString() ?? "Unknown CPU";
                }
            }
            catch
            {
                // If WMI throws, the environment variable is tried before the fixed text, so the
                // reported CPU string can differ between the two paths on the same machine.
                return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Unknown CPU";
            }
        }

        /// <summary>
        /// 获取CPU核心数
        /// </summary>
        private int GetCpuCores()
        {
            return Environment.ProcessorCount;
        }

        /// <summary>
        /// 获取物理内存大小(GB)
        /// </summary>
        private double GetMemoryTotal()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                {
                    var memory = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
                    if (memory?["TotalPhysicalMemory"] != null)
                    {
                        // Converts bytes to GB rounded to two places, e.g. 17179869184 bytes
                        // divided by 1073741824 gives 16.0.
                        return Math.Round(Convert.ToUInt64(memory["TotalPhysicalMemory"]) / (1024.0 * 1024 * 1024), 2);
                    }
                    // A missing property yields 0, the same value as a failed query, so the server
                    // cannot tell the two apart.
                    return 0;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 获取磁盘序列号
        /// </summary>
        private string GetDiskSerial()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive"))
                {
                    var disk = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
                    // Only the first drive WMI returns is read; Trim strips whitespace around the
                    // reported serial, and a null serial becomes "N/A".
                    return disk?["SerialNumber"]?.ToString()?.Trim() ?? "N/A";
                }
            }
            catch
            {
                return "N/A";
            }
        }

        /// <summary>
        /// 获取主板序列号
        /// </summary>
        private string GetMotherboardSerial()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    var board = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
                    return board?["SerialNumber"]?.ToString()?.Trim() ?? "N/A";
                }
            }
            catch
            {
                return "N/A";
            }
        }

        /// <summary>
        /// 生成设备唯一标识(SHA256(MAC|CPU|Disk|MB))
        /// </summary>
        private string GenerateDeviceId()
        {
            // The four parts are joined with "|" in this fixed order; changing the order, the
            // separator or any probe's placeholder changes every device id.
            var mac = GetMacAddress();
            var cpu = GetCpuInfo();
            var disk = GetDiskSerial();
            var mb = GetMotherboardSerial();

            var rawId = $"{mac}|{cpu}|{disk}|{mb}";
            using (var sha256 = SHA256.Create())
            {
                var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawId));
                // SHA-256 gives 32 bytes, which become 64 lowercase hex characters once
                // BitConverter's dashes are removed.
                return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// 获取本地IP地址
        /// </summary>
        private string GetLocalIp()
        {
            try
            {
                // Resolves this machine's own host name and takes the first IPv4 entry; IPv6-only
                // results fall through to the loopback text.
                var host = Dns.GetHostEntry(Dns.GetHostName());
                var ipv4 = host.AddressList.FirstOrDefault(addr => addr.AddressFamily == AddressFamily.InterNetwork);
                return ipv4?.ToString() ?? "127.0.0.1";
            }
            catch
            {
                return "127.0.0.1";
            }
        }

        /// <summary>
        /// 获取公网IP地址
        /// </summary>
        private async Task<string?> GetPublicIpAsync()
        {
            try
            {
                // Expects a JSON object with an "ip" field; a missing field makes the indexer
                // throw, which the catch turns into null.
                var response = await _httpClient.GetStringAsync("https://api.ipify.org?format=json");
                var result = JsonConvert.DeserializeObject<Dictionary<string, string>>(response);
                return result?["ip"];
            }
            catch
            {
                // Null is kept in the runtime dictionary and serialized as a JSON null for
                // public_ip, so the report still goes out when this lookup fails.
                return null;
            }
        }

        #endregion

        #region 上报数据收集方法

        /// <summary>
        /// 收集设备信息
        /// </summary>
        private Dictionary<string, object> CollectDeviceInfo()
        {
            // The MAC, CPU, disk and motherboard probes run here and again inside
            // GenerateDeviceId, so each WMI query runs twice per report.
            return new Dictionary<string, object>
            {
                { "device_id", GenerateDeviceId() },
                { "device_name", Environment.MachineName },
                { "mac_address", GetMacAddress() },
                { "cpu_info", GetCpuInfo() },
                { "cpu_cores", GetCpuCores() },
                { "memory_total", GetMemoryTotal() },
                { "disk_serial", GetDiskSerial() },
                { "motherboard_serial", GetMotherboardSerial() }
            };
        }

        /// <summary>
        /// 收集操作系统信息
        /// </summary>
        private Dictionary<string, object> CollectOsInfo()
        {
            return new Dictionary<string, object>
            {
                { "os_name", "Windows" },
                { "os_version", Environment.OSVersion.Version.ToString() },
                { "os_release", Environment.OSVersion.VersionString },
                { "os_architecture", Environment.Is64BitOperatingSystem ? "x64" : "x86" },
                { "os_language", CultureInfo.CurrentCulture.Name },
                { "hostname", Environment.MachineName },
                { "platform", Environment.OSVersion.Platform.ToString() }
            };
        }

        /// <summary>
        /// 收集软件信息
        /// </summary>
        /// <param name="isFirstRun">是否首次运行</param>
        /// <param name="startupMode">启动模式 (normal, silent, command)</param>
        private Dictionary<string, object> CollectSoftwareInfo(
            bool isFirstRun = false, string startupMode = "normal")
        {
            return new Dictionary<string, object>
            {
                { "version", _softwareVersion },
                { "install_path", _installPath },
                { "install_time", _installTime },
                { "is_first_run", isFirstRun },
                { "startup_mode", startupMode },
                { "build_number", "001" },
                { "dotnet_version", Environment.Version.ToString() }
            };
        }

        /// <summary>
        /// 收集运行环境数据
        /// </summary>
        private async Task<Dictionary<string, object>> CollectRuntimeInfoAsync(string[]? startupArgs = null)
        {
            return new Dictionary<string, object>
            {
                { "startup_time", DateTime.Now.ToString("o") },
                { "current_user", Environment.UserName },
                { "process_id", Environment.ProcessId },
                { "startup_args", startupArgs ?? Environment.GetCommandLineArgs() },
                { "local_ip", GetLocalIp() },
                { "public_ip", await GetPublicIpAsync() },
                { "working_directory", Environment.CurrentDirectory }
            };
        }

        #endregion

        #region 上报请求方法

        /// <summary>
        /// 验证授权
        /// </summary>
        /// <param name="isFirstRun">是否首次运行</param>
        /// <param name="startupMode">启动模式</param>
        /// <param name="startupArgs">命令行参数</param>
        public async Task<LicenseResponse> ReportStartupAsync(
            bool isFirstRun = false,
            string startupMode = "normal",
            string[]? startupArgs = null)
        {
            try
            {
                var apiKey = _licenseKey;
                var deviceInfo = CollectDeviceInfo();
                var osInfo = CollectOsInfo();
                var softwareInfo = CollectSoftwareInfo(isFirstRun, startupMode);
                var runtimeInfo = await CollectRuntimeInfoAsync(startupArgs);

                // Anonymous property names become JSON keys as written, so renaming the local
                // variables deviceInfo, osInfo, softwareInfo or runtimeInfo changes the keys the
                // server receives.
                var reportData = new
                {
                    api_key = apiKey,
                    soft = "web_log_analysis120",
                    deviceInfo,
                    osInfo,
                    softwareInfo,
                    runtimeInfo
                };

                var jsonContent = JsonConvert.SerializeObject(reportData, Formatting.Indented);
                // Every occurrence of the key in the JSON text is replaced by "***" for the debug
                // log only; the unmasked JSON is what gets posted.
                var logContent = string.IsNullOrEmpty(apiKey) ? jsonContent : jsonContent.Replace(apiKey, "***");
                Log.Debug("授权验证请求数据: {Json}", logContent);
                var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(_apiUrl, content);
                var responseContent = await response.Content.ReadAsStringAsync();

                Log.Information("授权验证响应原始数据: {Response}", responseContent);
                // The body is parsed whatever the HTTP status; a non-JSON body throws here and
                // reaches the general catch below.
                var responseJObject = JObject.Parse(responseContent);
                var apiResponse = new ApiResponse
                {
                    Code = responseJObject["code"]?.ToObject<int>() ?? 0,
                    Message = responseJObject["message"]?.ToObject<string>() ?? string.Empty
                };

                var dataToken = responseJObject["data"];
                // Only an object is mapped to LicenseResponse; an array, a missing field or any
                // other token type leaves Data null.
                if (dataToken?.Type == JTokenType.Object)
                {
                    apiResponse.Data = dataToken.ToObject<LicenseResponse>();
                }
                else if (dataToken?.Type == JTokenType.Array)
                {
                    apiResponse.Data = null;
                }

                // Both checks must pass, e.g. HTTP 500 with a body code of 200 still goes to the
                // failure path.
                if (response.IsSuccessStatusCode && apiResponse?.Code == 200)
                {
                    Log.Information("授权验证成功: {Message}", apiResponse.Message);
                    // Success with no usable data still returns a response, marked "unknown" with
                    // zero limits, so callers never get null here.
                    return apiResponse.Data ?? new LicenseResponse
                    {
                        LicenseStatus = "unknown",
                        DeviceLimit = 0,
                        DeviceCount = 0,
                        ExpireTime = "N/A"
                    };
                }

                var errorMsg = $"授权验证失败: {apiResponse?.Message ?? "未知错误"}";
                Log.Warning(errorMsg);
                // Thrown inside the try, so the general catch logs it once more and rethrows it
                // with its type kept.
                throw new LicenseValidationException(errorMsg, apiResponse?.Data);
            }
            catch (HttpRequestException ex)
            {
                Log.Error(ex, "授权验证网络请求失败");
                // Callers see a plain Exception with a prefixed message; the original
                // HttpRequestException stays in InnerException.
                throw new Exception("网络请求失败: " + ex.Message, ex);
            }
            catch (TaskCanceledException ex)
            {
                Log.Error(ex, "授权验证请求超时");
                // HttpClient reports its 10 second timeout as a TaskCanceledException, so a slow
                // server ends here.
                throw new Exception("请求超时", ex);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "授权验证失败");
                // A bare throw keeps the original exception type and stack trace, including
                // LicenseValidationException and JSON parse errors.
                throw;
            }
        }

        #endregion

        #region 授权验证响应

        /// <summary>
        /// 授权验证请求返回的结构
        /// </summary>
        private class ApiResponse
        {
            /// <summary>
            /// Filled by hand from the parsed JObject in ReportStartupAsync; 200 is the only value
            /// treated as success.
            /// </summary>
            [JsonProperty("code")]
            public int Code { get; set; }

            /// <summary>
            /// Null whenever the reply's data field is absent, an array or another non-object
            /// token.
            /// </summary>
            [JsonProperty("data")]
            public LicenseResponse? Data { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; } = string.Empty;
        }

        #endregion
    }
    /// <summary>
    /// 自定义授权异常，携带授权数据
    /// </summary>
    public class LicenseValidationException : Exception
    {
        /// <summary>
        /// Holds the data parsed from the failed reply, or null when that reply carried none.
        /// </summary>
        public LicenseResponse? ResponseData { get; }

        public LicenseValidationException(string message, LicenseResponse? responseData = null)
            : base(message)
        {
            ResponseData = responseData;
        }

        public LicenseValidationException(string message, Exception innerException, LicenseResponse? responseData = null)
            : base(message, innerException)
        {
            ResponseData = responseData;
        }
    }

    public class LicenseResponse
    {
        /// <summary>
        /// The numeric fields are nullable, so an absent JSON field stays null; the accessor
        /// methods below map null to 0 or false.
        /// </summary>
        [JsonProperty("device_limit")]
        public int? DeviceLimit { get; set; }

        [JsonProperty("device_count")]
        public int? DeviceCount { get; set; }

        [JsonProperty("allow_unactivated")]
        public int? AllowUnactivated { get; set; }

        [JsonProperty("allow_offline")]
        public int? AllowOffline { get; set; }

        [JsonProperty("license_status")]
public string LicenseStatus { get; set; } = string.Empty;

[JsonProperty("expire_time")]
public string ExpireTime { get; set; } = string.Empty;

/// <summary>
/// Null reads as 0, e.g. a reply without device_limit gives a limit of 0.
/// </summary>
public int GetDeviceLimit() => DeviceLimit ?? 0;
public int GetDeviceCount() => DeviceCount ?? 0;
/// <summary>
/// Only exactly 1 counts as allowed, e.g. null, 0 or 2 all give false; the same rule holds for
/// offline use below.
/// </summary>
public bool IsAllowUnactivated() => (AllowUnactivated ?? 0) == 1;
public bool IsAllowOffline() => (AllowOffline ?? 0) == 1;

    }
}
