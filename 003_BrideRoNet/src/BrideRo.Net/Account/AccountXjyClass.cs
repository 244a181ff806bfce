/*
 * Turns accounting data into SQLite and derives report tables from it. ConvertToSqlite3 reads
 * every Paradox .db file in a folder in parallel. It then creates one lowercased SQLite table per
 * file and fills each table inside its own transaction on a single connection. InitAccountDb then
 * works on that database in a fixed order: it fills missing voucher-line dates, builds IAM_BALANCE
 * as a month-by-month running balance per account, rolls detail rows up into summary rows, builds
 * IAM_VOUCHER with each line's auxiliary items as JSON, and finally creates IAM_AUX_ITEM and
 * IAM_AUX_BALANCE through auxinit. Unzip, ListDbFiles, SqliteExecuteQuery and DropAllTables are
 * standalone file and query helpers that open and close their own resources.
 */
using System.Data;
using System.Text;
using BrideRo.Net.ParadoxReader;
using static BrideRo.Net.ParadoxReader.ParadoxFile;
using static BrideRo.Net.XjyHelper;
using Microsoft.Data.Sqlite;
using System.IO;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using BrideRo.Net.Data;
using BrideRo.Net;
using RenreZa.AccountDb;
using RenreZa.Compress;

namespace BrideRo.Net;

/// <summary>
/// All members are static. The public methods that touch SQLite take a file path and open their own
/// unpooled connection, while the private SQL helpers work on the connection their caller passes
/// in.
/// </summary>
public class AccountXjyClass
{
    /// <summary>
    /// Expects dbPath to hold the imported tables jzpz, km, kmye, t_itemdetail, xm, t_itemclass and
    /// t_fzye; year is written into the ACC_YEAR column of the derived tables. Every statement runs
    /// in autocommit mode with no surrounding transaction, so a failure partway leaves the tables
    /// and updates made before it in place.
    /// </summary>
    public static void InitAccountDb(string dbPath, int year)
    {
        // Called before the first connection is created, as in every method here that opens one.
        SqliteInitializer.Initialize();

        using SqliteConnection connection = new SqliteConnection($"Data Source={dbPath};Pooling=False;");
        connection.Open();

        using (SqliteCommand cmd0c = connection.CreateCommand())
        {
            // Statements on this connection wait up to 5000 ms for a lock held by another
            // connection before failing with a busy error.
            cmd0c.CommandText = @"PRAGMA busy_timeout=5000;";
            cmd0c.ExecuteNonQuery();
        }

        using (var createIndexCmd = connection.CreateCommand())
        {
            // Each index matches a join or filter used below, such as jzpz by kmdm and date, kmye
            // by kmdm and ismx, and t_fzye by kmdm and fdetailid. IF NOT EXISTS lets a repeated
            // call skip indexes that already exist, but a missing source table makes this batch
            // throw before any data step runs.
            createIndexCmd.CommandText = @"
                        CREATE INDEX IF NOT EXISTS idx_jzpz_kmdm_date ON jzpz(kmdm, pz_date);
                        CREATE INDEX IF NOT EXISTS idx_jzpz_kjqj ON jzpz(kjqj);
                        CREATE INDEX IF NOT EXISTS idx_km_kmdm ON km(kmdm);
                        CREATE INDEX IF NOT EXISTS idx_kmye_kmdm_ismx ON kmye(kmdm, ismx);
                        CREATE INDEX IF NOT EXISTS idx_t_itemdetail_fdetailid ON t_itemdetail(fdetailid);
                        CREATE INDEX IF NOT EXISTS idx_xm_xmdm ON xm(xmdm);
                        CREATE INDEX IF NOT EXISTS idx_t_itemclass_fitemid ON t_itemclass(fitemid);
                        CREATE INDEX IF NOT EXISTS idx_t_fzye_kmdm_fdetailid ON t_fzye(kmdm, fdetailid);
                    ";
            createIndexCmd.ExecuteNonQuery();
            Console.WriteLine("Indexes created for InitAccountDb");
        }

        // For each voucher, identified by type code, type name, voucher number and period, lines
        // with a NULL pz_date take the earliest non-NULL date among that voucher's lines. Example:
        // lines dated D5, NULL and D2 with D2 before D5 leave the NULL line with D2. A voucher
        // whose lines are all undated keeps its NULLs, which the EXISTS test guards. This step
        // must precede IAM_BALANCE and IAM_AUX_BALANCE because both group by the month of pz_date
        // and skip undated rows.
        string sqlReplaceDate = @"-- SQL statement using WITH clause to create and fix date field in voucher table
                                WITH temp_dates AS (
                                    SELECT 
                                        pzlx_dm, 
                                        pzlx_mc, 
                                        pzbh, 
                                        kjqj, 
                                        MIN(pz_date) AS pz_date
                                    FROM 
                                        jzpz
                                    WHERE 
                                        pz_date IS NOT NULL
                                    GROUP BY 
                                        pzlx_dm, 
                                        pzlx_mc, 
                                        pzbh, 
                                        kjqj
                                )

                                UPDATE jzpz AS j
                                SET pz_date = (
                                    SELECT temp_dates.pz_date
                                    FROM temp_dates
                                    WHERE 
                                        j.pzlx_dm = temp_dates.pzlx_dm
                                        AND j.pzlx_mc = temp_dates.pzlx_mc
                                        AND j.pzbh = temp_dates.pzbh
                                        AND j.kjqj = temp_dates.kjqj
                                )
                                WHERE pz_date IS NULL
                                AND EXISTS (
                                    SELECT 1
                                    FROM temp_dates
                                    WHERE 
                                        j.pzlx_dm = temp_dates.pzlx_dm
                                        AND j.pzlx_mc = temp_dates.pzlx_mc
                                        AND j.pzbh = temp_dates.pzbh
                                        AND j.kjqj = temp_dates.kjqj
                                );
                            ";

        using (SqliteCommand cmd = new SqliteCommand(sqlReplaceDate, connection))
        {
            cmd.ExecuteNonQuery();
            Console.WriteLine("jzpz replaced");
        }

        // Builds one row per km account and month 01 to 12. balance_cte sums debit (借) and credit
        // (贷) amounts by account and by the month of pz_date. all_combinations crosses the twelve
        // months with every km row, so months without postings still appear, and kmye supplies the
        // opening balance ncye only through rows with ismx = 1. recursive_balance starts at month
        // 01 and carries each end balance into the next month's begin balance, with end = begin +
        // debit - credit. Example: ncye 1000, January debit 200 and credit 50 give 1150, which
        // becomes February's begin.
        string createIAMBalanceSql = $@"
                   CREATE TABLE IF NOT EXISTS IAM_BALANCE AS
                        WITH balance_cte AS (
                            SELECT
                                strftime('%m', jzpz.pz_date) AS ACC_MONTH,
                                km.kmdm AS ACC_CODE,
                                km.kmmc AS ACC_NAME,
                                CASE WHEN km.km_yefx = '1' THEN '借' WHEN km.km_yefx = '2' THEN '贷' END AS ACC_DC,
                                SUM(CASE WHEN jzpz.jd = '借' THEN IFNULL(jzpz.rmb, 0) ELSE 0 END) AS TC_DR_AMT,
                                SUM(CASE WHEN jzpz.jd = '贷' THEN IFNULL(jzpz.rmb, 0) ELSE 0 END) AS TC_CR_AMT
                            FROM
                                jzpz
                            JOIN
                                km ON jzpz.kmdm = km.kmdm
                            WHERE
                                jzpz.pz_date IS NOT NULL
                            GROUP BY
                                km.kmdm, strftime('%m', jzpz.pz_date), km.km_yefx
                        ),
                        all_months AS (
                            SELECT DISTINCT strftime('%m', '2024-01-01') AS ACC_MONTH UNION ALL
                            SELECT DISTINCT strftime('%m', '2024-02-01') UNION ALL
                            SELECT DISTINCT strftime('%m', '2024-03-01') UNION ALL
                            SELECT DISTINCT strftime('%m', '2024-04-01') UNION ALL
                            SELECT DISTINCT strftime('%m', '2024-05-01') UNION ALL
                            SELECT DISTINCT strftime('%m', '2024-06-01') UNION ALL
                            SELECT DISTINCT strftime('%m', '2024-07-01') UNION ALL
                            SELECT DISTINCT strftime('%m', '2024-08-01') UNION ALL
                            SELECT DISTINCT strftime('%m', '2024-09-01') UNION ALL
                            SELECT DISTINCT strftime('%m', '2024-10-01') UNION ALL
                            SELECT DISTINCT strftime('%m', '2024-11-01') UNION ALL
                            SELECT DISTINCT strftime('%m', '2024-12-01')
                        ),
                        all_combinations AS (
                            SELECT
                                all_months.ACC_MONTH,
                                km.kmdm AS ACC_CODE,
                                km.kmmc AS ACC_NAME,
                                CASE WHEN km.km_yefx = '1' THEN '借' WHEN km.km_yefx = '2' THEN '贷' END AS ACC_DC
                            FROM
                                all_months
                            CROSS JOIN
                                km
                        ),
                        balances_with_details AS (
                            SELECT
                                all_combinations.ACC_MONTH,
                                all_combinations.ACC_CODE,
                                all_combinations.ACC_NAME,
                                all_combinations.ACC_DC,
                                COALESCE(balance_cte.TC_DR_AMT, 0) AS TC_DR_AMT,
                                COALESCE(balance_cte.TC_CR_AMT, 0) AS TC_CR_AMT,
                                COALESCE(kmye.ncye, 0) AS TC_BEGIN_BALANCE,
                                kmye.ismx AS ISMX
                            FROM
                                all_combinations
                            LEFT JOIN
                                balance_cte ON all_combinations.ACC_MONTH = balance_cte.ACC_MONTH AND all_combinations.ACC_CODE = balance_cte.ACC_CODE
                            LEFT JOIN
                                kmye ON all_combinations.ACC_CODE = kmye.kmdm AND kmye.ismx = 1
                        ),
                        recursive_balance AS (
                            SELECT
                                ACC_MONTH,
                                ACC_CODE,
                                ACC_NAME,
                                ACC_DC,
                                COALESCE(TC_BEGIN_BALANCE, 0) AS TC_BEGIN_BALANCE,
                                COALESCE(TC_DR_AMT, 0) AS TC_DR_AMT,
                                COALESCE(TC_CR_AMT, 0) AS TC_CR_AMT,
                                COALESCE(TC_BEGIN_BALANCE, 0) + COALESCE(TC_DR_AMT, 0) - COALESCE(TC_CR_AMT, 0) AS TC_END_BALANCE,
                                CASE 
                                    WHEN COALESCE(TC_BEGIN_BALANCE, 0) >= 0 THEN '借' 
                                    ELSE '贷' 
                                END AS BEGIN_DC,
                                CASE 
                                    WHEN COALESCE(TC_BEGIN_BALANCE, 0) + COALESCE(TC_DR_AMT, 0) - COALESCE(TC_CR_AMT, 0) >= 0 THEN '借' 
                                    ELSE '贷' 
                                END AS END_DC,
                                ISMX
                            FROM
                                balances_with_details
                            WHERE
                                ACC_MONTH = '01' -- 仅选取第一个月的数据作为期初
                            UNION ALL
                            SELECT
                                a.ACC_MONTH,
                                a.ACC_CODE,
                                a.ACC_NAME,
                                a.ACC_DC,
                                COALESCE(r.TC_END_BALANCE, 0) AS TC_BEGIN_BALANCE,
                                COALESCE(b.TC_DR_AMT, 0) AS TC_DR_AMT,
                                COALESCE(b.TC_CR_AMT, 0) AS TC_CR_AMT,
                                COALESCE(r.TC_END_BALANCE, 0) + COALESCE(b.TC_DR_AMT, 0) - COALESCE(b.TC_CR_AMT, 0) AS TC_END_BALANCE,
                                CASE 
                                    WHEN COALESCE(r.TC_END_BALANCE, 0) >= 0 THEN '借' 
                                    ELSE '贷' 
                                END AS BEGIN_DC,
                                CASE 
                                    WHEN COALESCE(r.TC_END_BALANCE, 0) + COALESCE(b.TC_DR_AMT, 0) - COALESCE(b.TC_CR_AMT, 0) >= 0 THEN '借' 
                                    ELSE '贷' 
                                END AS END_DC,
                                r.ISMX
                            FROM
                                all_combinations a
                            JOIN
                                recursive_balance r ON a.ACC_CODE = r.ACC_CODE AND CAST(a.ACC_MONTH AS INTEGER) = CAST(r.ACC_MONTH AS INTEGER) + 1
                            LEFT JOIN
                                balance_cte b ON a.ACC_MONTH = b.ACC_MONTH AND a.ACC_CODE = b.ACC_CODE
                        )
                        SELECT
                            {year} AS ACC_YEAR,
                            ACC_MONTH,
                            ACC_CODE,
                            ACC_NAME,
                            ACC_DC,
                            BEGIN_DC,
                            TC_BEGIN_BALANCE,
                            TC_DR_AMT,
                            TC_CR_AMT,
                            TC_END_BALANCE,
                            END_DC,
                            ISMX
                        FROM
                            recursive_balance
                        ORDER BY
                            ACC_CODE, CAST(ACC_MONTH AS INTEGER);
            ";

        // Fills the rows left with ISMX NULL, meaning accounts without an ismx = 1 row in kmye, by
        // summing, per month, every ISMX = '1' row whose ACC_CODE starts with that row's code.
        // Example: summary 1002 in month 03 with detail rows 100201 (end 300) and 100202 (end 200)
        // gets TC_END_BALANCE 500, and begin, debit and credit are summed the same way. A summary
        // row with no matching detail row gets NULL in all four columns, because each scalar
        // subquery finds no row. BEGIN_DC and END_DC keep their earlier values.
        string updateSql = @"
                WITH NULL_ISMX AS (
                        SELECT 
                            ACC_CODE AS NULL_ACC_CODE,
                            ACC_MONTH
                        FROM IAM_BALANCE
                        WHERE ISMX IS NULL
                    ),
                    ISMX_1_SUMMARY AS (
                        SELECT
                            SUBSTR(NULL_ACC_CODE, 1, LENGTH(NULL_ACC_CODE)) AS ACC_CODE_PREFIX,
                            IAM_BALANCE.ACC_MONTH,
                            SUM(TC_BEGIN_BALANCE) AS TOTAL_TC_BEGIN_BALANCE,
                            SUM(TC_DR_AMT) AS TOTAL_TC_DR_AMT,
                            SUM(TC_CR_AMT) AS TOTAL_TC_CR_AMT,
                            SUM(TC_END_BALANCE) AS TOTAL_TC_END_BALANCE
                        FROM NULL_ISMX
                        JOIN IAM_BALANCE ON IAM_BALANCE.ACC_CODE LIKE NULL_ISMX.NULL_ACC_CODE || '%' AND IAM_BALANCE.ACC_MONTH = NULL_ISMX.ACC_MONTH
                        WHERE IAM_BALANCE.ISMX = '1'
                        GROUP BY ACC_CODE_PREFIX, IAM_BALANCE.ACC_MONTH
                    )
                    UPDATE IAM_BALANCE
                    SET 
                        TC_BEGIN_BALANCE = (
                            SELECT TOTAL_TC_BEGIN_BALANCE
                            FROM ISMX_1_SUMMARY
                            WHERE IAM_BALANCE.ACC_MONTH = ISMX_1_SUMMARY.ACC_MONTH
                            AND IAM_BALANCE.ACC_CODE = ISMX_1_SUMMARY.ACC_CODE_PREFIX 
                        ),
                        TC_DR_AMT = (
                            SELECT TOTAL_TC_DR_AMT
                            FROM ISMX_1_SUMMARY
                            WHERE IAM_BALANCE.ACC_MONTH = ISMX_1_SUMMARY.ACC_MONTH
                            AND IAM_BALANCE.ACC_CODE = ISMX_1_SUMMARY.ACC_CODE_PREFIX 
                        ),
                        TC_CR_AMT = (
                            SELECT TOTAL_TC_CR_AMT
                            FROM ISMX_1_SUMMARY
                            WHERE IAM_BALANCE.ACC_MONTH = ISMX_1_SUMMARY.ACC_MONTH
                            AND IAM_BALANCE.ACC_CODE = ISMX_1_SUMMARY.ACC_CODE_PREFIX 
                        ),
                        TC_END_BALANCE = (
                            SELECT TOTAL_TC_END_BALANCE
                            FROM ISMX_1_SUMMARY
                            WHERE IAM_BALANCE.ACC_MONTH = ISMX_1_SUMMARY.ACC_MONTH
                            AND IAM_BALANCE.ACC_CODE = ISMX_1_SUMMARY.ACC_CODE_PREFIX
                        )
                    WHERE 
                        IAM_BALANCE.ISMX IS NULL;
                ";

        // Because of CREATE TABLE IF NOT EXISTS, an existing IAM_BALANCE is left as it is and
        // nothing is recomputed. The roll-up below then runs on whatever rows the table already
        // holds.
        using (var createTableCmd = new SqliteCommand(createIAMBalanceSql, connection))
        {
            createTableCmd.ExecuteNonQuery();
            Console.WriteLine("IAM_BALANCE table data filled");
        }

        // The sums read only ISMX = '1' rows and the update writes only ISMX NULL rows, so the
        // rows being rewritten never feed the totals being read.
        using (var updateCmd = new SqliteCommand(updateSql, connection))
        {
            updateCmd.ExecuteNonQuery();
            Console.WriteLine("IAM_BALANCE table updated");
        }

        // The remaining t_itemdetail columns are the ones compared with xm.xmdm to find each
        // detail's auxiliary items.
        var auxTableNames = AuxTableNames(connection, year);
        string auxTableNameWhereSql = string.Join(
            " OR ",
            auxTableNames.Select(name => $"d.{name} IS NOT NULL AND d.{name} = x.xmdm")
        );

        // Create the voucher table and process
        string createIamVoucherSql = $@"-- Process voucher table
                        CREATE TABLE IF NOT EXISTS IAM_VOUCHER AS
                        WITH aux_data AS (
                            SELECT 
                                d.fdetailid AS AUX_ID,
                                json_group_array(json_object(
                                    'ITEM_CODE', x.xmdm,
                                    'ITEM_NAME', x.xmmc,
                                    'ISMX', x.xmmx,
                                    'ITEM_LEVEL', x.xmjb
                                )) AS AUX_DETAIL
                            FROM 
                                t_itemdetail d
                            JOIN 
                                xm x ON {auxTableNameWhereSql}
                            GROUP BY 
                                d.fdetailid
                        )
                        SELECT 
                            CASE WHEN LENGTH(CAST(jzpz.kjqj AS TEXT)) = 1 THEN '0' || jzpz.kjqj ELSE CAST(jzpz.kjqj AS TEXT) END AS ACC_MONTH,
                            jzpz.pz_date AS VOU_DATE,
                            jzpz.pzlx_dm AS VOU_TYPE_CODE,
                            jzpz.pzlx_mc AS VOU_TYPE_CODE_MC,
                            jzpz.kmdm AS ACC_CODE,
                            km.kmmc AS ACC_NAME,
                            jzpz.sr AS POSTER,
                            jzpz.sh AS CHECKER,
                            jzpz.jzr AS PREPARER,
                            jzpz.zy AS EXPLANNATION,
                            jzpz.jd AS DC,
                            jzpz.dfkm AS ACC_CODE_DF,
                            jzpz.fdetailid AS AUX_ID,
                            a.AUX_DETAIL, -- 加入AUX_DETAIL字段
                            jzpz.pzbh AS VOU_TYPE_ID,
                            jzpz.sl AS ACC_COUNT,
                            jzpz.incno AS INX,
                            jzpz.fjzs AS ATTACH_COUNT,
                            jzpz.rmb AS AMOUNT,
                            {year} AS ACC_YEAR
                        FROM 
                            jzpz
                        JOIN 
                            km ON jzpz.kmdm = km.kmdm
                        LEFT JOIN 
                            aux_data a ON jzpz.fdetailid = a.AUX_ID;
                ";

        // IAM_VOUCHER copies each jzpz line joined to km, so lines whose kmdm has no km row are
        // left out. ACC_MONTH pads kjqj to two characters (3 becomes '03', 11 stays '11'), the
        // same two-digit form as IAM_BALANCE.ACC_MONTH. aux_data gathers, per fdetailid, a JSON
        // array of the matching xm items' code, name, detail flag and level. It is attached by a
        // LEFT JOIN, so lines without items get NULL AUX_DETAIL. IF NOT EXISTS again keeps an
        // existing table unchanged.
        using (SqliteCommand createIamVoucherCmd = new SqliteCommand(createIamVoucherSql, connection))
        {
            createIamVoucherCmd.ExecuteNonQuery();
            Console.WriteLine("IAM_VOUCHER processed");
        }

        // SQL statement to use subquery to replace VOU_DATE
        string updateVouDateSql = @"-- Use CTE to query VOU_DATE that meets conditions
                                            WITH temp_dates AS (
                                                SELECT 
                                                    ACC_MONTH, 
                                                    VOU_TYPE_ID, 
                                                    VOU_TYPE_CODE, 
                                                    VOU_TYPE_CODE_MC, 
                                                    MIN(VOU_DATE) AS VOU_DATE
                                                FROM 
                                                    IAM_VOUCHER
                                                WHERE 
                                                    VOU_DATE IS NOT NULL
                                                GROUP BY 
                                                    ACC_MONTH, 
                                                    VOU_TYPE_ID, 
                                                    VOU_TYPE_CODE, 
                                                    VOU_TYPE_CODE_MC
                                            )

                                            -- Use JOIN to update
                                            UPDATE IAM_VOUCHER AS v1
                                            SET VOU_DATE = (
                                                SELECT temp_dates.VOU_DATE
                                                FROM temp_dates
                                                WHERE v1.ACC_MONTH = temp_dates.ACC_MONTH
                                                AND v1.VOU_TYPE_ID = temp_dates.VOU_TYPE_ID
                                                AND v1.VOU_TYPE_CODE = temp_dates.VOU_TYPE_CODE
                                                AND v1.VOU_TYPE_CODE_MC = temp_dates.VOU_TYPE_CODE_MC
                                            )
                                            WHERE VOU_DATE IS NULL
                                            AND EXISTS (
                                                SELECT 1
                                                FROM temp_dates
                                                WHERE v1.ACC_MONTH = temp_dates.ACC_MONTH
                                                AND v1.VOU_TYPE_ID = temp_dates.VOU_TYPE_ID
                                                AND v1.VOU_TYPE_CODE = temp_dates.VOU_TYPE_CODE
                                                AND v1.VOU_TYPE_CODE_MC = temp_dates.VOU_TYPE_CODE_MC
                                            );
                                            ";

        // Repeats the date fill on IAM_VOUCHER, grouping by month, voucher number (VOU_TYPE_ID),
        // type code and type name. A NULL VOU_DATE takes the earliest VOU_DATE in its group, and
        // groups with no dated line stay NULL.
        using (SqliteCommand updateVouDateCmd = new SqliteCommand(updateVouDateSql, connection))
        {
            updateVouDateCmd.ExecuteNonQuery();
            Console.WriteLine("IAM_VOUCHER replace VOU_DATE");
        }

        // Must come after the jzpz date fill, since IAM_AUX_BALANCE groups postings by the month
        // of pz_date and drops undated lines.
        auxinit(connection, year);

        Console.WriteLine("account data init success");
    }


    private static List<string> AuxTableNames(SqliteConnection connection, int year)
    {
        using var getColumnsCmd = new SqliteCommand("PRAGMA table_info('t_itemdetail');", connection);
        using var columnsReader = getColumnsCmd.ExecuteReader();

        var fieldNames = new List<string>();
        while (columnsReader.Read())
        {
            string columnName = columnsReader.GetString(1);
            if (columnName != "fdetailid" && columnName != "hsxm" && columnName != "xmdm" && columnName != "fdetailcount")
            {
                fieldNames.Add(columnName);
            }
        }
        return fieldNames;
    }

    /// <summary>
    /// Builds the auxiliary-item tables on the connection InitAccountDb already configured. Both
    /// statements run in autocommit mode, so a failure in the second still leaves IAM_AUX_ITEM in
    /// place.
    /// </summary>
    private static void auxinit(SqliteConnection connection, int year)
    {
        string createAuxItemSql = @"CREATE TABLE IAM_AUX_ITEM AS
                SELECT
                    t.fitemid AS AUX_CODE,
                    t.fname AS AUX_NAME,
                    x.xmdm AS ITEM_CODE,
                    x.xmmc AS ITEM_NAME,
                    x.xmmx AS ISMX,
                    x.xmjb AS ITEM_LEVEEL
                FROM
                    t_itemclass t
                JOIN
                    xm x
                ON
                    x.xmdm LIKE t.fitemid || '%';";
        // Pairs each t_itemclass row with every xm item whose code starts with fitemid; for
        // example, fitemid '01' matches xmdm '01' and '0105'. LIKE treats a '%' or '_' inside
        // fitemid as a wildcard and compares ASCII letters case-insensitively. This CREATE TABLE
        // has no IF NOT EXISTS, so it throws when IAM_AUX_ITEM already exists.
        using (var fillAuxItemCmd = new SqliteCommand(createAuxItemSql, connection))
        {
            fillAuxItemCmd.ExecuteNonQuery();
            Console.WriteLine("IAM_AUX_ITEM processed");
        }

        // Recomputed from the current t_itemdetail schema, giving the same condition InitAccountDb
        // built for IAM_VOUCHER.
        var auxTableNames = AuxTableNames(connection, year);
        string auxTableNameWhereSql = string.Join(
            " OR ",
            auxTableNames.Select(name => $"d.{name} IS NOT NULL AND d.{name} = x.xmdm")
        );

        // Produces twelve rows for each t_fzye row whose fdetailid has auxiliary items.
        // balance_data takes the opening balance ncye and the stored direction yefx, month_data
        // sums jzpz debits and credits per account, fdetailid and month, and recursive_balance
        // chains months 01 to 12. Unlike IAM_BALANCE, the end balance depends on km_yefx: 1 gives
        // begin + debit - credit, and anything else, including a missing km row, gives begin -
        // debit + credit. Example: km_yefx 2, begin 500, debit 100 and credit 300 give end 700.
        string fillAccountAuxBalanceSql = $@"
                        CREATE TABLE IF NOT EXISTS IAM_AUX_BALANCE AS
                            WITH aux_data AS (
                                SELECT 
                                    d.fdetailid AS AUX_ID,
                                    json_group_array(json_object(
                                        'ITEM_CODE', x.xmdm,
                                        'ITEM_NAME', x.xmmc,
                                        'ISMX', x.xmmx,
                                        'ITEM_LEVEL', x.xmjb
                                    )) AS AUX_DETAIL
                                FROM 
                                    t_itemdetail d
                                JOIN 
                                    xm x ON {auxTableNameWhereSql}
                                GROUP BY 
                                    d.fdetailid
                            ),
                            balance_data AS (
                                SELECT 
                                    f.kmdm AS ACC_CODE,
                                    f.fdetailid AS AUX_ID,
                                    CASE km.km_yefx WHEN 1 THEN '借' WHEN 2 THEN '贷' END AS ACC_DC,
                                    f.yefx AS BEGIN_DC,
                                    COALESCE(f.ncye, 0) AS TC_BEGIN_BALANCE,
                                    f.ismx AS ISMX
                                FROM 
                                    t_fzye f
                                JOIN 
                                    aux_data a ON f.fdetailid = a.AUX_ID
                                LEFT JOIN 
                                    km ON f.kmdm = km.kmdm
                            ),
                            month_data AS (
                                SELECT
                                    kmdm AS ACC_CODE,
                                    fdetailid AS AUX_ID,
                                    strftime('%m', pz_date) AS ACC_MONTH,
                                    COALESCE(SUM(CASE WHEN jd = '借' THEN rmb ELSE 0 END), 0) AS TC_DR_AMT,
                                    COALESCE(SUM(CASE WHEN jd = '贷' THEN rmb ELSE 0 END), 0) AS TC_CR_AMT
                                FROM
                                    jzpz
                                WHERE
                                    pz_date IS NOT NULL
                                GROUP BY
                                    ACC_CODE,
                                    AUX_ID,
                                    ACC_MONTH
                            ),
                            -- 递归计算每个月的余额
                            recursive_balance AS (
                                -- 初始的1月份数据
                                SELECT
                                    b.ACC_CODE,
                                    b.AUX_ID,
                                    a.AUX_DETAIL,
                                    b.ACC_DC,
                                    b.BEGIN_DC,
                                    '01' AS ACC_MONTH,
                                    b.TC_BEGIN_BALANCE AS TC_BEGIN_BALANCE,
                                    COALESCE(m.TC_DR_AMT, 0) AS TC_DR_AMT,
                                    COALESCE(m.TC_CR_AMT, 0) AS TC_CR_AMT,
                                    CASE 
                                        WHEN km.km_yefx = 1 THEN b.TC_BEGIN_BALANCE + COALESCE(m.TC_DR_AMT, 0) - COALESCE(m.TC_CR_AMT, 0)
                                        ELSE b.TC_BEGIN_BALANCE - COALESCE(m.TC_DR_AMT, 0) + COALESCE(m.TC_CR_AMT, 0)
                                    END AS TC_END_BALANCE,
                                    '' AS END_DC,
                                    b.ISMX
                                FROM 
                                    balance_data b
                                JOIN 
                                    aux_data a ON b.AUX_ID = a.AUX_ID
                                LEFT JOIN
                                    month_data m ON b.ACC_CODE = m.ACC_CODE AND b.AUX_ID = m.AUX_ID AND m.ACC_MONTH = '01'
                                LEFT JOIN 
                                    km ON b.ACC_CODE = km.kmdm

                                UNION ALL

                                -- 递归处理从2月到12月
                                SELECT
                                    r.ACC_CODE,
                                    r.AUX_ID,
                                    r.AUX_DETAIL,
                                    r.ACC_DC,
                                    r.BEGIN_DC,
                                    strftime('%m', date('2024-01-01', '+' || (CAST(r.ACC_MONTH AS INTEGER)) || ' months')) AS ACC_MONTH,
                                    r.TC_END_BALANCE AS TC_BEGIN_BALANCE,
                                    COALESCE(m.TC_DR_AMT, 0) AS TC_DR_AMT,
                                    COALESCE(m.TC_CR_AMT, 0) AS TC_CR_AMT,
                                    CASE 
                                        WHEN km.km_yefx = 1 THEN r.TC_END_BALANCE + COALESCE(m.TC_DR_AMT, 0) - COALESCE(m.TC_CR_AMT, 0)
                                        ELSE r.TC_END_BALANCE - COALESCE(m.TC_DR_AMT, 0) + COALESCE(m.TC_CR_AMT, 0)
                                    END AS TC_END_BALANCE,
                                    '' AS END_DC,
                                    r.ISMX
                                FROM 
                                    recursive_balance r
                                LEFT JOIN 
                                    month_data m ON r.ACC_CODE = m.ACC_CODE AND r.AUX_ID = m.AUX_ID AND strftime('%m', date('2024-01-01', '+' || (CAST(r.ACC_MONTH AS INTEGER)) || ' months')) = m.ACC_MONTH
                                LEFT JOIN 
                                    km ON r.ACC_CODE = km.kmdm
                                WHERE r.ACC_MONTH < '12'
                            )
                            SELECT
                                ACC_CODE,
                                AUX_ID,
                                AUX_DETAIL,
                                {year} as ACC_YEAR,
                                ACC_MONTH,
                                ACC_DC,
                                BEGIN_DC,
                                TC_BEGIN_BALANCE,
                                TC_DR_AMT,
                                TC_CR_AMT,
                                END_DC,
                                TC_END_BALANCE
                            FROM
                                recursive_balance
                            ORDER BY
                                ACC_CODE,
                                AUX_ID,
                                CAST(ACC_MONTH AS INTEGER)";
        // The recursive step names the next month by adding the previous month number in months to
        // a January date, so '01' gives '02' and '11' gives '12'. WHERE r.ACC_MONTH < '12'
        // compares two-digit text, so the chain stops once '12' is produced. BEGIN_DC repeats
        // t_fzye.yefx in every month, and END_DC is always the empty string.
        using (var createAccountAuxBalanceCmd = new SqliteCommand(fillAccountAuxBalanceSql, connection))
        {
            createAccountAuxBalanceCmd.ExecuteNonQuery();
            Console.WriteLine("IAM_AUX_BALANCE processed");
        }
    }

    /// <summary>
    /// Returns bare file names, not paths, under the keys Paradox (*.001), Sqlite (*.sqlite) and
    /// Ini (*.Ini), searching only the top level of absoluteDirPath. A missing directory makes
    /// Directory.GetFiles throw.
    /// </summary>
    public static Dictionary<string, string[]> ListDbFiles(string absoluteDirPath)
    {
        var sqliteDbFiles = Directory.GetFiles(absoluteDirPath, "*.sqlite").Select(file => Path.GetFileName(file)).ToArray();
        var paradoxDbFiles = Directory.GetFiles(absoluteDirPath, "*.001").Select(file => Path.GetFileName(file)).ToArray();
        var iniFiles = Directory.GetFiles(absoluteDirPath, "*.Ini").Select(file => Path.GetFileName(file)).ToArray();

        return new Dictionary<string, string[]>
        {
            {"Paradox", paradoxDbFiles},
            {"Sqlite", sqliteDbFiles},
            {"Ini", iniFiles}
        };
    }

    /// <summary>
    /// Executes SQL against a SQLite database and returns every row it yields
    /// as a List<Dictionary<string, object>> keyed by column name.
    /// </summary>
    /// <param name="dbPath">Path to the .sqlite file.</param>
    /// <param name="query">SQL text.</param>
    /// <returns>Query results.</returns>
    public static object SqliteExecuteQuery(string dbPath, string query)
    {
        // The returned object is the List<Dictionary<string, object>> built below. SQL NULLs
        // arrive as DBNull.Value from GetValue, and when two result columns share a name, the
        // later one overwrites the earlier in that row's dictionary. All rows are read into memory
        // before the connection closes.
        Console.WriteLine("Executing query: " + query);
        SqliteInitializer.Initialize();

        using (SqliteConnection connection = new SqliteConnection($"Data Source={dbPath};Pooling=False;"))
        {
            connection.Open();

            using (SqliteCommand cmd0 = connection.CreateCommand())
            {
                cmd0.CommandText = @"PRAGMA busy_timeout=5000;";
                cmd0.ExecuteNonQuery();
            }

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = query;
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    var results = new List<Dictionary<string, object>>();

                    while (reader.Read())
                    {
                        var row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.GetValue(i);
                        }
                        results.Add(row);
                    }

                    // Returning inside the using blocks still disposes the reader, command and
                    // connection before the caller receives the list.
                    return results;
                }
            }
        }
    }

    /// <summary>
    /// Does nothing when zipfilepath does not exist. The first two bytes choose how the file is
    /// read: 0x50 followed by 0x4B sends it to ZipUtil.UnZip, and anything else is parsed below as
    /// a sequence of keyed entries.
    /// </summary>
    public static void Unzip(string zipfilepath, string dirPath)
    {
        if (!File.Exists(zipfilepath))
        {
            return;
        }
        var fsr = File.OpenRead(zipfilepath);
        // && short-circuits, so the second byte is read only when the first matches. A file
        // shorter than two bytes yields -1 from ReadByte and counts as not matching.
        var isZip = fsr.ReadByte() == 0x50 && fsr.ReadByte() == 0x4B;
        // The probe stream is closed before either branch opens the file again.
        fsr.Close();

        if (isZip)
        {
            ZipUtil.UnZip(zipfilepath, dirPath, "ZIP_PASSWORD_PLACEHOLDER");
        }
        else
        {
            using var fs = File.OpenRead(zipfilepath);
            // A leading string and a double word are read and discarded. The next double word is
            // the count of file entries that follow the list entry.
            fs.ReadString();
            fs.ReadDoubleWord();
            var fileListLength = fs.ReadDoubleWord();
            var fileListZipEntry = fs.ReadZipEntry(); // FILE:LIST
            // The first entry must be keyed FILE:LIST; otherwise the method returns without
            // writing any file.
            if (fileListZipEntry.Key != "FILE:LIST")
            {
                return;
            }
            for (int i = 0; i < fileListLength; i++)
            {
                var pair = fs.ReadZipEntry();
                // Only the last segment of the entry key, split on both slash kinds and
                // lowercased, names the output, so folder parts of the key are dropped; for
                // example, a key of data\ZW.DB becomes zw.db. Entries with the same final name
                // overwrite each other, because File.Create truncates an existing file.
                var filename = pair.Key.Split('\\', '/').Last().ToLower();
                var destPath = Path.GetFullPath(Path.Join(dirPath, filename));
                Console.WriteLine($"Extracting {pair.Key} to {destPath} ...");
                using (var ofs = File.Create(destPath))
                {
                    // Value is a list of byte arrays written back to back in list order.
                    pair.Value.ForEach(v =>
                    {
                        ofs.Write(v, 0, v.Length);
                    });

                }
            }
        }
    }

    /// <summary>
    /// Drops all user tables in the specified SQLite database so the next query starts from a clean state.
    /// </summary>
    /// <param name="dbPath">Absolute path to the SQLite database file.</param>
    public static void DropAllTables(string dbPath)
    {
        SqliteInitializer.Initialize();

        var connectionString = $"Data Source={dbPath};Pooling=False;";
        const int maxRetries = 5;
        Exception lastEx = null;

        // Each attempt opens a fresh connection. Only SQLite busy (5) and locked (6) errors are
        // retried; any other exception propagates on the first attempt.
        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            try
            {
                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                // Set busy_timeout first so discovery queries can also wait for locks
                using (var cmd0 = connection.CreateCommand())
                {
                    cmd0.CommandText = "PRAGMA busy_timeout=5000;";
                    cmd0.ExecuteNonQuery();
                }

                var tableNames = new List<string>();
                using (var listCommand = connection.CreateCommand())
                {
                    // Only entries of type 'table' are listed. Indexes and triggers that belong to
                    // a table disappear with its DROP.
                    listCommand.CommandText = "SELECT name FROM sqlite_master WHERE type='table';";
                    using var reader = listCommand.ExecuteReader();
                    while (reader.Read())
                    {
                        tableNames.Add(reader.GetString(0));
                    }
                }

                // An empty database returns at once without touching the foreign_keys setting.
                if (tableNames.Count == 0)
                {
                    return;
                }

                // Disable FK constraints while dropping.
                using (var pragmaOff = connection.CreateCommand())
                {
                    // With foreign key enforcement off, the order in which tables that reference
                    // each other are dropped does not matter.
                    pragmaOff.CommandText = "PRAGMA foreign_keys=OFF;";
                    pragmaOff.ExecuteNonQuery();
                }

                try
                {
                    foreach (var tableName in tableNames)
                    {
                        using var dropCommand = connection.CreateCommand();
                        // Brackets keep names with spaces or reserved words valid, and IF EXISTS
                        // lets the DROP pass if a table is already gone.
                        dropCommand.CommandText = $"DROP TABLE IF EXISTS [{tableName}];";
                        dropCommand.ExecuteNonQuery();
                    }
                }
                finally
                {
                    // The finally block turns foreign_keys back on for this connection even when a
                    // DROP throws, before the error reaches the retry handler.
                    using var pragmaOn = connection.CreateCommand();
                    pragmaOn.CommandText = "PRAGMA foreign_keys=ON;";
                    pragmaOn.ExecuteNonQuery();
                }

                return; // Success
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 5 || ex.SqliteErrorCode == 6)
            {
                lastEx = ex;
                Console.WriteLine($"[DropAllTables] Database busy/locked (attempt {attempt + 1}/{maxRetries}): {ex.Message}");
                if (attempt < maxRetries - 1)
                {
                    // No sleep follows the last attempt, so the sleeps add up to at most 3000 ms,
                    // on top of any busy-timeout waits inside the attempts.
                    Thread.Sleep(300 * (attempt + 1)); // 300ms, 600ms, 900ms, 1200ms
                }
            }
        }

        // After five busy or locked failures, the last SqliteException becomes the inner
        // exception.
        throw new InvalidOperationException(
            $"Failed to drop tables from '{dbPath}' after {maxRetries} attempts: {lastEx?.Message}", lastEx);
    }

    /// <summary>
    /// _path is the folder of Paradox files, and the database is written to fileName.sqlite inside
    /// dirPath; year is only logged. Any exception is printed together with its inner exception and
    /// then rethrown with throw;, which keeps the original stack trace.
    /// </summary>
    public static void ConvertToSqlite3(string _path, string dirPath, string fileName, string year)
    {
        Console.WriteLine("Converting Paradox database files in " + _path + " to SQLite database...");
        Console.WriteLine("Output directory: " + dirPath);
        Console.WriteLine("accout file name: " + fileName + ".sqlite");
        Console.WriteLine("accout year: " + year);

        // GetFullPath turns a relative dirPath into an absolute one, so the logged path and the
        // connection string name the same file.
        var sqlitePath = Path.GetFullPath(Path.Join(dirPath, fileName + ".sqlite"));

        try
        {
            // Ensure a clean conversion output when overwriting the same sqlite path.
            if (File.Exists(sqlitePath))
            {
                // Every table below is created with a plain CREATE TABLE, so tables left from an
                // earlier run would make the import fail. The existing file's tables and sidecar
                // files are therefore cleared through AccountDatabase first.
                AccountDatabase.DropAllTables(sqlitePath);
                AccountDatabase.ClearSqliteSidecarFiles(sqlitePath);
            }

            Console.WriteLine("Creating SQLite database at " + sqlitePath + " ...");
            SqliteInitializer.Initialize();

            using var connection = new SqliteConnection($"Data Source={sqlitePath};Pooling=False;");
            connection.Open();

            // Bulk-import tuning.
            // journal_mode=OFF: no -journal/-wal files created during import.
            // synchronous=OFF:  no fsync per commit.
            using (var bulkPragmaCommand = connection.CreateCommand())
            {
                // cache_size=-64000 requests about 64000 KiB of page cache, since negative values
                // are in KiB. temp_store keeps temporary structures in memory, and mmap_size
                // allows up to 268435456 bytes (256 MiB) of memory-mapped I/O.
                bulkPragmaCommand.CommandText = @"
                            PRAGMA busy_timeout=5000;
                            PRAGMA journal_mode=OFF;
                            PRAGMA synchronous=OFF;
                            PRAGMA cache_size=-64000;
                            PRAGMA temp_store=MEMORY;
                            PRAGMA mmap_size=268435456;
                        ";
                bulkPragmaCommand.ExecuteNonQuery();
            }

            // Phase 1: Read all Paradox .db files in parallel.
            var paradoxFiles = Directory.GetFiles(_path, "*.db", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive });
            // This dictionary is written by several threads at once, hence ConcurrentDictionary.
            // Each key is the file name without extension, which phase 2 also uses as the table
            // name.
            var readResults = new ConcurrentDictionary<string, (ParadoxFile.FieldInfo[], string[], List<object[]>)>();

            Parallel.ForEach(
                paradoxFiles,
                new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
                tablePath => {
                    var tableName = Path.GetFileNameWithoutExtension(tablePath);
                    // Each worker opens its own ParadoxTable, so no reader object is shared
                    // between threads. Each whole table stays in memory until phase 2 inserts it.
                    using var paradoxTable = new ParadoxTable(_path, tableName);
                    var records = ReadParadoxTableIntoMemory(paradoxTable);
                    readResults[tableName] = (paradoxTable.FieldTypes, paradoxTable.FieldNames, records);
                });

            // Phase 2: Insert sequentially on the single connection.
            foreach (var tablePath in paradoxFiles)
            {
                // Walking paradoxFiles again, instead of the dictionary, creates tables in
                // directory order regardless of which parallel read finished first.
                var tableName = Path.GetFileNameWithoutExtension(tablePath);
                var (fieldTypes, fieldNames, records) = readResults[tableName];

                // Table creation runs in autocommit mode; only the inserts share the transaction
                // opened next.
                CreateSqliteTableFromFields(connection, fieldTypes, fieldNames, tableName);

                // One transaction per table turns each table's many single-row inserts into a
                // single commit.
                using var transaction = connection.BeginTransaction();
                BulkInsertDataToSqlite(connection, records, tableName);
                transaction.Commit();
            }

            // Switch back to durable journaling before handing the DB over to the query layer.
            using (var restoreJournalCommand = connection.CreateCommand())
            {
                // Restores the default rollback journal and full syncing on this connection before
                // it is disposed.
                restoreJournalCommand.CommandText = "PRAGMA journal_mode=DELETE; PRAGMA synchronous=FULL;";
                restoreJournalCommand.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Type Initialization Error: " + ex.Message);
            if (ex.InnerException != null)
            {
                Console.WriteLine("Inner Exception: " + ex.InnerException.Message);
                Console.WriteLine("Inner Stack Trace: " + ex.InnerException.StackTrace);
            }
            Console.WriteLine("Stack Trace: " + ex.StackTrace);
            throw;
        }
    }

    /// <summary>
    /// Deletes sqlitePath with -wal, -shm and -journal appended, wherever such a file exists. Any
    /// exception while checking or deleting is only printed, so the caller continues.
    /// </summary>
    private static void ClearSqliteSidecarFiles(string sqlitePath)
    {
        try
        {
            var sidecars = new[] { "-wal", "-shm", "-journal" };
            foreach (var suffix in sidecars)
            {
                var path = sqlitePath + suffix;
                if (File.Exists(path))
                    File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ClearSqliteSidecarFiles] Warning: {ex.Message}");
        }
    }

    /// <summary>
    /// Bulk insert data into SQLite using individual INSERT statements with prepared parameters
    /// </summary>
    private static void BulkInsertDataToSqlite(SqliteConnection connection, List<object[]> records, string tableName)
    {
        // A null or empty list is only logged, leaving the table the caller created empty.
        if (records == null || records.Count == 0)
        {
            Console.WriteLine($"No records to insert for table {tableName}.");
            return;
        }

        // Lowercased after escaping, which is the same name CreateSqliteTableFromFields gave the
        // table.
        string tableNameEscaped = EscapeIdentifier(tableName).ToLower();
        // The first record fixes the column count. ReadParadoxTableIntoMemory keeps only records
        // with exactly FieldCount values, so every record here has that length.
        int columnCount = records[0].Length;

        // Build parameter list once
        string[] paramNames = new string[columnCount];
        for (int i = 0; i < columnCount; i++)
        {
            paramNames[i] = $"@p{i}";
        }

        // The INSERT lists no columns, so values bind by position and must follow the column order
        // of the CREATE TABLE built from the same field list. For example, three columns on table
        // km give INSERT INTO [km] VALUES (@p0, @p1, @p2);.
        string insertSql = $"INSERT INTO [{tableNameEscaped}] VALUES ({string.Join(", ", paramNames)});";

        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = insertSql;

            // Pre-create parameters once
            var parameters = new SqliteParameter[columnCount];
            for (int i = 0; i < columnCount; i++)
            {
                // The parameter objects are reused for every record and only their Value changes,
                // so the statement prepared below is compiled once.
                parameters[i] = new SqliteParameter(paramNames[i], SqliteType.Text);
                cmd.Parameters.Add(parameters[i]);
            }

            // Prepare statement for faster execution
            cmd.Prepare();

            for (int recordIdx = 0; recordIdx < records.Count; recordIdx++)
            {
                var record = records[recordIdx];
                for (int colIdx = 0; colIdx < columnCount; colIdx++)
                {
                    object value = record[colIdx];
                    if (value == null || value == DBNull.Value)
                    {
                        parameters[colIdx].Value = DBNull.Value;
                    }
                    else
                    {
                        if (value is string strValue)
                        {
                            // Empty strings are stored as NULL, the same as null and DBNull.
                            parameters[colIdx].Value = string.IsNullOrEmpty(strValue) ? DBNull.Value : (object)strValue;
                        }
                        else if (value is DateTime dt)
                        {
                            // Store date/time as text
                            // Format: yyyy-MM-dd HH:mm:ss
                            parameters[colIdx].Value = dt.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        else
                        {
                            // Other values, such as numbers or byte arrays, are handed to the
                            // parameter unchanged.
                            parameters[colIdx].Value = value;
                        }
                    }
                }

                cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Escape SQL identifiers to prevent SQL injection
    /// </summary>
    private static string EscapeIdentifier(string identifier)
    {
        // Doubles each ']' so the name can sit inside [ ] brackets; for example, a]b becomes a]]b
        // and is written as [a]]b].
        return identifier.Replace("]", "]]");
    }

    /// <summary>
    /// Escape SQL values to prevent SQL injection
    /// </summary>
    private static string EscapeValue(string value)
    {
        // Doubles each single quote for use inside a '...' SQL literal; for example, O'Neil
        // becomes O''Neil.
        return value.Replace("'", "''");
    }

    private static void CreateSqliteTable(SqliteConnection connection, ParadoxTable paradoxTable, string tableName)
    {
        // Reads the field types and names from an open ParadoxTable and builds the table from
        // them.
        CreateSqliteTableFromFields(connection, paradoxTable.FieldTypes, paradoxTable.FieldNames, tableName);
    }

    /// <summary>
    /// Builds one CREATE TABLE statement; for example, fields kmdm (Alpha) and ncye (Number) on
    /// table KM give CREATE TABLE [km] ([kmdm] TEXT, [ncye] REAL);. The length of fields drives the
    /// loop, so fieldNames must have at least as many entries. No IF NOT EXISTS is used, so an
    /// existing table makes this throw.
    /// </summary>
    private static void CreateSqliteTableFromFields(SqliteConnection connection,
                                                    ParadoxFile.FieldInfo[] fields,
                                                    string[] fieldNames,
                                                    string tableName)
    {
        using (var cmd = connection.CreateCommand())
        {
            string createTableSqlStr = $"CREATE TABLE [{EscapeIdentifier(tableName).ToLower()}] (";
            for (int i = 0; i < fields.Length; i++)
            {
                // Column names are lowercased before escaping. AuxTableNames compares column names
                // case-sensitively against lowercase names such as fdetailid, so the lowercasing
                // matters there.
                string fieldName = EscapeIdentifier(fieldNames[i].ToLower());
                string fieldType = GetSqliteFieldType(fields[i].fType);
                createTableSqlStr += $"[{fieldName}] {fieldType}";
                if (i < fields.Length - 1)
                {
                    createTableSqlStr += ", ";
                }
            }
            createTableSqlStr += ");";

            cmd.CommandText = createTableSqlStr;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reads every record into a list before any SQLite work, which lets phase 1 of
    /// ConvertToSqlite3 read tables in parallel.
    /// </summary>
    private static List<object[]> ReadParadoxTableIntoMemory(ParadoxTable paradoxTable)
    {
        var list = new List<object[]>();

        foreach (var record in paradoxTable.Enumerate())
        {
            // Skip truncated or schema-mismatched records.
            if (record.DataValues.Length != paradoxTable.FieldCount)
                continue;
            // Each stored array keeps the record's own values. BulkInsertDataToSqlite depends on
            // every kept array having exactly FieldCount values.
            list.Add(record.DataValues);
        }

        return list;
    }

    /// <summary>
    /// Maps Paradox field types to SQLite column types. Short and Long become INTEGER, Currency and
    /// Number become REAL, Alpha, Date and Timestamp become TEXT, MemoBLOb becomes BLOB, and any
    /// unlisted type falls back to TEXT. Columns with INTEGER or REAL affinity store
    /// numeric-looking text as numbers on insert.
    /// </summary>
    private static string GetSqliteFieldType(ParadoxFieldTypes fieldType)
    {
        return fieldType switch
        {
            ParadoxFieldTypes.Alpha => "TEXT",
            ParadoxFieldTypes.Short => "INTEGER",
            ParadoxFieldTypes.Long => "INTEGER",
            ParadoxFieldTypes.Currency => "REAL",
            ParadoxFieldTypes.Number => "REAL",
            ParadoxFieldTypes.Date => "TEXT",
            ParadoxFieldTypes.Timestamp => "TEXT",
            ParadoxFieldTypes.MemoBLOb => "BLOB",
            _ => "TEXT"
        };
    }
}
