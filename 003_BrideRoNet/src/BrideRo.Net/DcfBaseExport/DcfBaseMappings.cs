namespace BrideRo.Net.DcfBase;

/// <summary>
/// 「1报表」sheet 的一行映射：模板行号、分区/分类，以及参与汇总的科目编码前缀。
/// 行号需与 DcfBaseTemplate.xlsx 模板「1报表」sheet 一致。
/// </summary>
public sealed class DcfBaseLineMapping
{
    /// <summary>模板行号，固定。</summary>
    public int Row { get; set; }

    /// <summary>行 id。</summary>
    public string LineId { get; set; } = "";

    /// <summary>行名称。</summary>
    public string LineName { get; set; } = "";

    /// <summary>BS_A 资产 / BS_L 负债 / BS_E 权益 / 其他为利润表等。</summary>
    public string Section { get; set; } = "";

    /// <summary>分类。</summary>
    public string Category { get; set; } = "";

    /// <summary>是否公式行（合计/小计）。</summary>
    public bool IsFormula { get; set; }

    /// <summary>科目编码前缀列表（按前缀匹配末级科目）。</summary>
    public string[] AccountPrefixes { get; set; } = Array.Empty<string>();
}
