/*
 * Converts a financial data package, read through SqlAnywhereReader, into a SQLite database, and
 * separately reads the start year, company name and software type from it. ConvertToSqlite3 resets
 * the output file and runs Decode on packages whose c_cwkmk table is empty. It then makes several
 * passes over the source: it collects auxiliary combinations from t_hsmx, writes subjects and
 * opening balances, writes voucher lines tagged with a combination id, and writes auxiliary
 * openings and dimension tables. The comboIds and comboTypes dictionaries carry combination ids
 * from pass to pass, so the calls must keep their order.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using RenreZa.AccountDb;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;

namespace RenreZa.Tallanex;

/// <summary>
/// 鼎信诺(TALLANEX/SAP SQL Anywhere) → SQLite 财务库转换。
/// 链路与金蝶/大华 ConvertToSqlite3 同构，采用流式适配：通用模块直接读库，
/// 仅未转换包(c_cwkmk 空)委派 Decode 在库内补字段后再走同一套读取逻辑。
/// </summary>
public static class AccountTallanexClass
{
    /// <summary>
    /// Returns data from the first c_zdb row only and throws when the table has no rows; the return
    /// inside the loop ends it after one pass.
    /// </summary>
    public static (int beginYear, string enterpriseName, string softType) ReadAccountInfo(string sjqsDbPath, string dbaPassword)
    {
        using var reader = new SqlAnywhereReader(sjqsDbPath, dbaPassword);
        foreach (var row in reader.Query("SELECT beginyear, zth, ztname, softtype FROM c_zdb"))
        {
            int beginYear = ToInt(row[0]);
            string enterpriseName = TrimToEmpty(row[2]);
            string softType = TrimToEmpty(row[3]);

            // 企业名称按 ztname → glpref.fcompany → zdb.zth(非占位) 三档回落，只取首个账套。
            if (string.IsNullOrEmpty(enterpriseName))
            {
                // Second fallback: the first non-blank glpref.fcompany; a failing query only
                // yields an empty string, so the next fallback still runs.
                enterpriseName = TryScalar(reader, "SELECT TOP 1 fcompany FROM glpref WHERE fcompany IS NOT NULL AND TRIM(fcompany) <> ''");
            }
            if (string.IsNullOrEmpty(enterpriseName))
            {
                // zth 可能是授权码或伪串"CompanyName"，占位时跳过。
                string zth = TrimToEmpty(row[1]);
                // Third fallback: zth is used only when it is not a placeholder; for example
                // "12.5" is skipped and the name stays empty.
                if (zth.Length > 0 && !IsPlaceholderZth(zth)) enterpriseName = zth;
            }

            return (beginYear, enterpriseName, softType);
        }
        throw new InvalidOperationException("c_zdb 表为空：该数据包不是鼎信诺导出的财务数据");
    }

    /// <summary>c_zdb.zth 伪串识别：鼎信诺数据包解码时写入的占位（"CompanyName"）或纯授权码占位。</summary>
    private static bool IsPlaceholderZth(string zth)
    {
        // Blank text, the two fixed literals, or text made only of digits and dots all count as
        // placeholders; for example "2021.01" is true and "A01" is false.
        if (string.IsNullOrWhiteSpace(zth)) return true;
        if (zth.Equals("CompanyName", StringComparison.OrdinalIgnoreCase)) return true;
        if (zth.Equals("AccountName", StringComparison.OrdinalIgnoreCase)) return true;
        foreach (char ch in zth)
            if (!char.IsDigit(ch) && ch != '.') return false;
        return true;
    }

    private static string TryScalar(SqlAnywhereReader reader, string sql)
    {
        // Any exception from the query becomes an empty string, so callers treat it like a missing
        // value.
        try { return TrimToEmpty(reader.Scalar(sql)); } catch { return ""; }
    }

    /// <summary>
    /// Order matters: the output is reset, undecoded packages are patched in place, and the passes
    /// run in sequence, with auxiliary openings before dimension tables so that combinations they
    /// add also get dimension rows.
    /// </summary>
    public static void ConvertToSqlite3(string sjqsDbPath, string dbaPassword, string sqlitePath)
    {
        Console.WriteLine($"Converting TALLANEX database {sjqsDbPath} to SQLite...");
        Console.WriteLine($"Output: {sqlitePath}");
        // An existing output is cleared first because the CREATE TABLE statements below have no IF
        // NOT EXISTS and would fail against leftover tables.
        if (File.Exists(sqlitePath))
        {
            AccountDatabase.DropAllTables(sqlitePath);
            ClearSqliteSidecarFiles(sqlitePath);
        }
        AccountDbBootstrap.EnsureInitialized();

        using var sa = new SqlAnywhereReader(sjqsDbPath, dbaPassword);

        // 自愈：检测"未转换包"（c_cwkmk 空），转换库内补字段
        if (Convert.ToInt64(sa.Scalar("SELECT COUNT(*) FROM c_cwkmk") ?? 0L) == 0)
        {
            // A zero count on c_cwkmk marks a package that has not been converted; when Decode
            // returns false the conversion stops with an exception rather than writing an empty
            // ledger.
            Console.WriteLine("[Tallanex] 检测到未转换包（c_cwkmk 空），执行 Decode ...");
            var tallanex = new ClassTallanex(sa);
            if (!tallanex.Decode(0))
                throw new InvalidOperationException("该鼎信诺数据包为未转换的原始导出，且其财务软件类型暂不支持自动转换（详见上方日志）");
            Console.WriteLine("[Tallanex] Decode 完成，继续标准链路转换");
        }

        // Cache of column names per table, case-insensitive, so each table's catalog is queried
        // once however many HasCol checks follow.
        var columnCache = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        bool HasCol(string table, string col)
        {
            // A table that does not exist caches an empty set, so every column check on it returns
            // false and the dependent pass is skipped.
            if (!columnCache.TryGetValue(table, out var cols))
            {
                cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Single quotes are doubled because the table name is spliced into the SQL text.
                var quotedTable = (table ?? string.Empty).Replace("'", "''");
                foreach (var row in sa.Query($"SELECT column_name FROM systable t JOIN syscolumn c ON t.table_id = c.table_id WHERE t.table_name = '{quotedTable}'"))
                    cols.Add(TrimToEmpty(row[0]));
                columnCache[table] = cols;
            }
            return cols.Contains(col);
        }

        using var sqlite = new SqliteConnection($"Data Source={sqlitePath};Pooling=False;");
        sqlite.Open();
        // Journaling and sync are turned off for the bulk load and restored to DELETE/FULL at the
        // end of the method.
        using (var m = sqlite.CreateCommand())
        { m.CommandText = "PRAGMA busy_timeout=5000; PRAGMA journal_mode=OFF; PRAGMA synchronous=OFF; PRAGMA cache_size=-64000; PRAGMA temp_store=MEMORY;"; m.ExecuteNonQuery(); }

        // === 第一遍：从 t_hsmx 提取唯一辅助组合，建立 "combo string → 序号" 映射 ===
        var comboIds = new Dictionary<string, int>();
        // Reverse map from combination id to its sorted (type, code) members, used to build
        // t_itemdetail columns and xm rows.
        var comboTypes = new Dictionary<int, List<(string type, string bh)>>();
        BuildAuxDimension(sa, HasCol, comboIds, comboTypes);

        // Display names for members (keyed "type|code") and for types; missing entries fall back
        // to the raw codes in WriteAuxDimensionTables.
        var itemNames  = LoadAuxItems(sa, HasCol);
        var classNames = LoadAuxClasses(sa, HasCol);

        // === 第二遍：从 c_cwkmk 写 km / kmye ===
        WriteKmAndKmye(sa, sqlite, HasCol);

        // === 第三遍：写 jzpz（c_cwpz 分录，按 t_hsmx 匹配辅助序号）===
        WriteVouchers(sa, sqlite, HasCol, comboIds);

        // === 第五遍：写 t_fzye（辅助期初）：先于第四遍，补登记的组合才进入 xm / t_itemdetail ===
        WriteAuxOpenings(sa, sqlite, HasCol, comboIds, comboTypes);

        // === 第四遍：写 xm / t_itemclass / t_itemdetail ===
        WriteAuxDimensionTables(sqlite, comboIds, comboTypes, itemNames, classNames);

        // Restores durable journaling and sync once all writes are committed.
        using (var m = sqlite.CreateCommand()) { m.CommandText = "PRAGMA journal_mode=DELETE; PRAGMA synchronous=FULL;"; m.ExecuteNonQuery(); }
        Console.WriteLine("TALLANEX → SQLite conversion done.");
    }

    /// <summary>
    /// Gives every distinct set of auxiliary members that appears on one voucher line an id, in the
    /// order the combinations are first met.
    /// </summary>
    private static void BuildAuxDimension(SqlAnywhereReader sa, Func<string, string, bool> hasCol,
                                          Dictionary<string, int> comboIds, Dictionary<int, List<(string type, string bh)>> comboTypes)
    {
        // Without hsxmlxbh there are no auxiliary rows; comboIds stays empty and every voucher
        // gets a NULL fdetailid.
        if (!hasCol("t_hsmx", "hsxmlxbh")) return;

        // 收集每条分录的辅助组合（有序集合 "type|bh;type2|bh2"），按分录唯一键聚合
        var voucherCombos = new Dictionary<string, SortedSet<(string, string)>>();
        // The line sequence column falls back from bh to xh to a constant 0; with the constant,
        // all rows of one voucher and subject share a key and their members merge into one
        // combination.
        var bhCol = hasCol("t_hsmx", "bh") ? "bh" : (hasCol("t_hsmx", "xh") ? "xh" : "CAST(0 AS INTEGER)");
        foreach (var row in sa.Query($"SELECT kjyear, kjmonth, pzzl, pzbh, {bhCol} AS bh, kmbh, hsxmlxbh, hsxmbh FROM t_hsmx"))
        {
            var key = VKey(row[0], row[1], row[2], row[3], row[4], row[5]);
            var combo = (TrimToEmpty(row[6]), TrimToEmpty(row[7]));
            // Rows lacking a type or member code are ignored, so a line whose rows are all blank
            // gets no combination.
            if (string.IsNullOrEmpty(combo.Item1) || string.IsNullOrEmpty(combo.Item2)) continue;
            // A SortedSet orders the members and drops duplicates, so the same members in any row
            // order give the same combination string.
            if (!voucherCombos.TryGetValue(key, out var set)) voucherCombos[key] = set = new SortedSet<(string, string)>();
            set.Add(combo);
        }

        foreach (var combo in voucherCombos.Values)
            RegisterCombo(combo, comboIds, comboTypes);
    }

    /// <summary>
    /// Assigns ids 1, 2, 3… by registration order; an already known combination keeps its first id,
    /// so repeated calls are harmless.
    /// </summary>
    private static void RegisterCombo(SortedSet<(string type, string bh)> set,
                                      Dictionary<string, int> comboIds,
                                      Dictionary<int, List<(string type, string bh)>> comboTypes)
    {
        // Key format is "type|code" joined by ";" in sorted order, e.g. {("02","B1"),("01","A7")}
        // becomes "01|A7;02|B1"; WriteVouchers and WriteAuxOpenings build the same string to look
        // ids up.
        var key = string.Join(";", set.Select(p => $"{p.type}|{p.bh}"));
        if (!comboIds.TryGetValue(key, out var id))
        {
            // Count+1 gives dense ids only because entries are never removed from comboIds.
            id = comboIds.Count + 1;
            comboIds[key] = id;
            comboTypes[id] = set.Select(p => (p.type, p.bh)).ToList();
        }
    }

    private static Dictionary<string, string> LoadAuxItems(SqlAnywhereReader sa, Func<string, string, bool> hasCol)
    {
        var names = new Dictionary<string, string>();
        // When the name table or column is missing, the empty map makes every xm name fall back to
        // the member code.
        if (!hasCol("c_hsxm_zdb", "hsxmbh")) return names;
        foreach (var row in sa.Query("SELECT hsxmlxbh, hsxmbh, hsxmmc FROM c_hsxm_zdb"))
            names[TrimToEmpty(row[0]) + "|" + TrimToEmpty(row[1])] = TrimToEmpty(row[2]);
        return names;
    }

    private static Dictionary<string, string> LoadAuxClasses(SqlAnywhereReader sa, Func<string, string, bool> hasCol)
    {
        var names = new Dictionary<string, string>();
        if (!hasCol("c_hsxm_lx", "hsxmlxbh")) return names;
        foreach (var row in sa.Query("SELECT hsxmlxbh, hsxmlxmc FROM c_hsxm_lx"))
            names[TrimToEmpty(row[0])] = TrimToEmpty(row[1]);
        return names;
    }

    // ---------- km / kmye ----------
    private static void WriteKmAndKmye(SqlAnywhereReader sa, SqliteConnection sqlite, Func<string, string, bool> hasCol)
    {
        // Subject balance direction is stored as "1" for debit and "2" for credit; kmye.ismx marks
        // leaf subjects with "1".
        Exec(sqlite, "CREATE TABLE [km] (kmdm TEXT, kmmc TEXT, km_yefx TEXT);");
        Exec(sqlite, "CREATE TABLE [kmye] (kmdm TEXT, ncye REAL, ismx TEXT);");

        var subjects = new List<(string code, string name, string fx, double? ye)>();
        var hasSl = hasCol("c_cwkmk", "ws_qcs_sl");
        // The ws_qcs_sl column is only added when present, but only columns 0–3 are read below.
        var sql = $"SELECT kmbh, kmmc, jdfx, ws_qcs{(hasSl ? ", ws_qcs_sl" : "")} FROM c_cwkmk";
        foreach (var row in sa.Query(sql))
        {
            var code = TrimToEmpty(row[0]);
            if (string.IsNullOrEmpty(code)) continue;
            // Only the exact value "贷" means credit; any other or blank value is treated as debit.
            var fx = TrimToEmpty(row[2]) == "贷" ? "2" : "1";
            var ye = ToNullableDouble(row[3]);
            // 贷方余额存为负数
            if (ye.HasValue && fx == "2") ye = -ye.Value;
            subjects.Add((code, TrimToEmpty(row[1]), fx, ye));
        }
        // A package with no usable subject codes is rejected, since voucher and balance data would
        // have nothing to refer to.
        if (subjects.Count == 0) throw new InvalidOperationException("c_cwkmk 无科目数据");

        // Duplicate subject codes keep their first occurrence; later rows with the same code are
        // dropped and counted in the warning.
        var dedup = new List<(string code, string name, string fx, double? ye)>(subjects.Count);
        foreach (var s in subjects)
            if (!dedup.Any(d => d.code == s.code)) dedup.Add(s);
        if (dedup.Count != subjects.Count)
        {
            Console.WriteLine($"[Tallanex] warning: c_cwkmk duplicated subjects {subjects.Count - dedup.Count} rows ignored.");
            subjects = dedup;
        }

        // Leaf detection needs codes sorted ordinally, because ComputeLeaves compares each code
        // only with the next one.
        var leaves = ComputeLeaves(subjects.Select(c => c.code).OrderBy(c => c, StringComparer.Ordinal).ToList());

        using var tx = sqlite.BeginTransaction();
        using (var kmCmd = sqlite.CreateCommand())
        using (var kyeCmd = sqlite.CreateCommand())
        {
            kmCmd.CommandText = "INSERT INTO [km] (kmdm, kmmc, km_yefx) VALUES (@a, @b, @c);";
            var pK1 = kmCmd.Parameters.Add("@a", SqliteType.Text);
            var pK2 = kmCmd.Parameters.Add("@b", SqliteType.Text);
            var pK3 = kmCmd.Parameters.Add("@c", SqliteType.Text);
            kyeCmd.CommandText = "INSERT INTO [kmye] (kmdm, ncye, ismx) VALUES (@a, @b, @c);";
            var pY1 = kyeCmd.Parameters.Add("@a", SqliteType.Text);
            var pY2 = kyeCmd.Parameters.Add("@b", SqliteType.Real);
            var pY3 = kyeCmd.Parameters.Add("@c", SqliteType.Text);

            foreach (var s in subjects)
            {
                pK1.Value = s.code; pK2.Value = s.name; pK3.Value = s.fx;
                kmCmd.ExecuteNonQuery();
                // A NULL opening balance stays NULL instead of becoming zero; ismx is "1" when the
                // code has no child in the sorted list.
                pY1.Value = s.code; pY2.Value = (object?)s.ye ?? DBNull.Value; pY3.Value = leaves.Contains(s.code) ? "1" : "0";
                kyeCmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        Console.WriteLine($"km/kmye written: {subjects.Count} subjects ({leaves.Count} leaves).");
    }

    /// <summary>
    /// A code is a leaf unless the next code in sorted order extends it; e.g. for 1001, 100101,
    /// 1002 the leaves are 100101 and 1002.
    /// </summary>
    private static HashSet<string> ComputeLeaves(List<string> sortedCodes)
    {
        // If any code contains a dot, a child must continue with a dot right after its parent, so
        // 10011 is not a child of 1001 while 1001.01 is.
        bool dotted = sortedCodes.Any(c => c.Contains('.'));
        var leaves = new HashSet<string>(sortedCodes.Count);
        for (int i = 0; i < sortedCodes.Count; i++)
        {
            var c = sortedCodes[i];
            // The last code always counts as a leaf, since nothing sorts after it.
            bool hasDesc = i + 1 < sortedCodes.Count;
            if (hasDesc)
            {
                var n = sortedCodes[i + 1];
                if (n.Length <= c.Length || !n.StartsWith(c, StringComparison.Ordinal)) hasDesc = false;
                else if (dotted && n[c.Length] != '.') hasDesc = false;
            }
            if (!hasDesc) leaves.Add(c);
        }
        return leaves;
    }

    // ---------- jzpz ----------
    // 辅助序号 = 第一遍 comboIds 的稳定映射句柄（t_itemdetail.fdetailid）。
    // 维度元数据（xm/t_itemclass/t_itemdetail）留给 WriteAuxDimensionTables 用本表同一映射写入（工单 013）。
    private static void WriteVouchers(SqlAnywhereReader sa, SqliteConnection sqlite, Func<string, string, bool> hasCol, Dictionary<string, int> comboIds)
    {
        // Every voucher line becomes one row with a single amount in rmb and a direction in jd;
        // fdetailid refers to t_itemdetail.
        Exec(sqlite, @"CREATE TABLE [jzpz] (
                kmdm TEXT, kjqj TEXT, pz_date TEXT, pzlx_dm TEXT, pzlx_mc TEXT, pzbh TEXT,
                zy TEXT, jd TEXT, rmb REAL, sl REAL, incno TEXT, fjzs INTEGER,
                sr TEXT, sh TEXT, jzr TEXT, dfkm TEXT, fdetailid INTEGER);");

        // t_hsmx 按分录键 (VKey) 把辅助组合聚合为一个 fdetailid；每个辅助类型一行、各带整条分录的借贷发生额，取其（不累加）用于核对
        var hsmxMap = new Dictionary<string, (int id, double jffse, double dffse)>();
        // Builds a map from voucher-line key to (combination id, debit, credit) so each c_cwpz
        // line can be matched to its auxiliary combination.
        if (hasCol("t_hsmx", "hsxmlxbh"))
        {
            var bhCol = hasCol("t_hsmx", "bh") ? "bh" : (hasCol("t_hsmx", "xh") ? "xh" : "CAST(0 AS INTEGER)");
            var hsmxAgg = new Dictionary<string, (SortedSet<(string, string)> combo, double jffse, double dffse)>();
            foreach (var row in sa.Query($"SELECT kjyear, kjmonth, pzzl, pzbh, {bhCol} AS bh, kmbh, hsxmlxbh, hsxmbh, jffse, dffse FROM t_hsmx"))
            {
                var key = VKey(row[0], row[1], row[2], row[3], row[4], row[5]);
                var combo = (TrimToEmpty(row[6]), TrimToEmpty(row[7]));
                if (string.IsNullOrEmpty(combo.Item1) || string.IsNullOrEmpty(combo.Item2)) continue;
                // Every t_hsmx row of a line repeats the line's full amounts, so the amounts are
                // overwritten rather than summed; the last row read wins.
                if (!hsmxAgg.TryGetValue(key, out var a)) hsmxAgg[key] = a = (new SortedSet<(string, string)>(), 0, 0);
                a.combo.Add(combo);
                hsmxAgg[key] = (a.combo, ToDouble(row[8]), ToDouble(row[9]));
            }
            // The combination string is rebuilt exactly as RegisterCombo builds it, so it finds
            // the id assigned in the first pass.
            foreach (var kv in hsmxAgg)
            {
                var comboKey = string.Join(";", kv.Value.combo.Select(p => $"{p.Item1}|{p.Item2}"));
                if (comboIds.TryGetValue(comboKey, out var id)) hsmxMap[kv.Key] = (id, kv.Value.jffse, kv.Value.dffse);
            }
        }

        long count = 0;
        using var tx = sqlite.BeginTransaction();
        using var cmd = sqlite.CreateCommand();
        cmd.CommandText = "INSERT INTO [jzpz] (kmdm, kjqj, pz_date, pzlx_dm, pzlx_mc, pzbh, zy, jd, rmb, sl, incno, fjzs, sr, sh, jzr, dfkm, fdetailid) VALUES (@kmdm, @kjqj, @date, @dm, @mc, @pzbh, @zy, @jd, @rmb, @sl, @incno, @fjzs, @sr, @sh, @jzr, @dfkm, @fdet);";
        var pKjqj = cmd.Parameters.Add("@kjqj", SqliteType.Text);
        var pDate = cmd.Parameters.Add("@date", SqliteType.Text);
        var pDm = cmd.Parameters.Add("@dm", SqliteType.Text);
        var pMc = cmd.Parameters.Add("@mc", SqliteType.Text);
        var pPzBh = cmd.Parameters.Add("@pzbh", SqliteType.Text);
        var pKmdm = cmd.Parameters.Add("@kmdm", SqliteType.Text);
        var pZy = cmd.Parameters.Add("@zy", SqliteType.Text);
        var pJd = cmd.Parameters.Add("@jd", SqliteType.Text);
        var pRmb = cmd.Parameters.Add("@rmb", SqliteType.Real);
        var pSl = cmd.Parameters.Add("@sl", SqliteType.Real);
        var pIncNo = cmd.Parameters.Add("@incno", SqliteType.Text);
        var pFjzs = cmd.Parameters.Add("@fjzs", SqliteType.Integer);
        var pSr = cmd.Parameters.Add("@sr", SqliteType.Text);
        var pSh = cmd.Parameters.Add("@sh", SqliteType.Text);
        var pJzr = cmd.Parameters.Add("@jzr", SqliteType.Text);
        var pDfKm = cmd.Parameters.Add("@dfkm", SqliteType.Text);
        var pFdet = cmd.Parameters.Add("@fdet", SqliteType.Integer);

        // Column order for VKey below is kjyear, kjmonth, pzzl, pzbh, bh, kmbh, matching the
        // t_hsmx key order.
        foreach (var row in sa.Query("SELECT kmbh, kjyear, kjmonth, jzsj, pzzl, pzbh, bh, sm, jffse, dffse, jfsl, dfsl, hbzl FROM c_cwpz"))
        {
            var kmdm = TrimToEmpty(row[0]);
            if (string.IsNullOrEmpty(kmdm)) continue;

            var jffse = ToDouble(row[8]);
            var dffse = ToDouble(row[9]);
            // Lines with no subject or with both amounts zero are not written.
            if (jffse == 0 && dffse == 0) continue;

            // Month is padded to two digits, e.g. "3" becomes "03"; the raw value is still used
            // for VKey so it matches the t_hsmx key.
            var month = TrimToEmpty(row[2]).PadLeft(2, '0');
            string? dt = NormalizeDate(row[3]);
            pKmdm.Value = kmdm; pKjqj.Value = month; pDate.Value = (object?)dt ?? DBNull.Value;
            pDm.Value = TrimToEmpty(row[4]); pMc.Value = TrimToEmpty(row[4]); pPzBh.Value = TrimToEmpty(row[5]);
            pZy.Value = TrimToEmpty(row[7]) is var zy && zy.Length > 0 ? zy : DBNull.Value;
            // When both sides are nonzero the debit side wins; a credit-only line gets "贷" and the
            // credit amount, always as a positive figure.
            pJd.Value = jffse != 0 ? "借" : "贷"; pRmb.Value = jffse != 0 ? jffse : dffse;
            // Quantity is taken from the same side as the chosen amount, and a blank quantity is
            // written as NULL.
            pSl.Value = (object?)(jffse != 0 ? ToNullableDouble(row[10]) : ToNullableDouble(row[11])) ?? DBNull.Value;
            pIncNo.Value = TrimToEmpty(row[6]) is var q && q.Length > 0 ? q : DBNull.Value;
            pFjzs.Value = DBNull.Value; pSr.Value = DBNull.Value; pSh.Value = DBNull.Value; pJzr.Value = DBNull.Value; pDfKm.Value = DBNull.Value;

            // The key fields are passed in the order VKey expects: year, month, type, number,
            // sequence, subject.
            var key = VKey(row[1], row[2], row[4], row[5], row[6], row[0]);
            // A combination is attached only when both amounts agree within 0.005, e.g. 100.00
            // against 100.004 matches, 100.00 against 100.01 does not; otherwise fdetailid is
            // NULL.
            if (hsmxMap.TryGetValue(key, out var agg) && Math.Abs(agg.jffse - jffse) < 0.005 && Math.Abs(agg.dffse - dffse) < 0.005)
                pFdet.Value = agg.id;
            else
                pFdet.Value = DBNull.Value;

            cmd.ExecuteNonQuery();
            count++;
        }
        tx.Commit();
        Console.WriteLine($"jzpz written: {count} entries.");
    }

    // ---------- 辅助维度表（xm / t_itemclass / t_itemdetail，工单 013）----------
    // fdetailid = 序号 = jzpz 写入处（VKey）的 comboIds 标识；xmdm 为 {lx}.{bh} 成员串，xm 与 t_itemdetail 同源映射、一致性可机器核验。
    private static void WriteAuxDimensionTables(SqliteConnection sqlite, Dictionary<string, int> comboIds, Dictionary<int, List<(string type, string bh)>> comboTypes, Dictionary<string, string> itemNames, Dictionary<string, string> classNames)
    {
        // xm gets one row per distinct member, written as "type.code", with the detail and level
        // flags fixed to "1".
        Exec(sqlite, "CREATE TABLE [xm] (xmdm TEXT, xmmc TEXT, xmmx TEXT, xmjb TEXT);");

        // 维度成员去重：组合串展开为唯一的 {lx}.{bh} 成员（跨组合复用的成员仅写一行）
        var itemKeys = new SortedSet<string>(StringComparer.Ordinal);
        // A member shared by several combinations still gives one row because the SortedSet
        // removes repeats.
        foreach (var combo in comboTypes.Values)
            foreach (var kv in combo)
            {
                var type = kv.Item1; var bh = kv.Item2;
                itemKeys.Add(type + "." + bh);
            }

        using (var tx = sqlite.BeginTransaction())
        using (var cmd = sqlite.CreateCommand())
        {
            cmd.CommandText = "INSERT INTO [xm] (xmdm, xmmc, xmmx, xmjb) VALUES (@a, @b, '1', '1');";
            var pa = cmd.Parameters.Add("@a", SqliteType.Text);
            var pb = cmd.Parameters.Add("@b", SqliteType.Text);
            foreach (var key in itemKeys)
            {
                // The key is split at the first dot back into type and code to look up the member
                // name, falling back to the code.
                var lx = key.Substring(0, key.IndexOf('.'));
                var bh = key.Substring(key.IndexOf('.') + 1);
                pa.Value = key; pb.Value = itemNames.TryGetValue(lx + "|" + bh, out var n) ? n : bh;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        Exec(sqlite, "CREATE TABLE [t_itemclass] (fitemid TEXT, fname TEXT);");
        // Type keys keep a trailing dot, e.g. "01."; the dot is trimmed only to look up the type
        // name, which falls back to the type code.
        var classKeys = new SortedSet<string>(comboTypes.Values.SelectMany(v => v).Select(p => p.type + ".").Distinct());
        using (var tx = sqlite.BeginTransaction())
        using (var cmd = sqlite.CreateCommand())
        {
            cmd.CommandText = "INSERT INTO [t_itemclass] (fitemid, fname) VALUES (@a, @b);";
            var pa = cmd.Parameters.Add("@a", SqliteType.Text);
            var pb = cmd.Parameters.Add("@b", SqliteType.Text);
            foreach (var key in classKeys)
            {
                var lx = key.TrimEnd('.');
                pa.Value = key; pb.Value = classNames.TryGetValue(lx, out var n) ? n : lx;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        // 组合 → 动态 hsxm 列（每工单同源）
        var cols = comboTypes.Values.SelectMany(v => v).Select(p => p.type).Distinct(StringComparer.Ordinal).OrderBy(t => t).ToList();
        // t_itemdetail gets one text column per auxiliary type, in sorted order; with no types
        // only the id and count columns exist.
        var typeColDdl = string.Join(", ", cols.Select(t => $"[{AuxCol(t)}] TEXT"));
        Exec(sqlite, $"CREATE TABLE [t_itemdetail] (fdetailid INTEGER, fdetailcount INTEGER{(string.IsNullOrEmpty(typeColDdl) ? "" : ", " + typeColDdl)});");
        using (var tx = sqlite.BeginTransaction())
        using (var cmd = sqlite.CreateCommand())
        {
            var colNames = new List<string> { "fdetailid", "fdetailcount" };
            colNames.AddRange(cols.Select(AuxCol));
            // Column names become parameter names directly, so the insert and the parameter
            // dictionary below must build the same names via AuxCol.
            cmd.CommandText = $"INSERT INTO [t_itemdetail] ({string.Join(", ", colNames.Select(c => "[" + c + "]"))}) VALUES ({string.Join(", ", colNames.Select(c => "@" + San(c)))});";
            var pId = cmd.Parameters.Add("@fdetailid", SqliteType.Integer);
            var pCnt = cmd.Parameters.Add("@fdetailcount", SqliteType.Integer);
            var typeParams = cols.ToDictionary(t => t, t => cmd.Parameters.Add("@" + San(AuxCol(t)), SqliteType.Text));

            // One row per combination id: fdetailcount is the member count, and each member fills
            // its type's column as "type.code".
            foreach (var kv in comboTypes)
            {
                int id = kv.Key; var combo = kv.Value;
                pId.Value = id; pCnt.Value = combo.Count;
                // Every type column is reset to NULL first, since the parameters are reused and
                // would otherwise keep the previous combination's values.
                foreach (var p in cols) typeParams[p].Value = DBNull.Value;
                foreach (var item in combo)
                {
                    var t = item.Item1; var bh = item.Item2;
                    typeParams[t].Value = $"{t}.{bh}";
                }
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        Console.WriteLine($"aux dimension written: {comboTypes.Count} combos, {itemKeys.Count} items.");
    }

    // ---------- t_fzye 辅助期初 ----------
    private static void WriteAuxOpenings(SqlAnywhereReader sa, SqliteConnection sqlite, Func<string, string, bool> hasCol, Dictionary<string, int> comboIds, Dictionary<int, List<(string type, string bh)>> comboTypes)
    {
        // The table is created even when the source is missing, so later steps always find t_fzye,
        // possibly empty.
        Exec(sqlite, "CREATE TABLE [t_fzye] (kmdm TEXT, fdetailid INTEGER, ncye REAL, yefx TEXT, ismx TEXT);");
        if (!hasCol("c_hsxm_zz", "hsxmbh"))
        {
            Console.WriteLine("c_hsxm_zz missing: skip aux openings.");
            return;
        }

        // comboIds 的 key 是排序过的 "type|bh;type|bh" 串；单成员组合的 key 就是 "type|bh"，可直接查。
        var singleComboId = new Dictionary<string, int>();
        // Only single-member keys can match an opening row, since each c_hsxm_zz row names one
        // member; keys containing ";" are skipped.
        foreach (var kv in comboIds)
        {
            var key = kv.Key; var id = kv.Value;
            if (key.Contains(';')) continue;  // 多成员组合不能用于辅助期初（辅助期初只有单一档案）
            singleComboId[key] = id;
        }

        // c_hsxm_zz 自身无主键，直接读取全量
        var pending = new List<(string kmdm, int id, double ye, string fx)>();
        // All rows are collected into pending before writing, because registering new combinations
        // below changes comboIds, which this loop copied into singleComboId.
        foreach (var row in sa.Query("SELECT kmbh, hsxmlxbh, hsxmbh, jdfx, ws_qcs FROM c_hsxm_zz"))
        {
            var kmdm = TrimToEmpty(row[0]);
            var lx = TrimToEmpty(row[1]);
            var bh = TrimToEmpty(row[2]);
            if (string.IsNullOrEmpty(kmdm) || string.IsNullOrEmpty(lx) || string.IsNullOrEmpty(bh)) continue;

            var key = $"{lx}|{bh}";
            // An opening for a member that no voucher used is registered as a new one-member
            // combination, so it also gets dimension rows later.
            if (!singleComboId.TryGetValue(key, out var id))
            {
                // 辅助期初引用的维度可能未参与任何凭证：补登记到 comboIds 以取得 id
                var combo = new SortedSet<(string, string)> { (lx, bh) };
                RegisterCombo(combo, comboIds, comboTypes);
                id = comboIds[key];
                singleComboId[key] = id;
            }
            // Follows the subject rule: a credit balance of 100 is stored as -100 with yefx "2"; a
            // blank balance becomes 0.
            var ye = ToDouble(row[4]);
            var fx = TrimToEmpty(row[3]) == "贷" ? "2" : "1";
            if (fx == "2") ye = -ye;  // 与科目期初同口径：贷方存负数
            pending.Add((kmdm, id, ye, fx));
        }

        using var tx = sqlite.BeginTransaction();
        using var cmd = sqlite.CreateCommand();
        cmd.CommandText = "INSERT INTO [t_fzye] (kmdm, fdetailid, ncye, yefx, ismx) VALUES (@a, @b, @c, @d, '1');";
        var pKm = cmd.Parameters.Add("@a", SqliteType.Text);
        var pDi = cmd.Parameters.Add("@b", SqliteType.Integer);
        var pYe = cmd.Parameters.Add("@c", SqliteType.Real);
        var pFx = cmd.Parameters.Add("@d", SqliteType.Text);
        foreach (var item in pending)
        {
            pKm.Value = item.kmdm; pDi.Value = item.id; pYe.Value = item.ye; pFx.Value = item.fx;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        Console.WriteLine($"t_fzye written: {pending.Count} rows.");
    }

    private static string AuxCol(string type)
    {
        // Any character that is not a letter or digit becomes an underscore, e.g. type "01-A"
        // gives column hsxm_01_A.
        return "hsxm_" + new string(type.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
    }

    private static string San(string col) => col;

    // ---------- 小工具 ----------
    private static string VKey(object? y, object? m, object? zl, object? bh, object? seq, object? km)
        => $"{TrimToEmpty(zl)}\u0001{TrimToEmpty(bh)}\u0001{TrimToEmpty(y)}\u0001{TrimToEmpty(m)}\u0001{TrimToEmpty(seq)}\u0001{TrimToEmpty(km)}";

    /// <summary>
    /// Turns null into an empty string and trims everything else, so blank database values compare
    /// equal to "".
    /// </summary>
    private static string TrimToEmpty(object? v) => v?.ToString()?.Trim() ?? string.Empty;

    /// <summary>
    /// Null and unparseable text become 0; text is parsed with the current culture's number format.
    /// </summary>
    private static double ToDouble(object? v)
    {
        if (v == null) return 0.0;
        if (v is double d) return d;
        if (v is long l) return l;
        if (v is decimal m) return (double)m;
        return double.TryParse(v.ToString(), out var r) ? r : 0.0;
    }

    private static double? ToNullableDouble(object? v)
        => v != null && !string.IsNullOrWhiteSpace(v.ToString()) ? ToDouble(v) : (double?)null;

    /// <summary>
    /// Long and double values are cast with truncation; other values are parsed as text and fall
    /// back to 0.
    /// </summary>
    private static int ToInt(object? v)
    {
        if (v is long l) return (int)l;
        if (v is double d) return (int)d;
        return int.TryParse(TrimToEmpty(v), out var i) ? i : 0;
    }

    private static string? NormalizeDate(object? v)
    {
        var s = TrimToEmpty(v);
        if (string.IsNullOrEmpty(s)) return null;
        // An eight-digit number is taken as yyyyMMdd and reformatted as yyyy-MM-dd; other
        // parseable text is reformatted, and anything else is returned unchanged.
        if (s.Length == 8 && long.TryParse(s, out _)) return $"{s.Substring(0, 4)}-{s.Substring(4, 2)}-{s.Substring(6, 2)}";
        if (DateTime.TryParse(s, out var dt)) return dt.ToString("yyyy-MM-dd");
        return s;
    }

    private static void Exec(SqliteConnection sqlite, string sql)
    {
        using var cmd = sqlite.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Each side file is removed on its own, and a failure to delete one does not stop the others
    /// or the conversion.
    /// </summary>
    private static void ClearSqliteSidecarFiles(string sqlitePath)
    {
        foreach (var suffix in new[] { "-wal", "-shm", "-journal" })
        {
            try
            {
                var path = sqlitePath + suffix;
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
                // ignore
            }
        }
    }
}
