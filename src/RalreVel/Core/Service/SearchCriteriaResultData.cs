/*
 * Carries paging values (Limit, Page), a Total count and optional Sql and ErrorMessage strings
 * back as a search criteria result.
 */
using RalreVel.Core.Authorization;

namespace RalreVel.Core.Service;

/// <summary>
/// 查询条件的返回结果
/// </summary>
[TypeScript]
public class SearchCriteriaResultData
{
    public int Limit { get; set; }

    public int Page { get; set; }

    /// <summary>
    /// 默认 0
    /// </summary>
    public long Total { get; set; }

    public string? Sql { get; set; }
    public string? ErrorMessage { get; set; }
}
