using ClosedXML.Excel;

namespace BrideRo.Net.IncomeCostAnalysis;

/// <summary>
/// 导出的单条科目项发生额记录。
/// </summary>
public sealed class IncomeCostAnalysisExportRow
{
    /// <summary>一级科目展示名称，例如 外委研发费。</summary>
    public string Category { get; set; } = string.Empty;

    /// <summary>发生额所属的具体二级科目。</summary>
    public string Subject { get; set; } = string.Empty;

    /// <summary>发生额所属的账期。</summary>
    public string Period { get; set; } = string.Empty;

    /// <summary>
    /// 有符号金额。
    /// </summary>
    public decimal Amount { get; set; }
}

/// <summary>
/// 收支成本占比分析导出 Excel 的生成请求。
/// </summary>
public sealed class IncomeCostAnalysisExportRequest
{
    /// <summary>当前生成行所属的账户名称。</summary>
    public string AccountName { get; set; } = string.Empty;

    /// <summary>日期范围。</summary>
    public string DateRange { get; set; } = string.Empty;

    /// <summary>账期名称。</summary>
    public string PeriodName { get; set; } = string.Empty;

    /// <summary>导出文件的相对路径。</summary>
    public string ExportRelPath { get; set; } = string.Empty;

    /// <summary>
    /// 一级科目的展示顺序。
    /// </summary>
    public List<string> CategoryOrder { get; set; } = [];

    /// <summary>将导出的分析行。</summary>
    public List<IncomeCostAnalysisExportRow> Rows { get; set; } = [];
}

/// <summary>
/// 收支成本占比分析的导出结果。
/// </summary>
public sealed class IncomeCostAnalysisExportResult
{
    /// <summary>保存的导出工作簿的绝对路径。</summary>
    public string ExportPath { get; set; } = string.Empty;

    /// <summary>导出工作簿的相对路径。</summary>
    public string ExportRelPath { get; set; } = string.Empty;

    /// <summary>源数据行数。</summary>
    public int SourceRowCount { get; set; }

    /// <summary>科目数。</summary>
    public int SubjectCount { get; set; }

    /// <summary>账期数。</summary>
    public int PeriodCount { get; set; }
}
