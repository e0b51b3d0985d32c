/*
 * Stores user-defined log filter groups as JSON under the user's application-data folder, and
 * evaluates filter groups against log entries. The constructor fixes the file path, creates the
 * folder and loads saved templates into an in-memory list. SaveTemplate and DeleteTemplate change
 * that list and then rewrite the whole file. GetAllTemplates puts the built-in QuickFilters groups
 * ahead of the saved ones. The same FilterGroup can either be flattened into a dictionary of
 * Python script arguments or matched directly against a LogEntry with the static Matches
 * overloads, which share the rule semantics of include/exclude and And/Or/Not combination.
 */
using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using LogAnalyzer.Core.Models;
using Serilog;

namespace LogAnalyzer.Core.Services
{
    /// <summary>
    /// 日志过滤服务
    /// </summary>
    public class FilterService
    {
        /// <summary>
        /// Resolves to ApplicationData/WebsiteLogAnalyzer/Filters for the current user.
        /// </summary>
        private readonly string _filterDirectory;
        private readonly string _templatesFile;
        /// <summary>
        /// Holds only user-saved groups. Built-in groups are never stored here; they are fetched
        /// from QuickFilters on each GetAllTemplates call.
        /// </summary>
        private List<FilterGroup> _savedTemplates;

        public FilterService()
        {
            _filterDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WebsiteLogAnalyzer",
                "Filters");
            _templatesFile = Path.Combine(_filterDirectory, "templates.json");
            _savedTemplates = new List<FilterGroup>();

            // The directory must exist before LoadTemplates runs and before SaveTemplates can
            // write the file.
            EnsureDirectoryExists();
            LoadTemplates();
        }

        /// <summary>
        /// 确保目录存在
        /// </summary>
        private void EnsureDirectoryExists()
        {
            if (!Directory.Exists(_filterDirectory))
            {
                Directory.CreateDirectory(_filterDirectory);
                Log.Information($"创建过滤器目录: {_filterDirectory}");
            }
        }

        /// <summary>
        /// 加载已保存的过滤器模板
        /// </summary>
        public void LoadTemplates()
        {
            try
            {
                if (File.Exists(_templatesFile))
                {
                    var json = File.ReadAllText(_templatesFile);
                    // A file holding the JSON literal null deserializes to null, which becomes an
                    // empty list.
                    _savedTemplates = JsonSerializer.Deserialize<List<FilterGroup>>(json) ?? new List<FilterGroup>();
                    Log.Information($"加载了 {_savedTemplates.Count} 个过滤器模板");
                }
                else
                {
                    _savedTemplates = new List<FilterGroup>();
                    Log.Information("未找到已保存的过滤器模板");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "加载过滤器模板失败");
                // A corrupt or unreadable file is logged and replaced by an empty list, and no
                // exception is thrown. The next save will overwrite the file with only the
                // templates in memory.
                _savedTemplates = new List<FilterGroup>();
            }
        }

        /// <summary>
        /// 保存过滤器模板
        /// </summary>
        public void SaveTemplates()
        {
            try
            {
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };
                var json = JsonSerializer.Serialize(_savedTemplates, options);
                File.WriteAllText(_templatesFile, json);
                Log.Information($"保存了 {_savedTemplates.Count} 个过滤器模板");
            }
            catch (Exception ex)
            {
                // The in-memory list still holds the change; the caller is told the write failed.
                Log.Error(ex, "保存过滤器模板失败");
                throw;
            }
        }

        /// <summary>
        /// 获取所有过滤器模板
        /// </summary>
        public List<FilterGroup> GetAllTemplates()
        {
            // A new list is built each time, with built-ins first. Names are not de-duplicated, so
            // a saved template can share a name with a built-in.
            var allTemplates = new List<FilterGroup>();
            allTemplates.AddRange(QuickFilters.GetAllBuiltIn());
            allTemplates.AddRange(_savedTemplates);
            return allTemplates;
        }

        /// <summary>
        /// 保存过滤器模板
        /// </summary>
        public void SaveTemplate(FilterGroup filter)
        {
            // Built-in groups are refused with a warning and no exception, and nothing is written.
            if (filter.IsBuiltIn)
            {
                Log.Warning("不能修改内置模板");
                return;
            }

            // 查找是否已存在同名模板
            var existing = _savedTemplates.FirstOrDefault(f => f.Name == filter.Name);
            if (existing != null)
            {
                // Only the first same-name entry is removed. The replacement is appended, so an
                // updated template moves to the end of the list.
                _savedTemplates.Remove(existing);
            }

            _savedTemplates.Add(filter);
            // The list is already changed when the file is written. If the write throws, memory
            // and disk differ until the next successful save.
            SaveTemplates();
            Log.Information($"保存过滤器模板: {filter.Name}");
        }

        /// <summary>
        /// 删除过滤器模板
        /// </summary>
        public void DeleteTemplate(string name)
        {
            // Only saved templates are searched. A name that matches nothing, including a
            // built-in's name, is silently ignored.
            var template = _savedTemplates.FirstOrDefault(f => f.Name == name);
            if (template != null)
            {
                if (template.IsBuiltIn)
                {
                    Log.Warning("不能删除内置模板");
                    return;
                }
                _savedTemplates.Remove(template);
                SaveTemplates();
                Log.Information($"删除过滤器模板: {name}");
            }
        }

        /// <summary>
        /// 将过滤器条件转换为Python脚本参数
        /// </summary>
        public Dictionary<string, object> ConvertToPythonArgs(FilterGroup filterGroup)
        {
            var args = new Dictionary<string, object>();

            // A disabled group or one with no rules returns an empty dictionary, without even a
            // combine_logic key.
            if (!filterGroup.Enabled || filterGroup.Rules.Count == 0)
            {
                return args;
            }

            // 按类型分组
            var rulesByType = filterGroup.Rules
                .Where(r => r.Enabled)
                .GroupBy(r => r.Type == FilterType.IpRange ? FilterType.IpAddress : r.Type);

            foreach (var group in rulesByType)
            {
                var filterType = group.Key;

                // Each key holds a list of value/logic pairs. The text-matching types also carry
                // caseSensitive. A rule type not listed here produces no key.
                switch (filterType)
                {
                    case FilterType.IpAddress:
                    case FilterType.IpRange:
                        var ips = group.Select(r => new { value = r.Value, logic = r.Logic }).ToList();
                        args["filter_ips"] = ips;
                        break;

                    case FilterType.StatusCode:
                        var statusCodes = group.Select(r => new { value = r.Value, logic = r.Logic }).ToList();
                        args["filter_status_codes"] = statusCodes;
                        break;

                    case FilterType.Method:
                        var methods = group.Select(r => new { value = r.Value, logic = r.Logic }).ToList();
                        args["filter_methods"] = methods;
                        break;

                    case FilterType.Url:
                        var urls = group.Select(r => new { value = r.Value, logic = r.Logic, caseSensitive = r.CaseSensitive }).ToList();
                        args["filter_urls"] = urls;
                        break;

                    case FilterType.UserAgent:
                        var userAgents = group.Select(r => new { value = r.Value, logic = r.Logic, caseSensitive = r.CaseSensitive }).ToList();
                        args["filter_user_agents"] = userAgents;
                        break;

                    case FilterType.Keyword:
                        var keywords = group.Select(r => new { value = r.Value, logic = r.Logic, caseSensitive = r.CaseSensitive }).ToList();
                        args["filter_keywords"] = keywords;
                        break;

                    case FilterType.Regex:
                        var regexes = group.Select(r => new { value = r.Value, logic = r.Logic, caseSensitive = r.CaseSensitive }).ToList();
                        args["filter_regexes"] = regexes;
                        break;

                    case FilterType.ResponseSize:
                        var sizes = group.Select(r => new { value = r.Value, logic = r.Logic }).ToList();
                        args["filter_response_sizes"] = sizes;
                        break;
                }
            }

            // 组合逻辑
            args["combine_logic"] = filterGroup.CombineLogic.ToString().ToLower();

            return args;
        }

        /// <summary>
        /// 验证正则表达式
        /// </summary>
        public static bool ValidateRegex(string pattern)
        {
            // Null, empty or whitespace patterns count as invalid before any parsing is tried.
            if (string.IsNullOrWhiteSpace(pattern))
                return false;

            try
            {
                // Matching against an empty string makes Regex parse the pattern. A malformed
                // pattern throws, and the catch turns that into false.
                Regex.Match("", pattern);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 验证IP地址
        /// </summary>
        public static bool ValidateIpAddress(string ip)
        {
            return IPAddress.TryParse(ip, out _);
        }

        /// <summary>
        /// 验证CIDR表示法
        /// </summary>
        public static bool ValidateCidr(string cidr)
        {
            if (string.IsNullOrWhiteSpace(cidr))
                return false;

            var parts = cidr.Split('/');
            if (parts.Length != 2)
                return false;

            if (!IPAddress.TryParse(parts[0], out var address))
                return false;

            if (!int.TryParse(parts[1], out int prefixLength))
                return false;

            return prefixLength >= 0 && prefixLength <= address.GetAddressBytes().Length * 8;
        }

        /// <summary>
        /// 判断日志条目是否被过滤器组的已启用规则选中
        /// </summary>
        public static bool Matches(FilterGroup filterGroup, LogEntry entry)
        {
            // Rule results are computed lazily, so Any stops at the first true. With no enabled
            // rules, And yields true, Or yields false and Not yields true.
            var results = filterGroup.Rules.Where(r => r.Enabled).Select(r => Matches(r, entry));
            return filterGroup.CombineLogic switch
            {
                CombineLogic.Or => results.Any(x => x),
                CombineLogic.Not => !results.Any(x => x),
                _ => results.All(x => x)
            };
        }

        /// <summary>
        /// 判断日志条目是否被单条规则选中，排除规则取反
        /// </summary>
        public static bool Matches(FilterRule rule, LogEntry entry)
        {
            // The option applies to the Regex-based types. Keyword uses a StringComparison
            // instead, and StatusCode ignores the flag.
            var options = rule.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
            // Patterns are unanchored, so a Url rule of "/api" selects any URL containing /api.
            // ResponseSize selects entries strictly larger than the parsed number, and an
            // unparseable value selects nothing. Types not listed select every entry.
            var matched = rule.Type switch
            {
                FilterType.Keyword => entry.RawLine.Contains(rule.Value,
                    rule.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase),
                FilterType.Regex => Regex.IsMatch(entry.RawLine, rule.Value, options),
                FilterType.IpAddress => entry.Ip == rule.Value,
                FilterType.IpRange => IsInCidr(entry.Ip, rule.Value),
                FilterType.UserAgent => Regex.IsMatch(entry.UserAgent, rule.Value, options),
                FilterType.Url => Regex.IsMatch(entry.Url, rule.Value, options),
                FilterType.StatusCode => Regex.IsMatch(entry.Status.ToString(), rule.Value),
                FilterType.Method => string.Equals(entry.Method, rule.Value, StringComparison.OrdinalIgnoreCase),
                FilterType.ResponseSize => long.TryParse(rule.Value, out var minSize) && entry.Size > minSize,
                _ => true
            };
            // Exclude inverts the match after the type test, so an Exclude rule with an
            // unparseable size selects every entry.
            return rule.Logic == FilterLogic.Exclude ? !matched : matched;
        }

        /// <summary>
        /// 判断 IP 地址（IPv4 或 IPv6）是否在 CIDR 范围内
        /// </summary>
        private static bool IsInCidr(string ip, string cidr)
        {
            // ValidateCidr runs first so the int.Parse and indexing below cannot fail. A bad range
            // or bad entry IP simply yields no match.
            if (!ValidateCidr(cidr) || !IPAddress.TryParse(ip, out var address))
                return false;

            var parts = cidr.Split('/');
            var addressBytes = address.GetAddressBytes();
            var networkBytes = IPAddress.Parse(parts[0]).GetAddressBytes();
            // An IPv4 address is never in an IPv6 range, or the reverse, because the byte arrays
            // differ in length.
            if (addressBytes.Length != networkBytes.Length)
                return false;

            var prefixLength = int.Parse(parts[1]);
            for (var i = 0; prefixLength > 0; i++, prefixLength -= 8)
            {
                // Shifting 0xFF left by the unused bits and casting to byte keeps the low eight
                // bits, so 4 remaining prefix bits give 0xF0.
                var mask = (byte)(0xFF << (8 - Math.Min(8, prefixLength)));
                if ((addressBytes[i] & mask) != (networkBytes[i] & mask))
                    return false;
            }
            return true;
        }
    }
}
