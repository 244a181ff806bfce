/*
 * Builds indexes on source accounting tables and copies their auxiliary-item dictionaries, opening
 * balances and voucher lines into shared staging tables (c_hsxm_zdb, c_hsxm_zz, c_wb_hsxm_zz,
 * t_hsmx, ls_hsxmqc), using different SQL for each source system as chosen by is_softtype or
 * is_fnsoft. Each import method first reads a metadata table that lists the item tables or
 * columns. It keeps those results in parallel lists indexed by the same position, then walks the
 * lists once per target table, so dictionary inserts run before balances and detail lines. All SQL
 * is built by concatenating the caller's year, month and audit-flag strings and is run through
 * ExecuteNoQuery. of_createindex instead reads index statements from the d_db_createindex data and
 * fills in their year placeholders, and of_dckmye updates existing c_cwkmk rows with opening
 * balances read from per-ledger tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenreZa.Tallanex;

public partial class ClassTallanex
{
    /// <summary>
    /// Imports item data for two source types, and for any other is_softtype nothing runs.
    /// beginyear, beginmonth and endmonth are pasted unquoted into numeric comparisons in some
    /// statements, so they must be plain digit strings. sfsh is pasted as a literal into "(sfsh=0
    /// or ...)": "0" includes unaudited journal lines, and any other number keeps only lines with a
    /// non-empty auditorname.
    /// </summary>
    private void of_cjttjbzb_sql_hsxm(
        string beginyear,
        string endyear,
        string beginmonth,
        string endmonth,
        string sfsh)
    {
        // ls_table, ls_tabnum and ls_tabname are parallel, so entry li of each describes the same
        // item table and the three lists must stay the same length.
        var ls_table = new List<string>();
        var ls_tabnum = new List<string>();
        var ls_tabname = new List<string>();
        // Filled only in the second branch, where entry li names the column of t that references
        // item table li.
        var ls_tabjsnum = new List<string>();
        string sql = "";

        if (is_softtype == "畅捷通T+标准版" || is_softtype == "畅捷通T+ CLOUD专属云18.0")
        {
            // right(tablename,1) takes the last character of each table name as its suffix. For
            // example, a table ending in 3 gives suffix 3, which then names the idexauxacc3 column
            // in gl_accountperiodbegindetail and gl_journal.
            sql = @"select right(tablename,1),tablename,TITLE from eap_userdefinearticledict where tablename LIKE 'EAP_UserDefineArticleDTO%'";
            foreach (DataRow row in GetTable(sql).Rows)
            {
                ls_tabnum.Add(row[0].ToString());
                ls_table.Add(row[1].ToString());
                ls_tabname.Add(row[2].ToString());
            }
            // The foreign-key columns are indexed before the aggregate queries below join on them.
            // Each dictionary row uses the table's TITLE as its type code.
            for (int li = 0; li < ls_table.Count; li++)
            {
                sql = @"create index i_idexauxacc" + ls_tabnum[li] + " on gl_accountperiodbegindetail(idexauxacc" + ls_tabnum[li] + ")";
                ExecuteNoQuery(sql);
                sql = "create index i_" + ls_table[li] + " on " + ls_table[li] + "(id)";
                ExecuteNoQuery(sql);
                sql = @"create index i_idexauxacc" + ls_tabnum[li] + " on gl_journal(idexauxacc" + ls_tabnum[li] + ")";
                ExecuteNoQuery(sql);
                sql = @"insert into c_hsxm_zdb (dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc) "
                      + @"select 1,1, '" + ls_tabname[li] + "',code,name from " + ls_table[li];
                ExecuteNoQuery(sql);
            }
            for (int li = 0; li < ls_table.Count; li++)
            {
                // The opening balance for each account and item comes from the period-begin detail
                // rows of beginyear. Amount and quantity are summed with nulls treated as 0, and
                // jdfx is left empty.
                sql = @"insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,jdfx,ws_qcs,ws_qcs_sl)
select 1,1,b.code,'" + ls_tabname[li] + @"',c.code,'',
sum(isnull(a.periodbeginbalanceamount,0)), sum(isnull(a.periodbeginbalancequantity,0))  
 from gl_accountperiodbegin gg,gl_accountperiodbegindetail a,aa_account b," + ls_table[li] + @" c 
 where gg.accountingyear='" + beginyear + @"' 
 and gg.id=a.idaccountperiodbegindto 
 and a.idaccountdto=b.id 
 and a.idexauxacc" + ls_tabnum[li] + @"=c.id 
 group by b.code,c.code";
                ExecuteNoQuery(sql);
            }
            for (int li = 0; li < ls_table.Count; li++)
            {
                // Foreign-currency openings use the same joins plus the currency. The
                // domestic-currency rows are skipped by name, and both the base amount and the
                // original-currency amount are stored. Unlike the query above, this one sums the
                // year-begin fields without isnull.
                sql = @"insert into c_wb_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,jdfx,wbzl,ws_qcs,ws_qcs_f)
select 
1,1,b.code,'" + ls_tabname[li] + @"',c.code,'',d.name,
sum(a.yearbeginbalanceamount),sum(a.yearbeginbalanceorigamount) 
 from gl_accountperiodbegin gg,gl_accountperiodbegindetail a,aa_account b," + ls_table[li] + @" c,aa_currency d 
 where gg.accountingyear='" + beginyear + @"' 
 and gg.id=a.idaccountperiodbegindto 
 and a.idaccountdto=b.id 
 and a.idexauxacc" + ls_tabnum[li] + @"=c.id 
 and a.idcurrencydto=d.id 
 and d.name<>'人民币' 
 group  by b.code,c.code,d.name";
                ExecuteNoQuery(sql);
            }
            for (int li = 0; li < ls_table.Count; li++)
            {
                // Detail lines are taken for beginyear, from beginmonth to endmonth inclusive.
                // isperiodbegin=0 leaves out opening entries, and a.id goes into hsxmxh. A journal
                // line tagged with several item types matches in several iterations, so it yields
                // one t_hsmx row per type.
                sql = @"insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,dffse,dffse_f,dfsl,hsxmxh) 
	select 1,1,a.year,a.currentperiod,a.docno,b.name,a.rowno,a.summary,c.name,a.exchangerate,d.code 
	 ,'" + ls_tabname[li] + @"',e.code,a.amountdr,a.origamountdr,a.quantitydr,a.amountcr,a.origamountcr,a.quantitycr,a.id  
	 from  gl_journal a,aa_doctype b,aa_currency c, aa_account d," + ls_table[li] + @" e  
	 where a.year=" + beginyear + @" and a.currentperiod>=" + beginmonth + @"  
	 and a.currentperiod<=" + endmonth + @" and a.iddoctype=b.id  
	 and a.idcurrency=c.id and a.idaccount =d.id  
	 and a.idexauxacc" + ls_tabnum[li] + @" = e.id  
	 and (" + sfsh + "=0 or a.auditorname<>'')  and a.isperiodbegin=0 ";
                ExecuteNoQuery(sql);
            }
            // ls_hsxmqc is emptied once before the loop, so rows from every item type build up for
            // this run only.
            sql = "truncate table ls_hsxmqc";
            ExecuteNoQuery(sql);
            for (int li = 0; li < ls_table.Count; li++)
            {
                // Period 0 journal rows carry the opening amounts. Debit and credit, in both
                // domestic and original currency, are summed separately per account, item and
                // currency.
                sql = @"insert into ls_hsxmqc(kmbh,hsxmlxbh,hsxmbh,jffse,dffse,jffse_f,dffse_f,hbzl)  
	select d.code as kmbh,'" + ls_tabname[li] + @"',e.code as hsxmbh,sum(isnull(periodbeginamountdr,0)) as jffse,  
	sum(isnull(periodbeginamountcr,0)) as dffse,sum(isnull(periodbeginorigamountdr,0)) as jffsef,  
	sum(isnull(periodbeginorigamountcr,0)) as dffsef,c.name   
	from  gl_journal a,aa_account d," + ls_table[li] + @" e ,aa_currency c    
	where a.year=" + beginyear + @" and a.currentperiod=0   
	and a.idaccount =d.id and a.idcurrency=c.id   
	and a.idexauxacc" + ls_tabnum[li] + @" = e.id and  (" + sfsh + "=0 or a.auditorname<>'') group by d.code,e.code,c.name";
                ExecuteNoQuery(sql);
            }
        }
        else if (is_softtype == "万达宝M18-ERP高端企业管理软件ver6.034.52")
        {
            // In this branch the item types come from c_hsxm_lx. The type code doubles as the name
            // of its source table, and other1 names the column of t that links to it.
            sql = @"select hsxmlxbh,hsxmlxmc,other1 from c_hsxm_lx";
            foreach (DataRow dr in GetTable(sql).Rows)
            {
                ls_tabnum.Add(dr[0].ToString());
                ls_tabname.Add(dr[1].ToString());
                ls_tabjsnum.Add(dr[2].ToString());
            }

            for (int li = 0; li < ls_tabnum.Count; li++)
            {
                // Each item table is indexed on id, and its code and re_desc rows are copied as
                // the dictionary, stored with both the type code and the type name.
                sql = @"create index i_" + ls_tabnum[li] + " on " + ls_tabnum[li] + "(id)";
                ExecuteNoQuery(sql);
                sql = @"insert into c_hsxm_zdb (dwid,ndid,hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc) "
                      + @"select 1,1, '" + ls_tabnum[li] + "', '" + ls_tabname[li] + "',code,re_desc from " +
                      ls_tabnum[li];
                ExecuteNoQuery(sql);
            }

            for (int li = 0; li < ls_tabnum.Count; li++)
            {
                // The opening balance is the net of all posted lines before beginmonth of
                // beginyear, including every earlier year. When finYear is below beginyear the
                // limit is 13, so all periods count; with beginmonth 4 in beginyear, periods 1 to
                // 3 count. Amounts with c_d = -1 add and those with c_d = 1 subtract, and jdfx is
                // fixed to '借', so the sign carries the side. Only non-expired headers and lines
                // with a positive item id are included.
                sql = @"insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,jdfx,ws_qcs,ws_qcs_sl)
select 1,1,c.code,'" + ls_tabnum[li] + @"',hs.code,'借' ,
sum(CASE t.c_d WHEN -1 THEN t.domAmt ELSE 0 END)-SUM(CASE t.c_d WHEN 1 THEN t.domAmt ELSE 0 END),0
from maint a
INNER JOIN t ON a.id = t.hid 
INNER JOIN accprd prd ON t.monthlyPeriodId = prd.id
INNER JOIN chacc c ON t.accId = c.id 
INNER JOIN " + ls_tabnum[li] + @" hs ON t." + ls_tabjsnum[li] + @" = hs.id 
WHERE a.expired = 0 
AND t." + ls_tabjsnum[li] + @" >0
AND prd.finYear <=" + beginyear + @"
AND prd.accPeriod < (case when prd.finYear = " + beginyear + @" then " + beginmonth + @" else 13 end)
group by c.code,hs.code";
                ExecuteNoQuery(sql);
            }

            for (int li = 0; li < ls_tabnum.Count; li++)
            {
                // Uses the same cut-off and sign rule per currency, and also nets the original
                // amount t.amt. A null re_desc falls back to the domestic-currency literal.
                sql = @"insert into c_wb_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,jdfx,wbzl,ws_qcs,ws_qcs_f)
select
1,1,c.code,'" + ls_tabnum[li] + @"',hs.code,'借',
ISNULL(cur.re_desc,'人民币') AS wbzl,
sum(CASE t.c_d WHEN -1 THEN t.domAmt ELSE 0 END)-SUM(CASE t.c_d WHEN 1 THEN t.domAmt ELSE 0 END),
SUM(CASE t.c_d WHEN -1 THEN t.amt ELSE 0 END)-SUM(CASE t.c_d WHEN 1 THEN t.amt ELSE 0 END)
from maint a
INNER JOIN t ON a.id = t.hid 
INNER JOIN accprd prd ON t.monthlyPeriodId = prd.id
INNER JOIN chacc c ON t.accId = c.id 
INNER JOIN " + ls_tabnum[li] + @" hs ON t." + ls_tabjsnum[li] + @" = hs.id 
INNER JOIN cur ON t.curId = cur.id 
WHERE a.expired = 0 
AND t." + ls_tabjsnum[li] + @" >0
AND prd.finYear <=" + beginyear + @"
AND prd.accPeriod < (case when prd.finYear = " + beginyear + @" then " + beginmonth + @" else 13 end)
group by c.code,hs.code,cur.re_desc";
                ExecuteNoQuery(sql);
            }

            for (int li = 0; li < ls_tabnum.Count; li++)
            {
                // Each line in beginyear within the inclusive month range is split into debit or
                // credit columns by c_d, with the other side set to 0.
                sql = @"insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,dffse,dffse_f,hsxmxh) 
	select 1,1,prd.finYear,prd.accPeriod,pzz.code,a.voucherType,t.itemno AS bh,t.accDesc AS sm,ISNULL(cur.re_desc,'人民币') AS hbzl,t.rate AS hl,c.code 
	 ,'" + ls_tabnum[li] + @"',hs.code,(CASE t.c_d WHEN -1 THEN t.domAmt ELSE 0 END) AS jffse,(CASE t.c_d WHEN -1 THEN t.amt ELSE 0 END) AS jffse_f,(CASE t.c_d WHEN 1 THEN t.domAmt ELSE 0 END) AS dffse,(CASE t.c_d WHEN 1 THEN t.amt ELSE 0 END) AS dffse_f,t.id from maint a
INNER JOIN t ON a.id = t.hid 
INNER JOIN accprd prd ON t.monthlyPeriodId = prd.id
INNER JOIN chacc c ON t.accId = c.id 
INNER JOIN pzz ON a.pzzid = pzz.id 
INNER JOIN " + ls_tabnum[li] + @" hs ON t." + ls_tabjsnum[li] + @" = hs.id 
INNER JOIN cur ON t.curId = cur.id 
WHERE a.expired = 0 
AND t." + ls_tabjsnum[li] + @" >0
AND prd.finYear =" + beginyear + @"
AND prd.accPeriod >= " + beginmonth + @"
AND prd.accPeriod <= " + endmonth + @"";
                ExecuteNoQuery(sql);
            }
        }
    }

    /// <summary>
    /// Runs every index statement stored in d_db_createindex for the current is_softtype and
    /// is_dbtype, after filling placeholders by the rule for is_fnsoft. is_yearstr is the year
    /// padded to four digits, and right(is_yearstr, 2) gives the short form, so 2023 gives "2023"
    /// and "23". Statements run in their stored order.
    /// </summary>
    private void of_createindex(int ii_kjyear)
    {
        string is_yearstr = $"{ii_kjyear:D4}";
        foreach (string sql in GetData("d_db_createindex")
                     .Where(o => o["softtype"].ToString() == is_softtype && o["dbtype"].ToString() == is_dbtype)
                     .Select(o => o["indexsql"].ToString()).ToList())
        {
            string sqltxt = sql;
            if (is_fnsoft == "xmf2004")
            {
                // Finds a set whose use_year to nian range covers the year, and pads the first
                // row's id to three digits with D3. If no set covers the year, dt.Rows[0] throws.
                DataTable dt =
                    GetTable(
                        $"SELECT Top 1 id from Tsys000 Where id >= 0 and {ii_kjyear} >= use_year and {ii_kjyear} <= nian");
                string cbno = $"{dt.Rows[0]["id"]:D3}";
                sqltxt = sqltxt.Replace(":xmfyear", is_yearstr);
                sqltxt = sqltxt.Replace(":xmfbh", cbno);
            }
            else if (is_fnsoft == "rjcwcbszy")
            {
                // Works in two steps. First :rjyear becomes an underscore plus the two-digit year.
                // Then f_replace is given "_23," to swap for "2023,", so with 2023 a placeholder
                // followed by a comma ends as the full year.
                sqltxt = sqltxt.Replace(":rjyear", "_" + right(is_yearstr, 2));
                sqltxt = f_replace(sqltxt, "_" + right(is_yearstr, 2) + ",", is_yearstr + ",");
            }
            else if (is_fnsoft == "yyjczwcl6xb")
            {
                sqltxt = f_replace(sqltxt, ":rjyear", right(is_yearstr, 2));
            }
            else if (is_fnsoft == "lcmygsgseries" || is_fnsoft == "lcgscloud2110")
            {
                sqltxt = f_replace(sqltxt, ":lcyear", is_yearstr);
            }
            else if (is_fnsoft == "sfcw")
            {
                sqltxt = f_replace(sqltxt, ":lcyear", is_yearstr);
            }
            else if (is_fnsoft == "bjcwrj")
            {
                sqltxt = f_replace(sqltxt, ":rjyear", is_yearstr);
            }
            else if (is_fnsoft == "yg3.x")
            {
                sqltxt = f_replace(sqltxt, ":ygzt", is_ztdm);
                sqltxt = f_replace(sqltxt, ":ygnd", is_yearstr);
            }
            else if (is_fnsoft == "lctrcwglrjps")
            {
                // min(zwpzk_kjnd)-1 is the year before the earliest voucher year. If that value
                // sorts below is_yearstr by ordinal comparison and is longer than one character,
                // :lcyear is removed; otherwise the four-digit year is filled in. For example, an
                // earliest year of 2020 gives 2019, so for 2023 the placeholder is dropped, while
                // for 2019 it is filled. An empty result also fills the year.
                string maxsql = @"select min(zwpzk_kjnd)-1 as maxyear from zwpzk";
                string maxnf = GetTable(maxsql).Rows[0]["maxyear"].ToString();
                if (string.CompareOrdinal(maxnf, is_yearstr) < 0 && maxnf.Length > 1)
                {
                    sqltxt = f_replace(sqltxt, ":lcyear", "");
                }
                else
                {
                    sqltxt = f_replace(sqltxt, ":lcyear", is_yearstr);
                }
            }
            else
            {
                // The default rule, for every other is_fnsoft, fills four placeholders: the year,
                // is_ztdm, is_zbdm and the two-digit year.
                sqltxt = f_replace(sqltxt, ":beginyear", is_yearstr);
                sqltxt = f_replace(sqltxt, ":corpbh", is_ztdm);
                sqltxt = f_replace(sqltxt, ":code", is_zbdm);
                sqltxt = f_replace(sqltxt, ":rtyear", right(is_yearstr, 2));
            }

            ExecuteNoQuery(sqltxt);
        }
    }

    /// <summary>
    /// Only the first is_softtype branch builds a table list; for any other type both lists stay
    /// empty and nothing is updated. Each ledger table name is "m", then the last two digits of the
    /// field this.ii_kjyear, then the zhh value, so year 2023 with zhh A gives m23A.
    /// </summary>
    private void of_dckmye(int ii_kjyear)
    {
        var ls_matchletter = new List<string>();
        var ls_zhh = new List<string>();
        string sql = "";
        if (is_softtype == "达诚4.6")
        {
            sql = @"select distinct rtrim(zhh) from bzz";
            foreach (DataRow dr in GetTable(sql).Rows)
            {
                string letter = dr[0].ToString();
                ls_zhh.Add(letter);
                ls_matchletter.Add(@"m" + right(stringf(this.ii_kjyear, ""), 2) + letter);
            }
        }

        for (int li = 0; li < ls_matchletter.Count; li++)
        {
            // Rows with myue=0 are summed by mejkm and mjdbz into opening balances. An empty mejkm
            // maps to the bare zhh code; otherwise zhh is joined to it with ||. c_cwkmk rows whose
            // trimmed kmbh matches then receive jdfx and ws_qcs.
            sql = @"update c_cwkmk set jdfx=c.jdfx,ws_qcs=c.qc " +
                  @" from (select case when rtrim(a.mejkm)='' then '" + ls_zhh[li] +
                  @"' else '" + ls_zhh[li] + @"'||rtrim(a.mejkm) end as kmbh,a.mjdbz as jdfx,sum(a.mye) qc from " + ls_matchletter[li] + @" a  where  a.myue=0 group by a.mejkm,a.mjdbz) c where c.kmbh=rtrim(c_cwkmk.kmbh) ";
            ExecuteNoQuery(sql);
        }
    }

    /// <summary>
    /// For each element field in sjzd_TableField_Manager except the two excluded codes, this method
    /// indexes the voucher, balance and element tables and registers the item type. It then copies
    /// the dictionary, the beginyear balances and the voucher lines in the month range for set zth.
    /// </summary>
    private void of_f9yscwglxtv80_hsxm(string zth, string beginyear, string endyear, string beginmonth, string endmonth,
        string sfsh)
    {
        var ls_table = new List<string>();
        var ls_name = new List<string>();
        var ls_tabwl = new List<string>();
        string sql = "";
        sql = @"select eleEnumTbl,eleFldCName,eleFldName from sjzd_TableField_Manager where eleIsElement=1 and eleFldName not in('ASInCode','FileInNo')";
        // eleEnumTbl is the element table and eleFldCName its display name. eleFldName is the
        // column in the voucher and balance tables that holds the element's inner code, and it
        // also serves as the type code.
        foreach (DataRow dr in GetTable(sql).Rows)
        {
            ls_table.Add(dr[0].ToString());
            ls_name.Add(dr[1].ToString());
            ls_tabwl.Add(dr[2].ToString());
        }
        //建立索引
        for (int li = 0; li < ls_name.Count; li++)
        {
            sql = @"create index i_zwgl_vo" + ls_tabwl[li] +
                  " on zwgl_Voucher_Detail(" + ls_tabwl[li] +
                  ",accsetcode,vouchid,asincode)";
            ExecuteNoQuery(sql);
            sql = @"create index i_zwglremain_" + ls_tabwl[li] + " on zwgl_remain(" + ls_tabwl[li] +
                  ",asincode,accsetcode,accsetyear)";
            ExecuteNoQuery(sql);
            sql = "create index i_" + ls_table[li] + " on " + ls_table[li] + "(accsetcode,ENABLED,eleOutCode)";
            ExecuteNoQuery(sql);
        }
        for (int li = 0; li < ls_name.Count; li++)
        {
            sql = @"insert into c_hsxm_lx(dwid,ndid,hsxmlxbh,hsxmlxmc) select 1,1,'" + ls_tabwl[li] + "','" +
                  ls_name[li] + "'";
            ExecuteNoQuery(sql);
        }

        for (int li = 0; li < ls_name.Count; li++)
        {
            // Set-specific rows go in first, then rows of the shared set '-1' whose code is not
            // already present for this type, so a code defined in both keeps its set-specific
            // name. other1 keeps eleInCode for the joins below.
            sql = @"insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc,hsxmjc,other1) " +
                  @"select 1,1,'" + ls_tabwl[li] + "','" + ls_name[li] +
                  @"',eleOutCode,OutName,iLevelNum,eleInCode from " + ls_table[li] + @" where ENABLED=1 " +
                  @" and accsetcode='" + zth + @"' ";
            ExecuteNoQuery(sql);
            sql = @"insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc,hsxmjc,other1) " +
                  @"select 1,1,'" + ls_tabwl[li] + "','" + ls_name[li] + @"',eleOutCode,OutName,iLevelNum,eleInCode from " +
                  ls_table[li] + @" a left join c_hsxm_zdb b on a.eleOutCode=b.hsxmbh " +
                  @" and '" + ls_tabwl[li] + @"'=b.hsxmlxbh where b.hsxmbh is null and ENABLED=1 and a.accsetcode='-1' ";
            ExecuteNoQuery(sql);
        }

        for (int li = 0; li < ls_name.Count; li++)
        {
            // Balances join through c_hsxm_zdb.other1, matching the inner code held in the element
            // column. balancmoney and ZWUnitNums are summed per subject and item for year
            // beginyear.
            sql =
                @"insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_sl)select 1,1,b.eleoutcode,c.hsxmlxbh,c.hsxmbh,sum(balancmoney),sum(ZWUnitNums) " +
                @"from zwgl_remain  a,sjzd_Ele_AccSubject b,c_hsxm_zdb c where b.eleincode=a.asincode and a.accsetcode=b.accsetcode " +
                @" and c.other1=a." + ls_tabwl[li] + @" and c.hsxmlxbh='" + ls_tabwl[li] +
                @"' and a.accsetyear='" + beginyear + @"' " +
                @"and a.accsetcode='" + zth + @"' group by b.eleoutcode,c.hsxmlxbh,c.hsxmbh";
            ExecuteNoQuery(sql);
        }
        
        for (int li = 0; li < ls_name.Count; li++)
        {
            // between is inclusive, so beginmonth 1 and endmonth 3 take months 1, 2 and 3.
            // a.tallanex_id goes into hsxmxh.
            sql = @"insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,kmbh,hsxmlxbh,hsxmbh,jffse,dffse,hbzl,hl,hsxmxh)" +
                  @"select 1,1,b.accsetyear,b.vouch_month,b.vouchno,c.shRuleName,a.vouchline,a.remarkcontent," +
                  @"d.eleoutcode,hs.hsxmlxbh,hs.hsxmbh,a.fdebitmoney,a.fcreditmoney,a.FMOutName,a.Fgnrate,a.tallanex_id from zwgl_Voucher_Detail a,zwgl_Voucher_Main b,sjzd_Voucher_Type c " +
                  @",sjzd_Ele_AccSubject d ,c_hsxm_zdb hs where a.accsetcode=b.accsetcode and d.accsetcode=b.accsetcode " +
                  @" and b.vouchtypeid=c.vouchTypeID and a.vouchid=b.vouchid and d.eleincode=a.asincode and " +
                  @" hs.other1=a." + ls_tabwl[li] + @" and hs.hsxmlxbh='" + ls_tabwl[li] + @"' and " +
                  @"  a.accsetcode='" + zth + @"' and " +
                  @"b.accsetyear=" + beginyear + @" and b.vouch_month between " + beginmonth + @" and " + endmonth +
                  @"";
            ExecuteNoQuery(sql);
        }
    }

    /// <summary>
    /// Reads the item schemes for set zth and year beginyear from f_xm. xmfano is the scheme number
    /// and also selects column xmN in fbxm and flmx, so scheme 2 reads xm2. zth and beginyear are
    /// pasted unquoted, so they must be numeric strings.
    /// </summary>
    private void of_fsxtczxt_hsxm(string zth, string beginyear, string beginmonth, string endmonth,
        string sfsh)
    {
        var ls_d_table = new List<string>();
        var ls_d_name = new List<string>();
        var ls_d_tabwl = new List<string>();
        string sql = "";
        sql = @"select xmfano,xmfamc,xmtable from f_xm where bno=" + zth + " and yy=" + beginyear;
        foreach (DataRow dr in GetTable(sql).Rows)
        {
            ls_d_tabwl.Add(dr[0].ToString());
            ls_d_name.Add(dr[1].ToString());
            ls_d_table.Add(dr[2].ToString());
        }


        for (int li = 0; li < ls_d_table.Count; li++)
        {
            // The scheme number is inserted unquoted, so hsxmlxbh gets a numeric literal. Item
            // codes are right-trimmed, and hsxmjc is 0.
            sql = @"insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc,hsxmjc) " +
                  @"select 1,1," + ls_d_tabwl[li] +
                  @",'" + ls_d_name[li] +
                  @"',rtrim(xmdm),xmmc,0 from " + ls_d_table[li] + @" where bno=" + zth + " and yy=" +
                  beginyear + "";
            ExecuteNoQuery(sql);
        }
        for (int li = 0; li < ls_d_table.Count; li++)
        {
            // The opening balance is debit minus credit in fbxm for month beginmonth-1 of
            // beginyear. For example, beginmonth 1 reads mm=0 and beginmonth 5 reads mm=4. Rows
            // with a blank item column are skipped.
            sql =
                @"insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs)select 1,1,dm," + ls_d_tabwl[li] +
                ",rtrim(xm" + stringf(integer(ls_d_tabwl[li]), "") + @")," +
                "sum(jf)-sum(df) as ws_qcs from fbxm where bno=" + zth + " and yy=" + beginyear + " and mm=" +
                stringf(integer(beginmonth) - 1, "") + " and rtrim(xm" +
                stringf(integer(ls_d_tabwl[li]), "") +
                ")<>'' group by dm," + ls_d_tabwl[li] + ",xm" + stringf(integer(ls_d_tabwl[li]), "") +
                "";
            ExecuteNoQuery(sql);
        }

        for (int li = 0; li < ls_d_table.Count; li++)
        {
            // pzzl and the currency are fixed literals. Lines count when the header has an auditor
            // id or sfsh is 0, and months from beginmonth to endmonth are included.
            sql = @"insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzzl,pzbh,bh,sm,kmbh,hsxmlxbh,hsxmbh,hbzl,jffse,dffse)" +
                  @"select 1,1,a.yy,a.mm,'记',pzh as pzbh,b.pzmxid as bh,b.zy,b.dm," + ls_d_tabwl[li] +
                  @",rtrim(b.xm" + stringf(integer(ls_d_tabwl[li]), "") + @")," +
                  @" '人民币',b.jf,b.df from fl a,flmx b where a.pzid=b.pzid and a.bno=" + zth + " and a.yy=" + beginyear +
                  @" and a.mm between " + beginmonth + " and " + endmonth + "" +
                  @" and (a.shusrid is not null or " + sfsh + @"=0) and rtrim(b.xm" +
                  stringf(integer(ls_d_tabwl[li]), "") + @")<>''";
            ExecuteNoQuery(sql);
        }
    }
}
