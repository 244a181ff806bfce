/*
 * Builds an asset-evaluation declaration workbook (.xlsm) by reading period-end balances from an
 * account-set SQLite database and writing them into an embedded template. Export is the single
 * entry point. It first fixes the baseline month. It then loads IAM_BALANCE and IAM_AUX_BALANCE
 * rows, each enriched with its latest IAM_VOUCHER entry, and layers the request's per-sheet code
 * overrides onto the mapping list. FillOneSheet then fills each mapped detail sheet. Its per-sheet
 * results drive, in order, the unmapped-subject list, the asset/liability/equity totals, sheet
 * unhiding, the √ marks on the parameter sheet and an appended explanation sheet, after which the
 * workbook is saved. Any exception inside the main try is turned into an unsuccessful result
 * instead of propagating.
 */
using System.Text;
using ClosedXML.Excel;
using BrideRo.Net.Data;
using BrideRo.Net.Utils;
using Microsoft.Data.Sqlite;

namespace BrideRo.Net.AssetDeclaration;

/// <summary>
/// 资产评估申报表（模板式数值回填版）导出服务——C#（.NET 10 / ClosedXML）实现方案。
///
/// 取数口径：
/// 1. 帐套库读取 IAM_BALANCE，按 TC_END_BALANCE 取余额。
/// 2. 参数设置没有给出可靠业务日期时，默认取帐套年度的 12 月余额。
/// </summary>
public sealed class AssetDeclarationExportService
{
    /// <summary>
    /// Folder under workroot against which req.SqliteRelPath is resolved to find the account-set
    /// database file.
    /// </summary>
    private const string AccountsSubDir = ".workdata/accounts";

    /// <summary>把整张申报表从帐套 sqlite 导出为 .xlsm。</summary>
    public DeclarationExportResult Export(string workroot, DeclarationExportRequest req, TextWriter? log = null)
    {
        // A blank request date falls back to December 31 of the account year, so year 2023 gives
        // "2023-12-31". This string goes on the cover and into the result even if it later fails
        // to parse.
        var baselineDate = !string.IsNullOrWhiteSpace(req.BaselineDate)
            ? req.BaselineDate
            : $"{req.AccountYear}-12-31";

        // Created before the try block so that a failure still returns the account name, year,
        // baseline date and any warnings gathered up to that point.
        var result = new DeclarationExportResult
        {
            AccountName = req.AccountName,
            AccountYear = req.AccountYear,
            BaselineDate = baselineDate,
        };

        // Tested on the request value rather than baselineDate, because baselineDate can no longer
        // be blank at this point.
        if (string.IsNullOrWhiteSpace(req.BaselineDate))
        {
            result.Warnings.Add(
                $"项目基本设置中未设置基准日，使用帐套年度-12-31 兜底（{baselineDate}）。请到「项目基本设置」填写基准日后重新导出。");
        }

        try
        {
            log?.WriteLine($"[AssetDeclarationExport] start: {req.AccountName} ({req.AccountYear}) sqlite={req.SqliteRelPath}");

            // Validation failures are thrown on purpose. The catch below converts them into
            // Success=false with the message in Error.
            if (string.IsNullOrWhiteSpace(workroot) || !Directory.Exists(workroot))
                throw new InvalidOperationException($"workroot 不存在: {workroot}");
            var accountDataDir = Path.GetFullPath(Path.Combine(workroot, AccountsSubDir));
            // Both paths are made absolute so the existence check and the error message refer to
            // the same fully resolved file.
            var sqliteFull = Path.GetFullPath(Path.Combine(accountDataDir, req.SqliteRelPath));
            if (!File.Exists(sqliteFull))
                throw new FileNotFoundException($"找不到帐套 sqlite 数据库: {sqliteFull}", sqliteFull);

            // Every month of every account is loaded in one pass. Month filtering happens later,
            // separately inside each consumer.
            var balances = QueryAllBalances(sqliteFull);
            // Must run after QueryAllBalances, because aux rows carry no account name or
            // debit/credit side. Those two values are looked up from the balance rows passed in
            // here.
            var auxBalances = QueryAllAuxBalances(sqliteFull, balances);

            if (log is not null)
            {
                log.WriteLine($"[AssetDeclarationExport] IAM_BALANCE rows={balances.Count}, IAM_AUX_BALANCE rows={auxBalances.Count}");
            }

            // An empty balance table is not fatal. Every sheet then returns early from
            // FillOneSheet, and the template's detail sheets stay as they are.
            if (balances.Count == 0)
            {
                result.Warnings.Add("IAM_BALANCE 为空 - 报表所有明细表账面价值将为空，请确认帐套数据库已经完成 IAM_BALANCE 物化。");
            }

            // An unparseable baseline string is replaced by December 31 of the account year for
            // data selection only. The original text still stays in result.BaselineDate.
            if (!DateTime.TryParse(baselineDate, out var baselineParsed))
            {
                baselineParsed = new DateTime(req.AccountYear, 12, 31);
                result.Warnings.Add($"基准日 '{baselineDate}' 无法解析为日期，退回 {req.AccountYear}-12-31 取数。");
            }
            // Two-digit month text, e.g. a baseline of "2024-06-30" gives "06". All month
            // filtering compares this string ordinally with ACC_MONTH, so the padding must match
            // the stored form.
            var targetMonthMm = baselineParsed.Month.ToString("D2");
            log?.WriteLine($"[AssetDeclarationExport] baselineDate={baselineDate} -> 取数月份={targetMonthMm}");

            // The template bytes are wrapped in a MemoryStream. The stream must stay open while
            // the workbook built from it is in use, which is why both are method-scoped using
            // declarations.
            using var tplMs = new MemoryStream(
                AssetDeclarationResources.LoadTemplate() ?? throw new InvalidOperationException("找不到嵌入资源 'Templates.AssetDeclarationTemplate.xlsm'，请确认 BrideRo.Net.csproj 已 <EmbeddedResource> 包含该模板。"));
            using var wb = new XLWorkbook(tplMs);

            // Cover info is written first, so that CheckAndFillBaselineDate inspects the
            // year/month/day cells just filled from the baseline date rather than the template's
            // own values.
            FillCoverInfo(wb, req, result.BaselineDate!);
            CheckAndFillBaselineDate(wb, result);

            // Overrides are layered in sequence. The main account codes come first, then provision
            // codes, then depreciation codes, each step working on the list returned by the step
            // before.
            var effectiveMappings = ApplyMappingOverrides(DeclarationMappings.Active, req.SheetAccCodeOverrides, log);
            effectiveMappings = ApplyProvisionMappingOverrides(effectiveMappings, req.SheetProvisionAccCodeOverrides, log);
            effectiveMappings = ApplyDepreciationMappingOverrides(effectiveMappings, req.SheetDepreciationAccCodeOverrides, log);

            // Gathers every code written anywhere (main rows, provision, depreciation).
            // ComputeUnmappedSubjects reports balances outside this set, and the ordinal set
            // collapses codes that appear on several sheets.
            var writtenAccCodes = new HashSet<string>(StringComparer.Ordinal);
            foreach (var mapping in effectiveMappings)
            {
                // Sheet names must match the mapping exactly, with case-sensitive ordinal
                // comparison. A missing sheet only produces a warning and is skipped.
                var sheet = wb.Worksheets.FirstOrDefault(ws => string.Equals(ws.Name, mapping.SheetName, StringComparison.Ordinal));
                if (sheet is null)
                {
                    result.Warnings.Add($"模板中没有 '{mapping.SheetName}' sheet（主题 {mapping.TopicName}），已跳过。");
                    continue;
                }
                var sheetResult = FillOneSheet(sheet, mapping, balances, auxBalances, targetMonthMm);
                result.Sheets.Add(sheetResult);
                foreach (var code in sheetResult.MatchedAccCodes)
                    writtenAccCodes.Add(code);
                foreach (var code in sheetResult.MatchedProvisionAccCodes)
                    writtenAccCodes.Add(code);
                foreach (var code in sheetResult.MatchedDepreciationAccCodes)
                    writtenAccCodes.Add(code);
                // A sheet counts as filled when it received data rows or has nonzero provision or
                // depreciation codes. Only filled sheets are unhidden and ticked later.
                if (sheetResult.RowsWritten > 0 || sheetResult.MatchedProvisionAccCodes.Count > 0 || sheetResult.MatchedDepreciationAccCodes.Count > 0)
                    result.FilledSheetNames.Add(sheetResult.SheetName);
            }

            // Both figures come straight from the loaded balances, not from anything written into
            // the workbook.
            ComputeUnmappedSubjects(result, balances, targetMonthMm, writtenAccCodes);
            result.Totals = ComputeBalanceSheetTotals(balances, targetMonthMm);

            // The explanation sheet is appended last, so it lists every warning gathered so far,
            // including the unmapped-subject warning added just above.
            UnhideFilledDetailSheets(wb, result.FilledSheetNames, log);
            MarkParamSheetCheckboxes(wb, result.FilledSheetNames, log);
            AppendExportReadmeSheet(wb, req, result);

            // The output path is only checked here, after all sheets are filled. A missing value
            // still ends the export as a failure through the catch.
            if (string.IsNullOrWhiteSpace(req.ExportRelPath))
                throw new InvalidOperationException("ExportRelPath 未设置（前端必须给出以 / 开头的相对路径）");
            // Leading slashes and backslashes are stripped and backslashes become forward slashes,
            // so "/out\\a.xlsm" becomes "out/a.xlsm". That normalized form is what the result
            // reports.
            var normalized = req.ExportRelPath.TrimStart('/', '\\').Replace('\\', '/');
            // The normalized relative path is combined with workroot through PathUtils.GetSafePath
            // to get the file that SaveAs writes.
            var output = PathUtils.GetSafePath(workroot, normalized);
            var outDir = Path.GetDirectoryName(output);
            // Creates the target folder when it does not exist yet, before saving.
            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir)) Directory.CreateDirectory(outDir);
            wb.SaveAs(output);

            result.ExportPath = output;
            result.ExportRelPath = normalized;
            result.Success = true;
            log?.WriteLine($"[AssetDeclarationExport] done: {output}, sheets={result.Sheets.Count}");
            return result;
        }
        catch (Exception ex)
        {
            // Any exception lands here, including a missing database, a missing template or a
            // ClosedXML error. Warnings collected before the failure remain on the result, and the
            // full exception text goes only to the log.
            result.Success = false;
            result.Error = ex.Message;
            log?.WriteLine($"[AssetDeclarationExport] FAILED: {ex}");
            return result;
        }
    }

    // ---------------- 帐套 sqlite 读取 ----------------

    private static List<BalanceRow> QueryAllBalances(string dbPath)
    {
        // SqliteInitializer.Initialize is called before a connection is opened, here and again in
        // QueryAllAuxBalances.
        SqliteInitializer.Initialize();

        var rows = new List<BalanceRow>();
        // Read-only, with pooling disabled, so the file is not held by a pooled connection once
        // this one is disposed.
        using var conn = new SqliteConnection($"Data Source={dbPath};Pooling=False;Mode=ReadOnly");
        conn.Open();

        // 避免外部工具并发写帐套 sqlite 时立刻 "database is locked"。
        using (var pragma = conn.CreateCommand())
        {
            // The wait is 5000 ms; a locked database is retried for up to five seconds before the
            // query fails.
            pragma.CommandText = "PRAGMA busy_timeout=5000;";
            pragma.ExecuteNonQuery();
        }

        // A database without IAM_BALANCE yields an empty list rather than an error, which Export
        // then reports as a warning.
        if (!TableExists(conn, "IAM_BALANCE")) return rows;

        // IFNULL maps missing amounts to 0 before ParseDecimal sees them. The ORDER BY makes rows
        // come back grouped by code with months ascending.
        using var cmd = new SqliteCommand(@"
                SELECT ACC_CODE, ACC_NAME, ACC_DC, ACC_MONTH, ISMX,
                       IFNULL(TC_BEGIN_BALANCE,0) AS TC_BEGIN_BALANCE,
                       IFNULL(TC_DR_AMT,0)        AS TC_DR_AMT,
                       IFNULL(TC_CR_AMT,0)        AS TC_CR_AMT,
                       IFNULL(TC_END_BALANCE,0)   AS TC_END_BALANCE
                FROM IAM_BALANCE
                ORDER BY ACC_CODE, ACC_MONTH;
            ", conn);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // IsMx is true only when ISMX reads exactly "1". Any other value, including a null
            // column, counts as a non-leaf row.
            rows.Add(new BalanceRow
            {
                AccCode = reader["ACC_CODE"]?.ToString() ?? "",
                AccName = reader["ACC_NAME"]?.ToString() ?? "",
                AccDc = reader["ACC_DC"]?.ToString() ?? "",
                AccMonth = reader["ACC_MONTH"]?.ToString() ?? "",
                IsMx = (reader["ISMX"]?.ToString() ?? "") == "1",
                Begin = ParseDecimal(reader["TC_BEGIN_BALANCE"]),
                Dr = ParseDecimal(reader["TC_DR_AMT"]),
                Cr = ParseDecimal(reader["TC_CR_AMT"]),
                End = ParseDecimal(reader["TC_END_BALANCE"]),
            });
        }

        // Looks up the latest voucher per account code and side. The side is chosen from the
        // account's normal direction and the sign of its period-end balance.
        var vouchers = QueryLatestVouchers(conn, byAccCode: true);
        foreach (var row in rows)
        {
            var direction = ResolveVoucherDirection(row.AccDc, row.End);
            // Rows without a matching voucher keep their empty voucher fields, which WriteRow then
            // leaves out.
            if (!vouchers.TryGetValue(VoucherKey(row.AccCode, direction), out var voucher)) continue;
            row.VoucherNo = voucher.VoucherNo;
            row.VoucherDate = voucher.VoucherDate;
            row.VoucherText = voucher.VoucherText;
        }

        return rows;
    }

    /// <summary>
    /// Loads aux-level period-end balances and labels each one with the name and side of its
    /// account, taken from the balance rows.
    /// </summary>
    private static List<AuxBalanceRow> QueryAllAuxBalances(string dbPath, List<BalanceRow> balancesForNames)
    {
        SqliteInitializer.Initialize();

        var rows = new List<AuxBalanceRow>();
        using var conn = new SqliteConnection($"Data Source={dbPath};Pooling=False;Mode=ReadOnly");
        conn.Open();

        // 避免外部工具并发写帐套 sqlite 时立刻 "database is locked"。
        using (var pragma = conn.CreateCommand())
        {
            pragma.CommandText = "PRAGMA busy_timeout=5000;";
            pragma.ExecuteNonQuery();
        }

        // As with IAM_BALANCE, a missing aux table gives an empty list, and every sheet then uses
        // account-level rows only.
        if (!TableExists(conn, "IAM_AUX_BALANCE")) return rows;

        using var cmd = new SqliteCommand(@"
                SELECT ACC_CODE, AUX_ID, AUX_DETAIL, ACC_MONTH, TC_END_BALANCE
                FROM IAM_AUX_BALANCE
                ORDER BY ACC_CODE, AUX_ID, ACC_MONTH;
            ", conn);
        using var reader = cmd.ExecuteReader();
        // Maps each code to the name and side of its first row that has a non-empty name. Given
        // the ordering of the balance query, that is the earliest such month.
        var accCodeToName = balancesForNames
            .Where(b => !string.IsNullOrEmpty(b.AccName))
            .GroupBy(b => b.AccCode)
            .ToDictionary(g => g.Key, g =>
            {
                var first = g.First(b => !string.IsNullOrEmpty(b.AccName));
                return (name: first.AccName, dc: first.AccDc);
            }, StringComparer.Ordinal);
        while (reader.Read())
        {
            var accCode = reader["ACC_CODE"]?.ToString() ?? "";
            // A code absent from the map leaves resolved as the default tuple. Its null fields
            // become empty strings in the row below.
            accCodeToName.TryGetValue(accCode, out var resolved);
            // An AUX_ID that does not parse as an int is stored as 0.
            rows.Add(new AuxBalanceRow
            {
                AccCode = accCode,
                AccName = resolved.name ?? "",
                AccDc = resolved.dc ?? "",
                AuxId = int.TryParse(reader["AUX_ID"]?.ToString(), out var ai) ? ai : 0,
                AuxDetail = reader["AUX_DETAIL"]?.ToString() ?? "",
                AccMonth = reader["ACC_MONTH"]?.ToString() ?? "",
                End = ParseDecimal(reader["TC_END_BALANCE"]),
            });
        }

        // Aux voucher lookup is keyed on AUX_ID and side instead of account code, using the same
        // direction rule as for account rows.
        var vouchers = QueryLatestVouchers(conn, byAccCode: false);
        foreach (var row in rows)
        {
            var direction = ResolveVoucherDirection(row.AccDc, row.End);
            if (!vouchers.TryGetValue(VoucherKey(row.AuxId, direction), out var voucher)) continue;
            row.VoucherNo = voucher.VoucherNo;
            row.VoucherDate = voucher.VoucherDate;
            row.VoucherText = voucher.VoucherText;
        }

        return rows;
    }

    /// <summary>
    /// One row of the ranked voucher query: the newest voucher for a given key and debit/credit
    /// side.
    /// </summary>
    private sealed class VoucherLatest
    {
        public string AccCode { get; set; } = "";
        public int AuxId { get; set; }
        public string Direction { get; set; } = "";
        public string VoucherNo { get; set; } = "";
        public string VoucherDate { get; set; } = "";
        public string VoucherText { get; set; } = "";
    }

    /// <summary>
    /// Returns one entry per (key, side). The key column is ACC_CODE when byAccCode is true,
    /// otherwise AUX_ID.
    /// </summary>
    private static Dictionary<string, VoucherLatest> QueryLatestVouchers(SqliteConnection conn, bool byAccCode)
    {
        var result = new Dictionary<string, VoucherLatest>(StringComparer.Ordinal);
        // Without IAM_VOUCHER the dictionary stays empty and no row gets voucher details.
        if (!TableExists(conn, "IAM_VOUCHER")) return result;

        // 项目约定：IAM_BALANCE 优先用 ACC_CODE + DC，IAM_AUX_BALANCE 优先用 AUX_ID + DC。
        var keyCol = byAccCode ? "ACC_CODE" : "AUX_ID";
        // keyCol is only ever one of the two literals chosen above. ROW_NUMBER ranks each (key,
        // DC) partition by VOU_DATE descending and then INX descending, so rn = 1 is the latest
        // date and, on a tie, the highest INX. The voucher number joins VOU_TYPE_CODE_MC and
        // VOU_TYPE_ID, and only 借/贷 rows take part.
        var sql = $@"
                WITH Ranked AS (
                    SELECT
                        ACC_CODE,
                        AUX_ID,
                        DC,
                        (VOU_TYPE_CODE_MC || VOU_TYPE_ID) AS VOU_NO,
                        VOU_DATE,
                        EXPLANNATION,
                        ROW_NUMBER() OVER (
                            PARTITION BY {keyCol}, DC
                            ORDER BY VOU_DATE DESC, INX DESC
                        ) AS rn
                    FROM IAM_VOUCHER
                    WHERE {keyCol} IS NOT NULL
                      AND {keyCol} <> ''
                      AND DC IN ('借', '贷')
                )
                SELECT ACC_CODE, AUX_ID, DC, VOU_NO, VOU_DATE, EXPLANNATION
                FROM Ranked
                WHERE rn = 1;
            ";

        // On any SQL or read failure the catch returns the dictionary as it stands. Entries read
        // before the failure stay in it.
        try
        {
            using var cmd = new SqliteCommand(sql, conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var item = new VoucherLatest
                {
                    AccCode = reader["ACC_CODE"]?.ToString() ?? "",
                    AuxId = int.TryParse(reader["AUX_ID"]?.ToString(), out var auxId) ? auxId : 0,
                    Direction = reader["DC"]?.ToString() ?? "",
                    VoucherNo = reader["VOU_NO"]?.ToString() ?? "",
                    VoucherDate = reader["VOU_DATE"]?.ToString() ?? "",
                    VoucherText = reader["EXPLANNATION"]?.ToString() ?? "",
                };
                // The key is boxed and formatted by VoucherKey, so an AuxId of 12 with 借 gives
                // "12", the separator, then "借". This matches the key built from
                // AuxBalanceRow.AuxId.
                object key = byAccCode ? item.AccCode : item.AuxId;
                result[VoucherKey(key, item.Direction)] = item;
            }
        }
        catch
        {
            // 旧帐套/测试库的 IAM_VOUCHER 结构不符时保持不显示来源凭证。
            return result;
        }

        return result;
    }

    /// <summary>
    /// Chooses which side's voucher to show. The normal side is 贷 only when ACC_DC is exactly 贷,
    /// and 借 otherwise. It flips when the balance is negative, so a 借 account at −500 looks up the
    /// latest 贷 voucher, while zero keeps the normal side.
    /// </summary>
    private static string ResolveVoucherDirection(string accDc, decimal balance)
    {
        var direction = accDc == "贷" ? "贷" : "借";
        if (balance >= 0m) return direction;
        return direction == "借" ? "贷" : "借";
    }

    /// <summary>
    /// U+001F separates key and side so that the two parts cannot run together into an ambiguous
    /// string.
    /// </summary>
    private static string VoucherKey(object key, string direction)
        => $"{key}\u001f{direction}";

    /// <summary>取目标月 ∪ 被选父级前缀命中的末级余额。</summary>
    private static List<BalanceRow> SelectLeafBalances(
        IEnumerable<BalanceRow> balances,
        string month,
        IEnumerable<string> selectedCodes,
        MappingScope scope = MappingScope.Normal)
    {
        // Provision prefixes are the codes of every row, of any month or level, whose name marks
        // it as a provision. A code under such a prefix is treated as provision even when its own
        // name says nothing of that, e.g. a child of a 坏账准备 parent.
        var provisionPrefixes = balances
            .Where(IsProvisionBalance)
            .Select(balance => balance.AccCode)
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .ToHashSet(StringComparer.Ordinal);

        // Depreciation prefixes are built the same way from names containing 累计折旧, 累计摊销 or 累计折耗.
        var depreciationPrefixes = balances
            .Where(IsDepreciationBalance)
            .Select(balance => balance.AccCode)
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .ToHashSet(StringComparer.Ordinal);

        // Keeps leaf rows of the chosen month whose scope equals the requested one. Normal
        // selection therefore never includes provision or depreciation accounts, even when a
        // selected prefix covers them.
        var filtered = balances
            .Where(balance => balance.AccMonth == month && balance.IsMx && GetMappingScope(balance, provisionPrefixes, depreciationPrefixes) == scope)
            .OrderBy(b => b.AccCode, StringComparer.Ordinal)
            .ToList();

        var result = new List<BalanceRow>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Selected codes are trimmed, blanks dropped and duplicates removed, and each is used as a
        // prefix. Output order follows the selection order, then code order within each prefix. A
        // row hit by two prefixes is added only once, under the first.
        foreach (var sel in selectedCodes
                     .Where(code => !string.IsNullOrWhiteSpace(code))
                     .Select(code => code.Trim())
                     .Distinct(StringComparer.Ordinal))
        {
            foreach (var bal in filtered.Where(b => b.AccCode.StartsWith(sel, StringComparison.Ordinal)))
            {
                if (seen.Add(bal.AccCode)) result.Add(bal);
            }
        }
        return result;
    }

    /// <summary>
    /// Provision detection is a plain substring test on the account name against four fixed terms.
    /// </summary>
    private static bool IsProvisionBalance(BalanceRow balance)
        => balance.AccName.Contains("减值准备", StringComparison.OrdinalIgnoreCase)
           || balance.AccName.Contains("坏账准备", StringComparison.OrdinalIgnoreCase)
           || balance.AccName.Contains("计提坏账", StringComparison.OrdinalIgnoreCase)
           || balance.AccName.Contains("跌价准备", StringComparison.OrdinalIgnoreCase);

    private static bool IsDepreciationBalance(BalanceRow balance)
        => balance.AccName.Contains("累计折旧", StringComparison.OrdinalIgnoreCase)
           || balance.AccName.Contains("累计摊销", StringComparison.OrdinalIgnoreCase)
           || balance.AccName.Contains("累计折耗", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Provision is tested before depreciation, so a code matching both prefix sets is classed as
    /// provision.
    /// </summary>
    private static MappingScope GetMappingScope(
        BalanceRow balance,
        IReadOnlySet<string> provisionPrefixes,
        IReadOnlySet<string> depreciationPrefixes)
    {
        if (MatchesSubjectPrefix(balance.AccCode, provisionPrefixes))
            return MappingScope.Provision;
        if (MatchesSubjectPrefix(balance.AccCode, depreciationPrefixes))
            return MappingScope.Depreciation;
        return MappingScope.Normal;
    }

    /// <summary>
    /// A linear scan of the set. A code equal to a prefix also matches, since StartsWith accepts an
    /// identical string.
    /// </summary>
    private static bool MatchesSubjectPrefix(string accCode, IReadOnlySet<string> prefixes)
    {
        foreach (var prefix in prefixes)
        {
            if (accCode.StartsWith(prefix, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Decides which of the three selections in FillOneSheet a leaf balance can fall into.
    /// </summary>
    private enum MappingScope
    {
        Normal,
        Provision,
        Depreciation,
    }

    /// <summary>
    /// Parameterized lookup in sqlite_master. The table exists when the query returns any row,
    /// since ExecuteScalar gives null when it returns none.
    /// </summary>
    private static bool TableExists(SqliteConnection conn, string name)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$n;";
        cmd.Parameters.AddWithValue("$n", name);
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Null or DBNull gives 0 and a decimal passes through. Anything else, such as a double from a
    /// REAL column, is parsed from its text, e.g. "1234.5" becomes 1234.5. Text that fails to parse
    /// leaves TryParse's result at 0.
    /// </summary>
    private static decimal ParseDecimal(object? v)
    {
        if (v is null || v == DBNull.Value) return 0m;
        if (v is decimal d) return d;
        decimal.TryParse(v.ToString(), out var pd);
        return pd;
    }

    // ---------------- 单 sheet 填充 ----------------

    private DeclarationSheetFillResult FillOneSheet(
        IXLWorksheet sheet,
        DeclarationSheetMapping mapping,
        List<BalanceRow> balances,
        List<AuxBalanceRow> auxBalances,
        string targetMonth)
    {
        // The result starts with zero rows and empty code lists. If nothing is selected, the early
        // return keeps the sheet out of the filled list.
        var result = new DeclarationSheetFillResult
        {
            SheetName = sheet.Name,
            TopicName = mapping.TopicName,
        };

        // 月份兜底：目标月没数据 → 取最大月
        var month = targetMonth;
        // When no row anywhere has the target month, the largest ACC_MONTH string is used instead,
        // with empty months counted as "00". A target of "06" against data holding "01".."03" uses
        // "03". The same rule is repeated in ComputeUnmappedSubjects and ComputeBalanceSheetTotals
        // so all three use one month.
        if (balances.Count > 0 && balances.All(b => b.AccMonth != targetMonth))
        {
            var maxMonth = balances.Max(b => string.IsNullOrEmpty(b.AccMonth) ? "00" : b.AccMonth);
            month = maxMonth ?? "00";
        }

        // 每个明细表主账户明细按映射中的该一级账户 ACC_CODE 前缀筛末级余额，生成多行。
        // 减值准备、累计折旧/摊销不混入主账户明细，分别填入各自的专用列或减项行。
        var selectedCodes = mapping.SelectedAccCodes ?? mapping.AccountPrefixes;
        // Uses SelectedAccCodes when it is set and falls back to AccountPrefixes only when it is
        // null. An empty override array therefore selects nothing.
        var targetRows = SelectLeafBalances(balances, month, selectedCodes);
        // A null provision or depreciation selection means none, which makes the matching
        // selection below empty.
        var provisionSelected = mapping.SelectedProvisionAccCodes ?? Array.Empty<string>();
        var depreciationSelected = mapping.SelectedDepreciationAccCodes ?? Array.Empty<string>();
        var provisionRows = SelectLeafBalances(balances, month, provisionSelected, MappingScope.Provision);
        var dpRows = SelectLeafBalances(balances, month, depreciationSelected, MappingScope.Depreciation);

        // Returns before touching the worksheet, leaving this detail sheet exactly as in the
        // template.
        if (targetRows.Count == 0 && provisionRows.Count == 0 && dpRows.Count == 0)
        {
            return result; // 这一类明细表保持模板原样
        }

        // ── 列配置（从 mapping 获取，避免硬编码）──
        var bookCol = mapping.BookValueCol;
        var orignCol = mapping.OriginalValueCol;       // null 表示无原值列
        var bookSubCol = mapping.BookValueSubCol;      // null 表示单列账面价值
        var subjectNameCol = mapping.SubjectNameCol;

        // Optional columns for the voucher date and explanation. When null, WriteRow writes
        // nothing for them.
        var voucherDateCol = mapping.VoucherDateCol;
        var voucherContentText = mapping.VoucherContentCol;

        // 构建行数据结构（accCode + subjectText + bookValue + 凭证附带信息）
        var rowsToWrite = new List<RowContent>();

        // For aux-detail sheets, each selected account is split into its aux items. An account
        // that has no aux rows at all is written as a single row of its own.
        if (mapping.HasAuxDetail)
        {
            // 辅助核算明细表（固定资产等）：AccCode + AuxId 复合 key 查 IAM_AUX_BALANCE 拆分
            var matchedCodes = targetRows.Select(b => b.AccCode).ToHashSet(StringComparer.Ordinal);
            // Takes aux rows of the same month whose code was selected and groups them by code and
            // aux id. The groups are ordered by absolute period-end balance, largest first, so
            // bigger items land higher on the sheet.
            var auxLookup = auxBalances
                .Where(a => a.AccMonth == month && matchedCodes.Contains(a.AccCode))
                .GroupBy(a => (a.AccCode, a.AuxId))
                .Select(g =>
                {
                    // Within a group the last row supplies balance and voucher, the last non-empty
                    // AUX_DETAIL supplies the item text and the first row supplies the account
                    // name. With the month fixed, a group normally holds one row.
                    var last = g.LastOrDefault() ?? g.First();
                    return (
                        AccCode: g.Key.AccCode,
                        AuxId: g.Key.AuxId,
                        Detail: g.LastOrDefault(x => !string.IsNullOrEmpty(x.AuxDetail))?.AuxDetail ?? "",
                        AccName: g.FirstOrDefault()?.AccName ?? "",
                        End: g.LastOrDefault()?.End ?? 0m,
                        VoucherNo: last.VoucherNo,
                        VoucherDate: last.VoucherDate,
                        VoucherText: last.VoucherText);
                })
                .OrderByDescending(a => Math.Abs(a.End))
                .ToList();

            // Groups by code while keeping the largest-first order from the previous step inside
            // each code's list.
            var auxByAccCode = auxLookup
                .GroupBy(a => a.AccCode)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

            // Rows come out in targetRows order. A code that has aux rows writes only its nonzero
            // aux items and never its own account balance, even when every aux item is zero.
            foreach (var bal in targetRows)
            {
                if (auxByAccCode.TryGetValue(bal.AccCode, out var auxGroup))
                {
                    foreach (var aux in auxGroup)
                    {
                        if (aux.End == 0m) continue;
                        rowsToWrite.Add(new RowContent(
                            aux.AccCode,
                            ParseAuxName(aux.Detail, aux.AccName),
                            aux.End,
                            aux.VoucherDate,
                            aux.VoucherText));
                    }
                }
                else if (bal.End != 0m)
                {
                    rowsToWrite.Add(new RowContent(
                        bal.AccCode,
                        bal.AccName,
                        bal.End,
                        bal.VoucherDate,
                        bal.VoucherText));
                }
            }
            // Counts written rows and sums their signed balances for the explanation sheet.
            result.RowsWritten = rowsToWrite.Count;
            result.TotalBookValue = rowsToWrite.Sum(r => r.BookValue);
        }
        else
        {
            // 普通明细表：直接取科目余额
            foreach (var bal in targetRows)
            {
                // Zero-balance accounts produce no row on ordinary sheets.
                if (bal.End == 0m) continue;
                rowsToWrite.Add(new RowContent(
                    bal.AccCode,
                    bal.AccName,
                    bal.End,
                    bal.VoucherDate,
                    bal.VoucherText));
            }
            result.RowsWritten = rowsToWrite.Count;
            result.TotalBookValue = rowsToWrite.Sum(r => r.BookValue);
        }

        // ── 计算空白/插入行 ──
        // 模板明细表在起始行下预留空白行，合计行位置不固定。
        var originalBlank = CountBlankRowsBeforeFooter(sheet, mapping.DataStartRow);
        // At least one row is always counted as available for writing.
        var blankAvailable = Math.Max(1, originalBlank);
        // The absolute value of the net depreciation balance.
        var depreciationAbs = Math.Abs(dpRows.Sum(b => b.End));
        // A depreciation row is added only when the mapping declares a depreciation area and the
        // net amount is nonzero.
        var insertDpRow = mapping.HasDepreciationArea && depreciationAbs > 0;
        var totalDataRows = rowsToWrite.Count + (insertDpRow ? 1 : 0);
        // Example: start row 8 with 3 template blanks, 5 data rows and a depreciation row gives 6
        // rows to place, so 3 rows are inserted below row 10. The total row is then 8 + 3 + 3 =
        // 14, with data in rows 8 to 13.
        var insertCount = Math.Max(0, totalDataRows - blankAvailable);

        // 只新增差额行：在最后一个可用空白行下方插入。
        if (insertCount > 0)
        {
            // insertAt is the last blank row. New rows go below it, which pushes the footer down
            // by insertCount.
            var insertAt = mapping.DataStartRow + blankAvailable - 1;
            if (insertAt < mapping.DataStartRow)
                insertAt = mapping.DataStartRow;
            sheet.Row(insertAt).InsertRowsBelow(insertCount);
        }
        // 插入行后，合计行和减值准备行的绝对位置都跟着这个结果移动。
        var totalRow = mapping.DataStartRow + originalBlank + insertCount;

        // These fields exist only for reporting on the explanation sheet and for the filled-sheet
        // decision in Export.
        result.RowsInserted = insertCount;
        result.DataStartRow = mapping.DataStartRow;
        result.BookValueCol = bookCol;
        result.AccountPrefixes = new List<string>(mapping.AccountPrefixes);
        // Aux rows can repeat a code, so the list is made distinct.
        result.MatchedAccCodes = rowsToWrite.Select(r => r.AccCode).Distinct().ToList();
        result.HasAuxDetail = mapping.HasAuxDetail;

        // 减值准备：取减值/坏账/跌价末级余额，绝对值写入每张明细表自己的减值列。
        result.ProvisionBookValue = Math.Abs(provisionRows.Sum(b => b.End));
        // Only provision codes with a nonzero balance count as matched. The value written is the
        // absolute value of their net sum.
        result.MatchedProvisionAccCodes = provisionRows
            .Where(b => b.End != 0m)
            .Select(b => b.AccCode)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // 折旧/摊销：取累计折旧/摊销末级余额，按模板声明的行位置处理。
        result.DepreciationBookValue = depreciationAbs;
        // Built the same way as the provision codes, and likewise feeds writtenAccCodes and the
        // filled-sheet check.
        result.MatchedDepreciationAccCodes = dpRows
            .Where(b => b.End != 0m)
            .Select(b => b.AccCode)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // 写数据行 + 减值准备行 + 折旧/摊销行
        var writeRow = mapping.DataStartRow;
        // Sequence numbers start at 1 on DataStartRow and rise by one per written row.
        foreach (var content in rowsToWrite)
        {
            WriteRow(sheet, writeRow, writeRow - mapping.DataStartRow + 1,
                     subjectNameCol, content.SubjectText,
                     bookCol, orignCol, content.BookValue,
                     bookSubCol,
                     voucherDateCol, content.VoucherDate, voucherContentText, content.VoucherContent);
            writeRow++;
        }

        // The depreciation row follows the data rows. It takes the mapping's label in column A and
        // a negative amount, placed in the second book-value column when one exists, otherwise in
        // the main one.
        if (insertDpRow)
        {
            sheet.Cell(writeRow, 1).Value = mapping.DepreciationRowLabel;
            sheet.Cell(writeRow, (bookSubCol ?? bookCol)).Value = -depreciationAbs;
            writeRow++;
        }

        // 识别减值准备列。
        // 必须排在『补公式』(NormalizeDetailTotalFormulas) 之前：只按模板原有的 SUM 公式列识别。
        var provCol = ResolveProvisionColumn(sheet, mapping, totalRow);
        // Totals are rewritten to span DataStartRow through the row above the total. That range
        // includes the depreciation row, so its negative amount reduces the sum.
        NormalizeDetailTotalFormulas(sheet, mapping.DataStartRow, totalRow);

        // 填减值行（在 ResolveProvisionColumn 已经拿到 provCol 之后）
        FillProvisionRow(sheet, totalRow, provCol, result.ProvisionBookValue);

        // The workbook was changed in place; the result only describes what happened.
        return result;
    }

    // =====================================================
    // 动态映射覆盖：注入前端选的减值准备科目
    // 返回的 List 是 baseMappings 的拷贝（不修改全局常量）
    // =====================================================
    private static IReadOnlyList<DeclarationSheetMapping> ApplyProvisionMappingOverrides(
        IReadOnlyList<DeclarationSheetMapping> baseMappings,
        Dictionary<string, string[]>? overrides,
        TextWriter? log)
    {
        // With no overrides the same list instance is returned unchanged.
        if (overrides == null || overrides.Count == 0)
            return baseMappings;

        // Every mapping is cloned, and only sheets named in the dictionary get a new provision
        // list. A null array becomes an empty list, which then selects no provision rows.
        var result = baseMappings.Select(CloneMapping).ToList();
        foreach (var m in result)
        {
            if (overrides.TryGetValue(m.SheetName, out var provisionAccCodes))
            {
                m.SelectedProvisionAccCodes = (provisionAccCodes ?? Array.Empty<string>())
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .Select(c => c.Trim())
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                // Logs how many provision codes remain after blanks and duplicates are removed.
                log?.WriteLine($"[AssetDeclarationExport] 减值准备映射: {m.SheetName} <- {m.SelectedProvisionAccCodes.Length} 个科目");
            }
        }
        return result;
    }

    // 注入 sheetDepreciationAccCodeOverrides（前端选的累计折旧/摊销科目）
    private static IReadOnlyList<DeclarationSheetMapping> ApplyDepreciationMappingOverrides(
        IReadOnlyList<DeclarationSheetMapping> baseMappings,
        Dictionary<string, string[]>? overrides,
        TextWriter? log)
    {
        // Mirrors the provision override step, but for the depreciation selection.
        if (overrides == null || overrides.Count == 0)
            return baseMappings;

        // Clones again, so the list produced by the provision step is not modified in place.
        var result = baseMappings.Select(CloneMapping).ToList();
        foreach (var m in result)
        {
            if (overrides.TryGetValue(m.SheetName, out var depreciationAccCodes))
            {
                // Trims, drops blanks and removes duplicates exactly like the provision and
                // main-code overrides.
                m.SelectedDepreciationAccCodes = (depreciationAccCodes ?? Array.Empty<string>())
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .Select(c => c.Trim())
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                // Logs how many depreciation codes remain after cleanup.
                log?.WriteLine($"[AssetDeclarationExport] 折旧/摊销映射: {m.SheetName} <- {m.SelectedDepreciationAccCodes.Length} 个科目");
            }
        }
        return result;
    }

    // 这里 clone 成新实例，避免把覆盖结果写回静态映射常量（跨请求不串味）
    private static DeclarationSheetMapping CloneMapping(DeclarationSheetMapping source)
    {
        // A field-by-field copy. Arrays are shared by reference, so the override methods replace
        // arrays on the clone rather than editing their contents.
        return new DeclarationSheetMapping
        {
            SheetName = source.SheetName,
            AccountPrefixes = source.AccountPrefixes,
            SelectedAccCodes = source.SelectedAccCodes,
            SelectedProvisionAccCodes = source.SelectedProvisionAccCodes,
            SelectedDepreciationAccCodes = source.SelectedDepreciationAccCodes,
            HasProvisionRow = source.HasProvisionRow,
            HasDepreciationArea = source.HasDepreciationArea,
            DepreciationRowLabel = source.DepreciationRowLabel,
            DataStartRow = source.DataStartRow,
            BookValueCol = source.BookValueCol,
            OriginalValueCol = source.OriginalValueCol,
            BookValueSubCol = source.BookValueSubCol,
            SubjectNameCol = source.SubjectNameCol,
            HasAuxDetail = source.HasAuxDetail,
            VoucherDateCol = source.VoucherDateCol,
            VoucherContentCol = source.VoucherContentCol,
            TopicName = source.TopicName,
        };
    }

    /// <summary>
    /// Sheets absent from the dictionary keep their original mapping instance. Overridden sheets
    /// get a new mapping whose AccountPrefixes and SelectedAccCodes are both the cleaned code list.
    /// </summary>
    private static IReadOnlyList<DeclarationSheetMapping> ApplyMappingOverrides(
        IReadOnlyList<DeclarationSheetMapping> baseMappings,
        Dictionary<string, string[]>? overrides,
        TextWriter? log)
    {
        // With no overrides the active mapping list itself is returned.
        if (overrides is null || overrides.Count == 0)
            return baseMappings;

        var result = new List<DeclarationSheetMapping>(baseMappings.Count);
        foreach (var m in baseMappings)
        {
            if (!overrides.TryGetValue(m.SheetName, out var accCodes))
            {
                result.Add(m);
                continue;
            }

            // Trims codes, drops blanks and removes duplicates. An empty result makes the sheet
            // select nothing, so it stays as in the template.
            var finalCodes = (accCodes ?? Array.Empty<string>())
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            result.Add(new DeclarationSheetMapping
            {
                SheetName = m.SheetName,
                TopicName = m.TopicName,
                // AccountPrefixes / SelectedAccCodes 同步取余额；HasProvisionRow/DataStartRow/BookValueCol 保持模板原样
                AccountPrefixes = finalCodes,
                SelectedAccCodes = finalCodes,
                DataStartRow = m.DataStartRow,
                BookValueCol = m.BookValueCol,
                OriginalValueCol = m.OriginalValueCol,
                BookValueSubCol = m.BookValueSubCol,
                SubjectNameCol = m.SubjectNameCol,
                HasProvisionRow = m.HasProvisionRow,
                HasDepreciationArea = m.HasDepreciationArea,
                DepreciationRowLabel = m.DepreciationRowLabel,
                HasAuxDetail = m.HasAuxDetail,
                VoucherDateCol = m.VoucherDateCol,
                VoucherContentCol = m.VoucherContentCol,
            });
            // Logs how many main codes the sheet now uses.
            log?.WriteLine($"[AssetDeclarationExport] 映射覆盖: {m.SheetName} <- {finalCodes.Length} 个科目");
        }
        return result;
    }

    // ========== 科目选择器 helpers ==========

    /// <summary>从帐套 sqlite 拿"可选科目列表"，给前端 Step 3 选科目时用</summary>
    public static List<Dictionary<string, object?>> QuerySubjects(string sqliteFullPath)
    {
        // Each entry is a dictionary keyed by column name, with ACC_MONTH added to show which
        // month was read.
        var list = new List<Dictionary<string, object?>>();
        using var conn = new SqliteConnection($"Data Source={sqliteFullPath};Mode=ReadOnly");
        conn.Open();

        // 默认 12 月；IAM_BALANCE 有数据时取最大月份
        var month = "12";
        // Uses the largest ACC_MONTH. An empty table gives a NULL maximum, whose text is empty, so
        // the default "12" stays.
        using (var maxCmd = conn.CreateCommand())
        {
            maxCmd.CommandText = "SELECT MAX(ACC_MONTH) FROM IAM_BALANCE";
            var maxMonth = maxCmd.ExecuteScalar()?.ToString();
            if (!string.IsNullOrEmpty(maxMonth)) month = maxMonth;
        }

        // 展示所有 1/2 开头的科目（含末级和父级）
        using var cmd = conn.CreateCommand();
        // Lists codes starting with 1 or 2 at every level, leaf and parent, for that month.
        cmd.CommandText = @"
                    SELECT ACC_CODE, ACC_NAME, ACC_DC, ISMX, TC_END_BALANCE
                    FROM IAM_BALANCE
                    WHERE ACC_MONTH = $month
                      AND (ACC_CODE LIKE '1%' OR ACC_CODE LIKE '2%')
                    ORDER BY ACC_CODE";
        // The month is passed as a parameter instead of being formatted into the SQL.
        cmd.Parameters.AddWithValue("$month", month);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // A NULL balance becomes 0m, and any other value is converted with Convert.ToDecimal.
            list.Add(new Dictionary<string, object?>
            {
                ["ACC_CODE"] = r["ACC_CODE"]?.ToString() ?? "",
                ["ACC_NAME"] = r["ACC_NAME"]?.ToString() ?? "",
                ["ACC_DC"] = r["ACC_DC"]?.ToString() ?? "",
                ["ISMX"] = r["ISMX"]?.ToString() ?? "0",
                ["TC_END_BALANCE"] = r["TC_END_BALANCE"] is DBNull ? 0m : Convert.ToDecimal(r["TC_END_BALANCE"]),
                ["ACC_MONTH"] = month, // 标记实际取数月份
            });
        }
        // Rows come back in ACC_CODE order, as sorted by the query.
        return list;
    }

    /// <summary>
    /// 数明细表 DataStartRow 起点向下能填的"真实空白行数"。
    /// 前 12 列中任一列有内容（合计行、下一张明细表的标题或别的数据行）就停止，
    /// 否则会把合计/差异行覆盖掉。
    /// </summary>
    private static int CountBlankRowsBeforeFooter(IXLWorksheet sheet, int startRow)
    {
        // The scan is capped at 120 rows from startRow and at the last used row. With start 8 and
        // the first text found in row 11, the result is 3. When the last used row lies above
        // startRow, the result is 0.
        var last = Math.Min(sheet.LastRowUsed()?.RowNumber() ?? startRow, startRow + 119);
        for (int r = startRow; r <= last; r++)
        {
            // Only columns A through L are checked for content.
            for (int c = 1; c <= 12; c++)
            {
                var txt = sheet.Cell(r, c).GetString();
                if (!string.IsNullOrEmpty(txt))
                    return r - startRow; // 返回非空行之前的空白行数（可能是 0）
            }
        }
        // 全空到 last
        return Math.Max(0, last - startRow + 1);
    }

    /// <summary>
    /// Same count as CountBlankRowsBeforeFooter, but never less than 1.
    /// </summary>
    private static int CountBlankRowsAvailable(IXLWorksheet sheet, int startRow)
    {
        var blankUntilFooter = CountBlankRowsBeforeFooter(sheet, startRow);
        return Math.Max(1, blankUntilFooter);
    }

    /// <summary>
    /// 明细表合计行必须按数据源的真实列维护。
    /// - 有模板公式的合计格：按实际数据行重排 SUM 范围；
    /// - 无公式但包含数值的数据列：补同一个 SUM。
    /// </summary>
    private static void NormalizeDetailTotalFormulas(IXLWorksheet sheet, int dataStartRow, int totalRow)
    {
        // Without at least one row between the data start and the total row there is no range to
        // sum.
        if (totalRow <= dataStartRow) return;

        // Columns are scanned only up to the last used one, and never past column 40.
        var lastUsedCol = Math.Min(sheet.LastColumnUsed()?.ColumnNumber() ?? 1, 40);

        // Starts with every column whose total cell already holds a SUM formula.
        var formulaCols = new HashSet<int>();
        for (int c = 1; c <= lastUsedCol; c++)
        {
            var formula = sheet.Cell(totalRow, c).FormulaA1;
            if (!string.IsNullOrWhiteSpace(formula)
                && formula.Contains("SUM(", StringComparison.OrdinalIgnoreCase))
                formulaCols.Add(c);
        }

        // Adds every column from B on that holds a literal number, not a formula, in any data row.
        // Column A is skipped because it carries the sequence numbers.
        for (int c = 2; c <= lastUsedCol; c++)
        {
            for (int r = dataStartRow; r < totalRow; r++)
            {
                var cell = sheet.Cell(r, c);
                if (cell.DataType != XLDataType.Number || cell.HasFormula) continue;
                formulaCols.Add(c);
                break;
            }
        }

        // Each chosen total becomes IF(SUM=0,"",SUM), so a zero total shows blank. For column H
        // with data in rows 8 to 13 and the total in row 14, that is
        // IF(SUM(H8:H13)=0,"",SUM(H8:H13)).
        foreach (var col in formulaCols)
        {
            var letter = sheet.Cell(totalRow, col).Address.ColumnLetter;
            var range = $"{letter}{dataStartRow}:{letter}{totalRow - 1}";
            var sum = "SUM(" + range + ")";
            sheet.Cell(totalRow, col).FormulaA1 = $"IF({sum}=0,\"\",{sum})";
        }
    }

    private static void FillProvisionRow(IXLWorksheet sheet, int grossTotalRow, int provisionColumn, decimal provisionValue)
    {
        // A zero provision writes nothing, and the template's provision row stays as it was.
        if (provisionValue == 0m) return;
        // No row starting with "减：" near the total means the value is silently not written.
        var provisionRow = FindProvisionRow(sheet, grossTotalRow);
        if (provisionRow is null) return;
        sheet.Cell(provisionRow.Value, provisionColumn).Value = provisionValue;
    }

    private static int? FindProvisionRow(IXLWorksheet sheet, int grossTotalRow)
    {
        // Searches from the total row itself down to five rows below it, bounded by the last used
        // row.
        var last = Math.Min(sheet.LastRowUsed()?.RowNumber() ?? grossTotalRow, grossTotalRow + 5);
        for (int r = grossTotalRow; r <= last; r++)
        {
            var text = sheet.Cell(r, 1).GetString().Trim();
            // Column A is trimmed first, so leading spaces before "减：" still match.
            if (text.StartsWith("减：", StringComparison.Ordinal)) return r;
        }
        return null;
    }

    private static int ResolveProvisionColumn(IXLWorksheet sheet, DeclarationSheetMapping mapping, int grossTotalRow)
    {
        // Must run before NormalizeDetailTotalFormulas. Afterwards every numeric column carries a
        // SUM, and only the template's own formulas would no longer be distinguishable.
        var lastCol = Math.Min(sheet.LastColumnUsed()?.ColumnNumber() ?? mapping.BookValueCol, 40);
        var cols = new List<int>();
        for (int c = 1; c <= lastCol; c++)
        {
            var text = sheet.Cell(grossTotalRow, c).FormulaA1;
            if (!string.IsNullOrWhiteSpace(text) && text.Contains("SUM(", StringComparison.OrdinalIgnoreCase))
                cols.Add(c);
        }

        // Prefers the second book-value column, or failing that the main book column, when its
        // total holds a SUM. Otherwise it takes the leftmost SUM column, and with no SUM at all it
        // falls back to the book column.
        var bookCol = mapping.BookValueSubCol ?? mapping.BookValueCol;
        if (cols.Contains(bookCol)) return bookCol;
        if (cols.Count > 0) return cols.Min();
        return bookCol;
    }

    // ---------------- 写行 ----------------

    private static void WriteRow(IXLWorksheet sheet, int row, int sequenceNumber,
        int subjectCol, string subjectText,
        int bookCol, int? originalValueCol, decimal bookValue,
        int? bookValueSubCol = null, // 辅助明细表：账面价值第二列
        int? voucherDateCol = null, string? voucherDate = null,  // 凭证日期列
        int? voucherContentCol = null, string? voucherContent = null) // 凭证内容列
    {
        // Column A always receives the 1-based sequence number.
        sheet.Cell(row, 1).Value = sequenceNumber;

        // An empty subject text leaves the template cell unchanged.
        if (!string.IsNullOrEmpty(subjectText))
            sheet.Cell(row, subjectCol).Value = subjectText;

        // The original-value column, when present, receives the same amount as the book value.
        if (originalValueCol is { } originalCol)
        {
            sheet.Cell(row, originalCol).Value = bookValue; // 原值列（未折旧时等额）
        }
        sheet.Cell(row, bookCol).Value = bookValue;

        // Aux-style sheets repeat the book value in a second column.
        if (bookValueSubCol is { } subCol)
        {
            sheet.Cell(row, subCol).Value = bookValue; // 账面价值第二列（辅助核算型）
        }

        // Voucher dates that parse become real Excel dates. Anything else is written as the raw
        // text.
        if (voucherDateCol is { } dateCol && !string.IsNullOrEmpty(voucherDate))
        {
            if (DateTime.TryParse(voucherDate, out var dt))
                sheet.Cell(row, dateCol).Value = dt;
            else
                sheet.Cell(row, dateCol).Value = voucherDate;
        }
        // The explanation is written only when both a column and a non-empty text are present.
        if (voucherContentCol is { } contentCol && !string.IsNullOrEmpty(voucherContent))
            sheet.Cell(row, contentCol).Value = voucherContent;
    }

    /// <summary>检查模板中的"评估基准日"是否填入 - 参数设置 sheet 的 K7/M7/O7。</summary>
    private static void CheckAndFillBaselineDate(XLWorkbook wb, DeclarationExportResult result)
    {
        // Only inspects the cells and adds warnings; it never writes a date.
        var ws = wb.Worksheets.FirstOrDefault(w => w.Name == "参数设置");
        if (ws is null)
        {
            result.Warnings.Add("模板缺少 '参数设置' sheet - 无法校验评估基准日。");
            return;
        }

        // Year, month and day are read as trimmed text from K7, M7 and O7.
        var y = ws.Cell("K7").GetValue<string>().Trim();
        var m = ws.Cell("M7").GetValue<string>().Trim();
        var d = ws.Cell("O7").GetValue<string>().Trim();
        // Any blank part produces one warning and stops further checks.
        if (string.IsNullOrEmpty(y) || string.IsNullOrEmpty(m) || string.IsNullOrEmpty(d))
        {
            result.Warnings.Add("'参数设置' sheet 中评估基准日为空（K7/M7/O7）- 请手动确认基准日。");
            return;
        }

        // 校验是不是年月日数字（防止写错格式）
        if (!int.TryParse(y, out _) || !int.TryParse(m, out _) || !int.TryParse(d, out _))
        {
            // Reached when any part is not an integer. The warning shows the three parts joined
            // with dashes.
            result.Warnings.Add($"'参数设置' sheet 中评估基准日格式异常：{y}-{m}-{d}");
        }
    }

    /// <summary>
    /// 填参数设置 + 所有汇总表头（A2 评估基准日 / A4-A5 被评估单位）。
    /// 不仅参数设置 sheet (K5/K6/K7)，所有汇总 sheet 的 A2/A4/A5 也同步填写。
    /// </summary>
    private static void FillCoverInfo(XLWorkbook wb, DeclarationExportRequest req, string baselineDate)
    {
        // 被评估企业：优先 accountName（帐套名 = 评估主体），其次 evaluatedTarget（项目立项时指定的标的）
        var effectiveName = !string.IsNullOrEmpty(req.AccountName)
            ? req.AccountName
            : !string.IsNullOrWhiteSpace(req.EvaluatedTarget) ? req.EvaluatedTarget : "（被评估单位）";

        // 参数设置 sheet (K5/K7/K6)
        var paramSheet = wb.Worksheets.FirstOrDefault(ws => ws.Name == "参数设置");
        // K5 always receives the company name. K6 is written only when an evaluator organization
        // is given, and K7/M7/O7 only when the baseline date parses.
        if (paramSheet is not null)
        {
            paramSheet.Cell("K5").Value = effectiveName;
            if (!string.IsNullOrEmpty(req.EvaluatorOrg))
                paramSheet.Cell("K6").Value = req.EvaluatorOrg;
            if (DateTime.TryParse(baselineDate, out var dt))
            {
                paramSheet.Cell("K7").Value = dt.Year;
                paramSheet.Cell("M7").Value = dt.Month;
                paramSheet.Cell("O7").Value = dt.Day;
            }
        }

        // Summary-sheet headers are refreshed with the same date and name used on the parameter
        // sheet.
        UpdateSummaryHeaderSheets(wb, req, baselineDate, effectiveName);
    }

    /// <summary>
    /// 遍历所有汇总 sheet 更新 A2（评估基准日）/ A4-A5（被评估单位）。
    /// 汇总 sheet 的表头必须和参数设置同步，否则打开就会看到基准日 / 企业名不一致。
    /// </summary>
    private static void UpdateSummaryHeaderSheets(XLWorkbook wb, DeclarationExportRequest req, string baselineDate, string effectiveName)
    {
        // A parseable date is rewritten in Chinese form, e.g. "2024-06-30" becomes 2024年6月30日.
        // Otherwise the text passes through unchanged.
        var baselineHuman = FormatHumanDate(baselineDate);
        // Falls back to the placeholder when the name is empty.
        var companyValue = string.IsNullOrEmpty(effectiveName) ? "（被评估单位）" : effectiveName;

        foreach (var ws in wb.Worksheets)
        {
            // Only sheets that IsSummarySheet accepts are touched.
            if (!IsSummarySheet(ws.Name)) continue;

            // A2 = 评估基准日
            var a2 = ws.Cell("A2");
            if (a2 is not null)
            {
                var cur = a2.GetValue<string>() ?? "";
                // A2 is replaced only when it already contains 基准日, so sheets using A2 for
                // something else keep it.
                if (cur.StartsWith("评估基准日", StringComparison.Ordinal) || cur.Contains("基准日"))
                    a2.Value = "评估基准日：" + baselineHuman;
            }

            // A4/A5 = 被评估单位（以"被评估单位"开头的单元格才覆盖）
            foreach (var addr in new[] { "A4", "A5" })
            {
                // A4 and A5 are each overwritten only when they begin with 被评估单位.
                var cell = ws.Cell(addr);
                var cur = cell?.GetValue<string>() ?? "";
                if (cur.StartsWith("被评估单位", StringComparison.Ordinal))
                    cell!.Value = "被评估单位：" + companyValue;
            }
        }
    }

    /// <summary>
    /// Any name containing 汇总, the parameter sheet itself, or any name starting with 表 counts as a
    /// summary sheet.
    /// </summary>
    private static bool IsSummarySheet(string name)
        => name.Contains("汇总") || name == "参数设置" || name.StartsWith("表", StringComparison.Ordinal);

    /// <summary>
    /// Converts a parseable date into the year-month-day wording used in the A2 headers.
    /// </summary>
    private static string FormatHumanDate(string iso)
    {
        if (DateTime.TryParse(iso, out var d))
            return $"{d.Year}年{d.Month}月{d.Day}日";
        return iso;
    }

    /// <summary>
    /// 解析 IAM_AUX_BALANCE 的 AUX_DETAIL 辅助核算明细 JSON，取 ITEM_NAME（资产名称）。
    /// AUX_DETAIL 为空时回退到科目原名称；无法解析或没有 ITEM_NAME 时返回 AUX_DETAIL 原文。
    /// </summary>
    private static string ParseAuxName(string? auxDetail, string accName)
    {
        // Blank detail falls back to the account name.
        if (string.IsNullOrWhiteSpace(auxDetail)) return accName;

        try
        {
            var trimmed = auxDetail.Trim();
            // Only text that begins with [ or { is treated as JSON. Other text skips parsing and
            // is returned as it is.
            if (trimmed.StartsWith("[", StringComparison.Ordinal) ||
                trimmed.StartsWith("{", StringComparison.Ordinal))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(trimmed);
                // For an array, the first element that has ITEM_NAME wins, e.g.
                // [{"ITEM_NAME":"X"}] gives X. A JSON null value falls back to the account name,
                // and a non-object element throws into the catch.
                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var item in doc.RootElement.EnumerateArray())
                    {
                        if (item.TryGetProperty("ITEM_NAME", out var name))
                            return name.GetString() ?? accName;
                    }
                }
                else if (doc.RootElement.TryGetProperty("ITEM_NAME", out var name))
                {
                    // The same null rule applies when the root is a single object.
                    return name.GetString() ?? accName;
                }
            }
        }
        catch { /* 解析失败静默退回 */ }

        // 未识别时直接返回 AUX_DETAIL 原生内容
        return auxDetail;
    }

    /// <summary>对比账套中有余额的末级科目 与 实际写入明细表的科目集，差集即未写入的科目清单。</summary>
    private static void ComputeUnmappedSubjects(
        DeclarationExportResult result,
        List<BalanceRow> balances,
        string targetMonth,
        HashSet<string> writtenAccCodes)
    {
        // Uses the same month fallback as FillOneSheet, so balances are compared with what was
        // actually written.
        var month = targetMonth;
        if (balances.Count > 0 && balances.All(b => b.AccMonth != targetMonth))
        {
            var maxMonth = balances.Max(b => string.IsNullOrEmpty(b.AccMonth) ? "00" : b.AccMonth);
            month = maxMonth ?? "00";
        }

        // Keeps leaf rows of that month with a nonzero balance whose code was written nowhere.
        // They are sorted by absolute balance and capped at 100.
        var unmapped = balances
            .Where(b => b.IsMx && b.AccMonth == month
                        && b.End != 0m
                        && !writtenAccCodes.Contains(b.AccCode))
            .OrderByDescending(b => Math.Abs(b.End))
            .Take(100)
            .Select(b => new UnmappedSubjectInfo
            {
                AccCode = b.AccCode,
                AccName = b.AccName,
                EndBalance = b.End,
                AccMonth = b.AccMonth,
            })
            .ToList();

        result.UnmappedSubjects = unmapped;
        if (unmapped.Count > 0)
        {
            // The warning samples the first five. The count gets a "+" when it reaches the 100
            // cap, since more may exist.
            var sample = string.Join("、", unmapped.Take(5).Select(u => $"{u.AccCode} {u.AccName}"));
            result.Warnings.Add(
                $"帐套中有 {unmapped.Count}{(unmapped.Count >= 100 ? "+" : "")} 条有余额末级科目未被申报表映射覆盖（前 5：{sample}）。" +
                $"可在导出文件的『_导出说明』sheet 查看完整清单，并据其在 DeclarationSheetMappings.cs 补充映射。");
        }
    }

    /// <summary>IAM_BALANCE 直接求和资产 / 负债 / 所有者权益三项合计（不读 Excel 文本）。</summary>
    private static BalanceSheetTotals ComputeBalanceSheetTotals(List<BalanceRow> balances, string targetMonth)
    {
        // Same month fallback as the other two consumers of the balances.
        var month = targetMonth;
        if (balances.Count > 0 && balances.All(b => b.AccMonth != targetMonth))
        {
            month = balances.Select(b => string.IsNullOrEmpty(b.AccMonth) ? "00" : b.AccMonth)
                            .DefaultIfEmpty(targetMonth).Max() ?? targetMonth;
        }

        // The chosen month is recorded so the explanation sheet can show it beside the totals.
        var totals = new BalanceSheetTotals { AccMonth = month };
        foreach (var b in balances)
        {
            if (b.AccMonth != month) continue;
            if (!b.IsMx) continue;
            if (b.End == 0m) continue;
            if (b.AccCode.Length == 0) continue;
            // The first code character picks the bucket: 1 for assets, 2 for liabilities, 4 for
            // equity. Signed leaf balances are summed, and codes starting with anything else are
            // ignored.
            switch (b.AccCode[0])
            {
                case '1': totals.AssetTotal += b.End; break;
                case '2': totals.LiabilityTotal += b.End; break;
                case '4': totals.EquityTotal += b.End; break;
            }
        }
        return totals;
    }

    /// <summary>把有数据填入的明细表 sheet 的 Visibility 设为 visible（模板默认 hidden）。</summary>
    private static void UnhideFilledDetailSheets(XLWorkbook wb, List<string> filledSheetNames, TextWriter? log)
    {
        // Nothing to do when no sheet was filled.
        if (filledSheetNames.Count == 0) return;
        foreach (var ws in wb.Worksheets)
        {
            // Names are compared exactly. Sheets already visible are left alone and not logged.
            if (!filledSheetNames.Contains(ws.Name)) continue;
            if (ws.Visibility == XLWorksheetVisibility.Visible) continue;
            ws.Visibility = XLWorksheetVisibility.Visible;
            log?.WriteLine($"[AssetDeclarationExport] unhide sheet: {ws.Name}");
        }
    }

    /// <summary>参数设置 sheet 的 H 列「选取标识」对已填入的明细表打 √。</summary>
    private static void MarkParamSheetCheckboxes(XLWorkbook wb, List<string> filledSheetNames, TextWriter? log)
    {
        // Skips the scan when no sheet was filled.
        if (filledSheetNames.Count == 0) return;
        var paramSheet = wb.Worksheets.FirstOrDefault(ws => ws.Name == "参数设置");
        if (paramSheet is null)
        {
            log?.WriteLine("[AssetDeclarationExport] MarkParamSheetCheckboxes: 模板缺少『参数设置』sheet，跳过");
            return;
        }
        // Rows 5 to the last used row are scanned. If that row is below 5 or above 200, 200 is
        // used instead.
        var lastRow = paramSheet.LastRowUsed()?.RowNumber() ?? 0;
        if (lastRow < 5 || lastRow > 200) lastRow = 200;

        int marked = 0;
        for (int r = 5; r <= lastRow; r++)
        {
            // Column A must equal a filled sheet's name exactly after trimming.
            var nameA = paramSheet.Cell(r, 1).GetString().Trim();
            if (string.IsNullOrEmpty(nameA)) continue;
            if (!filledSheetNames.Contains(nameA)) continue;
            // Column H (8) receives the √.
            var cell = paramSheet.Cell(r, 8);
            // Cells already holding √ are not rewritten and not counted.
            if (cell.GetString() != "√")
            {
                cell.Value = "√";
                marked++;
            }
        }
        if (marked > 0)
            log?.WriteLine($"[AssetDeclarationExport] MarkParamSheetCheckboxes: 已勾选 {marked} 张明细表（√）");
    }

    /// <summary>在导出文件追加一个『_导出说明』sheet，列出取数来源 + 资产负债表合计 + 未写入科目 + 警告，方便审计。</summary>
    private static void AppendExportReadmeSheet(XLWorkbook wb, DeclarationExportRequest req, DeclarationExportResult result)
    {
        // Any existing explanation sheet is deleted first, so adding the new one does not collide
        // with its name.
        var existing = wb.Worksheets.FirstOrDefault(ws => ws.Name == "_导出说明");
        if (existing is not null) wb.Worksheets.Delete("_导出说明");
        var ws = wb.Worksheets.Add("_导出说明");

        int r = 1;
        ws.Cell(r, 1).Value = $"资产评估申报表导出说明 — {req.AccountName} ({req.AccountYear})";
        ws.Cell(r, 1).Style.Font.Bold = true;
        ws.Cell(r, 1).Style.Font.FontSize = 14;
        r++;
        // The month shown is characters 5–6 of the baseline string, e.g. "2024-06-30" gives "06".
        ws.Cell(r, 1).Value = "评估基准日：" + (result.BaselineDate) + "    取数月份：" + (result.BaselineDate?.Substring(5, 2));
        r++;
        ws.Cell(r, 1).Value = $"填入数据的明细表：{result.FilledSheetNames.Count} 张    未匹配科目：{result.UnmappedSubjects.Count} 条";
        ws.Cell(r, 1).Style.Font.FontColor = XLColor.FromHtml("#444");
        r += 2;
        ws.Cell(r, 1).Value = "▌资产负债表三项合计（IAM_BALANCE 直接求和）";
        ws.Cell(r, 1).Style.Font.Bold = true;
        r++;
        // The totals table is written only when result.Totals holds a value.
        if (result.Totals is { } t)
        {
            ws.Cell(r, 1).Value = "项目"; ws.Cell(r, 1).Style.Font.Bold = true;
            ws.Cell(r, 2).Value = "期末余额(元)"; ws.Cell(r, 2).Style.Font.Bold = true;
            ws.Cell(r, 3).Value = "期末余额(万元)"; ws.Cell(r, 3).Style.Font.Bold = true;
            ws.Cell(r, 4).Value = "取数月份"; ws.Cell(r, 4).Style.Font.Bold = true;
            for (int c = 1; c <= 4; c++)
            {
                ws.Cell(r, c).Style.Fill.BackgroundColor = XLColor.FromHtml("#DDEBF7");
                ws.Cell(r, c).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            }
            r++;
            WriteTotalsRow(ws, r++, "资产合计", t.AssetTotal, t.AccMonth);
            WriteTotalsRow(ws, r++, "负债合计", t.LiabilityTotal, t.AccMonth);
            WriteTotalsRow(ws, r++, "净资产（所有者权益）合计", t.EquityTotal, t.AccMonth);
            // 等式校验
            var diff = t.AssetTotal - (t.LiabilityTotal + t.EquityTotal);
            // The difference is assets minus liabilities plus equity. Anything under 1 yuan in
            // absolute value counts as balanced: 1000 − (600 + 399.5) = 0.5 is shown as ✓.
            ws.Cell(r, 1).Value = "校验: 资产 - (负债+净资产)";
            ws.Cell(r, 2).Value = diff;
            ws.Cell(r, 3).Value = Math.Abs(diff) < 1m ? "✓ 平衡" : "⚠ 不平";
            r += 2;
        }
        else
        {
            ws.Cell(r, 1).Value = "（IAM_BALANCE 为空，无法计算）";
            ws.Cell(r, 1).Style.Font.Italic = true; r += 2;
        }

        ws.Cell(r, 1).Value = "▌已处理明细表"; ws.Cell(r, 1).Style.Font.Bold = true; r++;
        // The header order must match the cells array below, column for column.
        var hdrs = new[] { "Sheet 名", "主题 TopicName", "起始行", "账面价值列#", "是否辅助核算", "写入行数", "其中新增行数", "账面价值合计", "匹配 ACC_CODE", "减值准备合计", "减值准备 ACC_CODE", "折旧/摊销合计", "折旧/摊销 ACC_CODE", "科目前缀" };
        for (int i = 0; i < hdrs.Length; i++)
        {
            var c = ws.Cell(r, i + 1);
            c.Value = hdrs[i];
            c.Style.Font.Bold = true;
            c.Style.Fill.BackgroundColor = XLColor.FromHtml("#E7EAF1");
            c.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        }
        r++;
        foreach (var s in result.Sheets)
        {
            // Decimal amounts are cast to double, and the book-value column number is turned into
            // a letter.
            var cells = new object[]
            {
                s.SheetName, s.TopicName, s.DataStartRow, ColLetter(s.BookValueCol),
                s.HasAuxDetail ? "是" : "否",
                s.RowsWritten, s.RowsInserted, (double)s.TotalBookValue,
                string.Join("、", s.MatchedAccCodes),
                (double)s.ProvisionBookValue,
                string.Join("、", s.MatchedProvisionAccCodes),
                (double)s.DepreciationBookValue,
                string.Join("、", s.MatchedDepreciationAccCodes),
                string.Join(",", s.AccountPrefixes),
            };
            for (int i = 0; i < cells.Length; i++)
            {
                // Every value in this table is written as its ToString text, so the numbers here
                // are text cells.
                ws.Cell(r, i + 1).Value = cells[i]?.ToString() ?? "";
            }
            r++;
        }
        r++;
        ws.Cell(r, 1).Value = "▌未写入明细表的末级科目（有余额但映射漏配）";
        ws.Cell(r, 1).Style.Font.Bold = true;
        r++;
        var umHdrs = new[] { "ACC_CODE", "ACC_NAME", "期末余额", "月份" };
        for (int i = 0; i < umHdrs.Length; i++)
        {
            var c = ws.Cell(r, i + 1);
            c.Value = umHdrs[i];
            c.Style.Font.Bold = true;
            c.Style.Fill.BackgroundColor = XLColor.FromHtml("#FCE7E7");
            c.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        }
        r++;
        // An explicit placeholder row is written when nothing is unmapped.
        if (result.UnmappedSubjects.Count == 0)
        {
            ws.Cell(r, 1).Value = "（无）—— 所有有余额的末级科目均被正确写入明细表";
            ws.Cell(r, 1).Style.Font.Italic = true; r++;
        }
        else
        {
            foreach (var u in result.UnmappedSubjects)
            {
                ws.Cell(r, 1).Value = u.AccCode;
                ws.Cell(r, 2).Value = u.AccName;
                ws.Cell(r, 3).Value = u.EndBalance;
                ws.Cell(r, 4).Value = u.AccMonth;
                r++;
            }
        }
        r++;
        ws.Cell(r, 1).Value = "▌警告与提示"; ws.Cell(r, 1).Style.Font.Bold = true; r++;
        if (result.Warnings.Count == 0)
        {
            ws.Cell(r, 1).Value = "（无）"; ws.Cell(r, 1).Style.Font.Italic = true; r++;
        }
        else
        {
            // Each warning is written on its own row, in the order it was added.
            foreach (var w in result.Warnings)
            {
                ws.Cell(r, 1).Value = "• " + w;
                r++;
            }
        }
        // Widths are fitted after all rows are written.
        ws.Columns().AdjustToContents();
        // 把说明放到第一张以便审计
        ws.Position = 0;
    }

    private static string ColLetter(int col)
    {
        // Converts a 1-based column number to letters; zero or negative gives "". Trace for 28: 27
        // % 26 = 1 gives B and col becomes 1, then 0 gives A, so the result is "AB".
        if (col <= 0) return "";
        var sb = new StringBuilder();
        while (col > 0)
        {
            col--;
            sb.Insert(0, (char)('A' + (col % 26)));
            col /= 26;
        }
        return sb.ToString();
    }

    /// <summary>三项合计行：同时写元和万元双列，让读取报告/审计时不用再换算。</summary>
    private static void WriteTotalsRow(IXLWorksheet ws, int r, string label, decimal valueYuan, string month)
    {
        ws.Cell(r, 1).Value = label;
        ws.Cell(r, 2).Value = valueYuan;
        // The second column shows the value in units of 10,000 yuan, so 1,234,500 becomes 123.45.
        ws.Cell(r, 3).Value = valueYuan / 10000m;
        ws.Cell(r, 4).Value = month;
        ws.Cell(r, 2).Style.NumberFormat.SetFormat("#,##0.00");
        ws.Cell(r, 3).Style.NumberFormat.SetFormat("#,##0.0000");
        ws.Cell(r, 2).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
        ws.Cell(r, 3).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
    }

    /// <summary>
    /// One IAM_BALANCE row. End is the signed period-end balance, and the voucher fields stay empty
    /// when no voucher matched.
    /// </summary>
    private sealed class BalanceRow
    {
        public string AccCode { get; set; } = "";
        public string AccName { get; set; } = "";
        public string AccDc { get; set; } = "";
        public string AccMonth { get; set; } = "";
        public decimal Begin { get; set; }
        public decimal Dr { get; set; }
        public decimal Cr { get; set; }
        public decimal End { get; set; }
        public bool IsMx { get; set; }
        public string VoucherNo { get; set; } = "";
        public string VoucherDate { get; set; } = "";
        public string VoucherText { get; set; } = "";
    }

    /// <summary>
    /// One IAM_AUX_BALANCE row. Name and side are copied from the matching account row, since the
    /// aux table query does not read them.
    /// </summary>
    private sealed class AuxBalanceRow
    {
        public string AccCode { get; set; } = "";
        public string AccName { get; set; } = "";
        public string AccDc { get; set; } = "";
        public int AuxId { get; set; }
        public string AuxDetail { get; set; } = "";
        public string AccMonth { get; set; } = "";
        public decimal End { get; set; }
        public string VoucherNo { get; set; } = "";
        public string VoucherDate { get; set; } = "";
        public string VoucherText { get; set; } = "";
    }

    /// <summary>
    /// One detail-sheet line waiting to be written. Null code or text becomes an empty string.
    /// </summary>
    private sealed class RowContent
    {
        public string AccCode { get; }
        public string SubjectText { get; }
        public decimal BookValue { get; }
        public string? VoucherDate { get; }
        public string? VoucherContent { get; }

        public RowContent(string accCode, string subjectText, decimal bookValue, string? voucherDate, string? voucherContent)
        {
            AccCode = accCode ?? "";
            SubjectText = subjectText ?? "";
            BookValue = bookValue;
            VoucherDate = voucherDate;
            VoucherContent = voucherContent;
        }
    }
}
