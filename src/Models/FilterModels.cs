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
