namespace RalreVel.Core.Service;

public class GridColumnInfo
{
    public string title { get; set; }
    public string dataIndex { get; set; }
    public int sequence { get; set; }
    public string align { get; set; }
    /// <summary>
    /// Typed as string rather than bool, so no true/false conversion happens here.
    /// </summary>
    public string hidden { get; set; }
    
    /// <summary>
    /// Currency / Decimal / Percent / Date / DateTime / Image / XXY
    /// XXY: 代表显示 对应字段的 XXYName 字段数据,其中 XXY 是 ID 结尾的字段
    /// </summary>
    public string? format { get; set; }
}
