/*
 * Plain data carriers for an asset declaration export. The request holds the export inputs and
 * per-sheet prefix overrides. The result gathers one DeclarationSheetFillResult per filled sheet,
 * plus optional balance totals, warnings and unmapped subjects. None of these types has behaviour,
 * and their list properties start empty rather than null.
 */
using System.Collections.Generic;

namespace BrideRo.Net.AssetDeclaration;

/// <summary>资产清查申报表导出请求。</summary>
public sealed class DeclarationExportRequest
{
    /// <summary>宗地 Sqlite，相对 PackageDir（如 account/123/xxx.Sqlite）。</summary>
    public string SqliteRelPath { get; set; } = "";
    /// <summary>核算年度。</summary>
    public int AccountYear { get; set; }
    /// <summary>
    /// Nullable text, unlike AccountName and ExportRelPath, which default to an empty string.
    /// </summary>
    public string? BaselineDate { get; set; }
    public string AccountName { get; set; } = "";
    public string? EvaluatedTarget { get; set; }
    /// <summary>
    /// Defaults to a fixed non-empty organisation name when the caller does not set it.
    /// </summary>
    public string EvaluatorOrg { get; set; } = "示例评估机构";
    public string? ProjectManager { get; set; }
    public string? Auditor { get; set; }
    public string ExportRelPath { get; set; } = "";
    /// <summary>表号 → 科目前缀（用户从科目余额表弹窗编辑后下发，覆盖映射包）。</summary>
    public Dictionary<string, string[]>? SheetAccCodeOverrides { get; set; }
    /// <summary>
    /// Same shape as SheetAccCodeOverrides, mapping a sheet number to a prefix array; each of the
    /// three override maps is set independently and may be null.
    /// </summary>
    public Dictionary<string, string[]>? SheetProvisionAccCodeOverrides { get; set; }
    public Dictionary<string, string[]>? SheetDepreciationAccCodeOverrides { get; set; }
}

/// <summary>单表填报结果。</summary>
public sealed class DeclarationSheetFillResult
{
    public string SheetName { get; set; } = "";
    public string TopicName { get; set; } = "";
    public List<string> MatchedAccCodes { get; set; } = new();
    public List<string> AccountPrefixes { get; set; } = new();
    /// <summary>
    /// RowsWritten, the decimal totals and the other counters start at zero, so an untouched result
    /// reads as an empty fill.
    /// </summary>
    public int RowsWritten { get; set; }
    public decimal TotalBookValue { get; set; }
    /// <summary>同步填入坏账相关表（H列）的坏账准备合计。</summary>
    public decimal ProvisionBookValue { get; set; }
    /// <summary>同步填入折旧相关表（O列）的累计折旧合计。</summary>
    public decimal DepreciationBookValue { get; set; }
    /// <summary>
    /// Row and column positions are plain ints whose unset value is zero.
    /// </summary>
    public int DataStartRow { get; set; }
    public int BookValueCol { get; set; }
    /// <summary>启发式插入的中间多科目小计 SUBTOTAL 行数（用于日志）。</summary>
    public int RowsInserted { get; set; }
    /// <summary>是否在数据末尾追加了外部辅助核算明细行。</summary>
    public bool HasAuxDetail { get; set; }
    /// <summary>实际取到的坏账准备行（仅坏账相关表有效）。</summary>
    public List<string> MatchedProvisionAccCodes { get; set; } = new();
    /// <summary>实际取到的累计折旧行（仅折旧相关表有效）。</summary>
    public List<string> MatchedDepreciationAccCodes { get; set; } = new();
}

/// <summary>
/// Three section totals, tagged with the AccMonth they belong to.
/// </summary>
public sealed class BalanceSheetTotals
{
    public string AccMonth { get; set; } = "";
    public decimal AssetTotal { get; set; }
    public decimal LiabilityTotal { get; set; }
    public decimal EquityTotal { get; set; }
}

/// <summary>科目余额表中已启用但映射表未覆盖的末级科目。</summary>
public sealed class UnmappedSubjectInfo
{
    public string AccCode { get; set; } = "";
    public string AccName { get; set; } = "";
    /// <summary>
    /// EndBalance pairs with AccMonth below, which is the month the balance was read for.
    /// </summary>
    public decimal EndBalance { get; set; }
    public string AccMonth { get; set; } = "";
}

public sealed class DeclarationExportResult
{
    /// <summary>
    /// Success and Error are independent properties; nothing here requires Error to be set when
    /// Success is false.
    /// </summary>
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? ExportPath { get; set; }
    public string? ExportRelPath { get; set; }
    public string AccountName { get; set; } = "";
    public int AccountYear { get; set; }
    public string? BaselineDate { get; set; }
    public BalanceSheetTotals? Totals { get; set; }
    /// <summary>
    /// Sheets, Warnings, UnmappedSubjects and FilledSheetNames are initialised to empty lists, so
    /// callers can append to them without null checks.
    /// </summary>
    public List<DeclarationSheetFillResult> Sheets { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public List<UnmappedSubjectInfo> UnmappedSubjects { get; set; } = new();
    /// <summary>实际被填报的清单表名（用于让前端切换到第一张）。</summary>
    public List<string> FilledSheetNames { get; set; } = new();
}
