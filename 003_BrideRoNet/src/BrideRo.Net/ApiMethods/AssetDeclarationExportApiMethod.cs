/*
 * Serves the asset declaration export endpoint, which takes an "action" parameter and sends it to
 * one of three handlers. The export handler reads request fields and optional JSON mapping
 * overrides into a DeclarationExportRequest, then passes it to AssetDeclarationExportService
 * together with a StringWriter that collects the service's log output. The template-info handler
 * merges sheet layout data from DeclarationSheetMappings.DetailSheets with provision and
 * depreciation flags from DeclarationMappings.Active. The subjects handler resolves a sqlite path
 * under .workdata/accounts and returns the service's subject query.
 */
using System.Text.Json;
using BrideRo.Net.AssetDeclaration;
using BrideRo.Net.Models;
using BrideRo.Net.Utils;

namespace BrideRo.Net.ApiMethods
{
    /// <summary>
    /// 资产评估"申报表"生成
    ///
    /// 使用 Excel 模板 "附件1：资产评估申报表（新会计报表-小助手V3.0）.xlsm" 生成申报表，
    /// 数据取自账套的 accounts.sqlite，
    /// 也可通过 parameters.sheetMappings 覆盖科目映射。
    ///
    /// 主要参数：action=export（默认）| templateinfo | subjects
    ///   { "sqliteRelPath": "20221231_H04.sqlite",  // 相对 .workdata/accounts
    ///     "exportRelPath": "archives/x/附件1-...xlsm", // 相对工程根路径
    ///     "accountName": "...", "accountYear": 2022, "evaluatorOrg": "...",
    ///     "sheetMappings": { "电子设备": ["1601","16031"], ... } } // 可选覆盖
    /// </summary>
    [ApiMethod("AssetDeclarationExport", Description = "Generate asset evaluation declaration workbook (filled with account balances).", Module = "AssetDeclaration")]
    public class AssetDeclarationExportApiMethod : ApiMethodBase
    {
        /// <summary>
        /// Shared by all three mapping parses in DoExport, so they all deserialize with the same
        /// options.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpt = new()
        {
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// Any exception thrown by a handler is caught here, logged with its full text and returned
        /// as a system error, so callers always get a response object.
        /// </summary>
        public override object Execute(string workroot, object? parameters)
        {
            try
            {
                var action = ParameterHelper.GetStringValue(parameters, "action", "export");
                // Matching is case-insensitive, so "TemplateInfo" and "templateinfo" both reach
                // the same handler.
                switch (action.ToLowerInvariant())
                {
                    case "export":
                        return DoExport(workroot, parameters);
                    case "templateinfo":
                        return GetTemplateInfo();
                    case "subjects":
                        return GetSubjects(workroot, parameters);
                    default:
                        // Any other action is answered with INVALID_PARAMETERS, and nothing is
                        // read or written.
                        return FailResult("INVALID_PARAMETERS", $"Unknown action: {action}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AssetDeclarationExportApiMethod] FAILED: {ex}");
                return SystemErrorResult(ex.Message, ex.StackTrace);
            }
        }

        private UnifiedResponse DoExport(string workroot, object? parameters)
        {
            // AccountYear falls back to the current calendar year when it is not given, and
            // EvaluatorOrg falls back to a fixed sample name.
            var req = new DeclarationExportRequest
            {
                SqliteRelPath = ParameterHelper.GetStringValue(parameters, "sqliteRelPath"),
                AccountName = ParameterHelper.GetStringValue(parameters, "accountName"),
                AccountYear = ParameterHelper.GetIntValue(parameters, "accountYear", DateTime.Now.Year),
                BaselineDate = ParameterHelper.GetStringValue(parameters, "baselineDate"),
                EvaluatorOrg = ParameterHelper.GetStringValue(parameters, "evaluatorOrg", "样例评估事务所"),
                ExportRelPath = ParameterHelper.GetStringValue(parameters, "exportRelPath"),
            };

            // Both paths are checked before any mapping JSON is parsed, so a request that lacks a
            // path fails without parsing anything.
            if (string.IsNullOrWhiteSpace(req.SqliteRelPath))
                return FailResult("MISSING_PARAMETER", "sqliteRelPath is required (relative to .workdata/accounts)");
            if (string.IsNullOrWhiteSpace(req.ExportRelPath))
                return FailResult("MISSING_PARAMETER", "exportRelPath is required (relative to workroot, e.g. archives/x/申报表-XX.xlsx)");

            // provisionSheetMappings: 仅「准备」区使用的科目映射
            if (ParameterHelper.HasParameter(parameters, "provisionSheetMappings"))
            {
                var map = ParameterHelper.GetStringValue(parameters, "provisionSheetMappings");
                if (!string.IsNullOrWhiteSpace(map))
                {
                    try
                    {
                        // Malformed JSON is logged and skipped, so the override stays unset and
                        // the export goes on without it.
                        req.SheetProvisionAccCodeOverrides = JsonSerializer.Deserialize<Dictionary<string, string[]>>(map, JsonOpt);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[AssetDeclarationExportApiMethod] provisionSheetMappings 解析失败（忽略专用准备映射）: {ex.Message}");
                    }
                }
            }

            // depreciationSheetMappings: 仅折旧/摊销区使用的科目映射
            if (ParameterHelper.HasParameter(parameters, "depreciationSheetMappings"))
            {
                var map = ParameterHelper.GetStringValue(parameters, "depreciationSheetMappings");
                if (!string.IsNullOrWhiteSpace(map))
                {
                    try
                    {
                        req.SheetDepreciationAccCodeOverrides = JsonSerializer.Deserialize<Dictionary<string, string[]>>(map, JsonOpt);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[AssetDeclarationExportApiMethod] depreciationSheetMappings 解析失败（忽略专用折旧/摊销映射）: {ex.Message}");
                    }
                }
            }

            // sheetMappings: Dictionary<string, string[]> JSON 字符串，覆盖科目映射
            if (ParameterHelper.HasParameter(parameters, "sheetMappings"))
            {
                var map = ParameterHelper.GetStringValue(parameters, "sheetMappings");
                if (!string.IsNullOrWhiteSpace(map))
                {
                    try
                    {
                        // Uses the same parse-or-ignore rule as the two specialised maps above,
                        // and fills the general override that the service receives.
                        req.SheetAccCodeOverrides = JsonSerializer.Deserialize<Dictionary<string, string[]>>(map, JsonOpt);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[AssetDeclarationExportApiMethod] sheetMappings 解析失败（忽略覆盖，按自动映射导出）: {ex.Message}");
                    }
                }
            }

            // This default is only applied when no baseline date was given, e.g. accountYear 2022
            // gives "2022-12-31". If the year is zero or negative, the baseline stays empty.
            if (string.IsNullOrWhiteSpace(req.BaselineDate) && req.AccountYear > 0)
                req.BaselineDate = $"{req.AccountYear}-12-31";

            var service = new AssetDeclarationExportService();
            // The service writes its progress text here. The text is echoed to the console and
            // also returned to the caller as "output".
            var writer = new StringWriter();
            var result = service.Export(workroot, req, writer);
            var output = writer.ToString();
            Console.WriteLine(output);

            // The outer result is a success even when the export failed, so callers must read the
            // inner success and error fields to learn the outcome.
            return SuccessResult(new
            {
                success = result.Success,
                error = result.Error,
                exportPath = result.ExportPath,
                exportRelPath = result.ExportRelPath,
                accountName = result.AccountName,
                accountYear = result.AccountYear,
                baselineDate = result.BaselineDate,
                sheets = result.Sheets,
                warnings = result.Warnings,
                output,
            });
        }

        /// <summary>模板结构与工作表映射概要</summary>
        private UnifiedResponse GetTemplateInfo()
        {
            // Provision and depreciation flags come from the active mappings, not from the
            // detail-sheet list, so they are gathered into name sets first.
            var all = DeclarationMappings.Active;
            var provisionSheetNames = all
                .Where(m => m.HasProvisionRow)
                .Select(m => m.SheetName)
                .ToHashSet(StringComparer.Ordinal);
            var depreciationSheetNames = all
                .Where(m => m.HasDepreciationArea)
                .Select(m => m.SheetName)
                .ToHashSet(StringComparer.Ordinal);
            // One entry is reported per detail sheet. A sheet's flags are set only when its exact
            // name, compared ordinally, appears in the sets above.
            var detailSheets = DeclarationSheetMappings.DetailSheets;
            // accumulatedDepreciationCol is filled from BookValueSubCol. The depreciation hint is
            // non-empty only for sheets that are in the depreciation set.
            var sheets = detailSheets.Select(m => new
            {
                sheetName = m.SheetName,
                topicName = m.TopicName,
                accountPrefixes = m.AccountPrefixes,
                dataStartRow = m.DataStartRow,
                bookValueCol = m.BookValueCol,
                originalValueCol = m.OriginalValueCol,
                accumulatedDepreciationCol = m.BookValueSubCol,
                subjectNameCol = m.SubjectNameCol,
                hasAuxDetail = m.HasAuxDetail,
                hasProvisionRow = provisionSheetNames.Contains(m.SheetName),
                hasDepreciationArea = depreciationSheetNames.Contains(m.SheetName),
                depreciationRuleHint = depreciationSheetNames.Contains(m.SheetName)
                    ? "扣减累计折旧余额"
                    : "",
            });
            // The reported templateFile is a fixed name and is not read from disk.
            return SuccessResult(new
            {
                templateFile = "附件1：资产评估申报表（新会计报表-小助手V3.0）.xlsm",
                detailSheetCount = detailSheets.Count,
                sheets,
            });
        }

        /// <summary>
        /// 直接读取账套 accounts.sqlite，返回科目列表（不依赖 VBA 前端缓存的科目列表）
        ///
        /// parameters: { "sqliteRelPath": "20231231_H05.sqlite" }
        /// </summary>
        private UnifiedResponse GetSubjects(string workroot, object? parameters)
        {
            // Only sqliteRelPath is used here. An export path and mapping overrides are not needed
            // to list subjects.
            var sqliteRelPath = ParameterHelper.GetStringValue(parameters, "sqliteRelPath");
            if (string.IsNullOrWhiteSpace(sqliteRelPath))
                return FailResult("MISSING_PARAMETER", "sqliteRelPath is required (relative to .workdata/accounts)");

            // The relative path is combined under workroot/.workdata/accounts and then normalised
            // to an absolute path, and that full path is what any error message shows.
            var sqlitePath = Path.GetFullPath(Path.Combine(workroot, ".workdata/accounts", sqliteRelPath));
            if (!File.Exists(sqlitePath))
                return FailResult("FILE_NOT_FOUND", $"找不到帐套 sqlite 数据库: {sqlitePath}");

            // The query runs only after the file is confirmed to exist, so a wrong path gives
            // FILE_NOT_FOUND and not an error from the database layer.
            var subjects = AssetDeclarationExportService.QuerySubjects(sqlitePath);
            return SuccessResult(new
            {
                count = subjects.Count,
                subjects,
            });
        }
    }
}
