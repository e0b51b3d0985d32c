namespace LogAnalyzer.Core.Models;

/// <summary>
/// 筛选条件类型枚举
/// </summary>
public enum FilterType
{
    /// <summary>
    /// 关键词
    /// </summary>
    Keyword,
    
    /// <summary>
    /// 正则表达式
    /// </summary>
    Regex,
    
    /// <summary>
    /// IP地址
    /// </summary>
    IpAddress,
    
    /// <summary>
    /// IP段
    /// </summary>
    IpRange,
    
    /// <summary>
    /// User-Agent
    /// </summary>
    UserAgent,
    
    /// <summary>
    /// 状态码
    /// </summary>
    StatusCode,
    
    /// <summary>
    /// HTTP方法
    /// </summary>
    Method,
    
    /// <summary>
    /// URL
    /// </summary>
    Url,
    
    /// <summary>
    /// 时间范围
    /// </summary>
    TimeRange,
    
    /// <summary>
    /// 响应大小
    /// </summary>
    ResponseSize
}

/// <summary>
/// 筛选逻辑类型
/// </summary>
public enum FilterLogic
{
    /// <summary>
    /// 包含
    /// </summary>
    Include,
    
    /// <summary>
    /// 排除
    /// </summary>
    Exclude
}

/// <summary>
/// 组合逻辑类型
/// </summary>
public enum CombineLogic
{
    /// <summary>
    /// AND
    /// </summary>
    And,
    
    /// <summary>
    /// OR
    /// </summary>
    Or,
    
    /// <summary>
    /// NOT
    /// </summary>
    Not
}

/// <summary>
/// 过滤规则
/// </summary>
public class FilterRule
{
    public string Name { get; set; } = string.Empty;
    public FilterType Type { get; set; }
    public FilterLogic Logic { get; set; }
    public string Value { get; set; } = string.Empty;
    public bool CaseSensitive { get; set; }
    public string Description { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

/// <summary>
/// 过滤器组（模板）
/// </summary>
public class FilterGroup
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<FilterRule> Rules { get; set; } = new();
    public CombineLogic CombineLogic { get; set; }
    public bool IsBuiltIn { get; set; }
    public bool Enabled { get; set; } = true;
}

/// <summary>
/// 内置快速过滤器
/// </summary>
public static class QuickFilters
{
    public static List<FilterGroup> GetAllBuiltIn() => new()
    {
        BuiltIn("仅错误请求", "只看状态码为4xx和5xx的请求",
            new FilterRule { Name = "4xx/5xx状态码", Type = FilterType.StatusCode, Value = "^[45][0-9]{2}$" }),
        BuiltIn("排除爬虫", "排除User-Agent中带有bot、spider、crawler的请求",
            new FilterRule { Name = "爬虫User-Agent", Type = FilterType.UserAgent, Logic = FilterLogic.Exclude, Value = "bot|spider|crawler" }),
        BuiltIn("仅POST请求", "只看POST方法的请求",
            new FilterRule { Name = "POST方法", Type = FilterType.Method, Value = "POST" }),
        BuiltIn("排除静态资源", "排除图片、样式、脚本和字体文件",
            new FilterRule { Name = "静态资源URL", Type = FilterType.Url, Logic = FilterLogic.Exclude, Value = @"\.(jpg|jpeg|png|gif|webp|svg|ico|css|js|woff2?|ttf)(\?|$)" }),
        BuiltIn("大文件响应", "只看响应大小超过1MB的请求",
            new FilterRule { Name = "大于1MB", Type = FilterType.ResponseSize, Value = "1048576" })
    };

    private static FilterGroup BuiltIn(string name, string description, FilterRule rule) => new()
    {
        Name = name,
        Description = description,
        Rules = new List<FilterRule> { rule },
        IsBuiltIn = true
    };
}
