/*
 * Builds the auxiliary-accounting staging tables c_hsxm_zz, c_wb_hsxm_zz, t_hsmx and c_hsxm_zdb
 * from two differently shaped source layouts. It concatenates SQL text and runs each statement
 * through ExecuteNoQuery. of_gjbzhsxmxml splits slash-joined code strings and type-name strings
 * into segments. of_gjbzjkgb2010bzb_hsxm reads a per-account item mapping from 科目辅助核算 into
 * parallel lists and addresses numbered columns named 辅助项N编号. Many inserts are guarded by if not
 * exists checks on rows written just before them, so the order of the statements decides which
 * fallback actually writes data.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using Microsoft.Data.Sqlite;

namespace RenreZa.Tallanex;
public partial class ClassTallanex
{
    /// <summary>
    /// Loads c_hsxm_zz (RMB opening balances), t_hsmx (voucher lines) and c_wb_hsxm_zz (non-RMB
    /// opening balances). 辅助核算组 holds codes and 辅助核算项 holds the matching type names in the same
    /// order. Each segment's code must equal c_hsxm_zdb.hsxmbh and its name must equal
    /// c_hsxm_zdb.hsxmlxmc, so c_hsxm_zdb has to be filled before this runs. The join to 会计科目 drops
    /// accounts that are not listed there.
    /// </summary>
    private void of_gjbzhsxmxml(string beginmonth, string endmonth)
    {
        //辅助核算项建立
        string ls_sql = "";
        int ls_count = 0;
        // of_sqlnum turns anything non-numeric into "0", so the month filters below always receive
        // a plain integer literal.
        beginmonth = of_sqlnum(beginmonth);
        endmonth = of_sqlnum(endmonth);
        // Only this source type sets the segment count. For any other type ls_count stays 0, the k
        // loops do not run, and the last-segment statements are built with occurrence 00.
        if (is_softtype == "国家标准接口取数")
        {
            // The largest value that f_getnum reports over all 辅助核算组 strings becomes the upper
            // bound of every k loop below.
            ls_sql = "select max(f_getnum(辅助核算组,'/')) from 科目余额及发生额";
            string result = Fetch(ls_sql);
            // An empty or null result ends the method before any insert runs.
            if (string.IsNullOrEmpty(result))
            {
                return;
            }
            // int.Parse throws if the returned text is not a whole number.
            ls_count = int.Parse(result);
        }
        // Pass one of three: for each occurrence k, take the segment of 辅助核算组 bounded by the '/'
        // positions that f_locate returns, and the same segment of 辅助核算项. It then sums 期初余额 and
        // 期初数量 of the beginmonth RMB rows per account, type and code.
        for (int k = 1; k <= ls_count; k++)
        {
            // dwid and ndid are fixed at 1 and jdfx is left empty. Grouping by account, type
            // number and code gives one row per combination for each k.
            ls_sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_sl)" +
                    "select 1,1,a.kmbh,b.hsxmlxbh,a.fzhs,sum(qcs),'',sum(qcs_sl) from " +
                    "(select 科目编号 as kmbh,(case when f_locate(辅助核算组,'/'," + stringf(k, "00") + ")>0 then " +
                    "substr(left(辅助核算组,f_locate(辅助核算组,'/'," + stringf(k, "00") + ")-1)," +
                    "f_locate(辅助核算组,'/'," + stringf(k, "00") + "-1)+1) else " +
                    " case when f_locate(辅助核算组,'/'," + stringf(k, "00") + "-1)>0 then substr(辅助核算组," +
                    "f_locate(辅助核算组,'/'," + stringf(k, "00") + "-1)+1) end end)  as fzhs,期初余额 as qcs,期初数量 as qcs_sl " +
                    "from 科目余额及发生额 where 会计月度=" + beginmonth + " and len(rtrim(辅助核算组))>0 and 币种='人民币') a,c_hsxm_zdb b,会计科目 c where a.fzhs=b.hsxmbh " +
                    "and c.科目编号=a.kmbh and " +
                    "(case when f_locate(辅助核算项,'/'," + stringf(k, "00") + ")>0 then " +
                    "substr(left(辅助核算项,f_locate(辅助核算项,'/'," + stringf(k, "00") + ")-1)," +
                    "f_locate(辅助核算项,'/'," + stringf(k, "00") + "-1)+1) else " +
                    " case when f_locate(辅助核算项,'/'," + stringf(k, "00") + "-1)>0 then substr(辅助核算项," +
                    "f_locate(辅助核算项,'/'," + stringf(k, "00") + "-1)+1) end end)=b.hsxmlxmc group by a.kmbh,b.hsxmlxbh,a.fzhs";
            ExecuteNoQuery(ls_sql);
        }
        //手工最后一级
        ls_sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_sl)" +
            "select 1,1,a.kmbh,b.hsxmlxbh,a.fzhs,sum(qcs),'',sum(qcs_sl) from (select " +
            "科目编号 as kmbh,(case when f_locate(辅助核算组,'/'," + stringf(ls_count, "00") + ")>0 then " +
            "substr(辅助核算组,f_locate(辅助核算组,'/'," + stringf(ls_count, "00") + ")+1) end)  " +
            "as fzhs,期初余额 as qcs,期初数量 as qcs_sl from 科目余额及发生额 " +
            "where 会计月度=" + beginmonth + " and len(rtrim(辅助核算组))>0 and 币种='人民币') a,c_hsxm_zdb b,会计科目 c where a.fzhs=b.hsxmbh and " +
            "c.科目编号=a.kmbh and (case when f_locate(辅助核算项,'/'," + stringf(ls_count, "00") + ")>0 then " +
            "substr(辅助核算项,f_locate(辅助核算项,'/'," + stringf(ls_count, "00") + ")+1) end)=b.hsxmlxmc group by a.kmbh,b.hsxmlxbh,a.fzhs";
        // Pass two takes the text after the ls_count-th '/'. For example, with ls_count 1, a 辅助核算组
        // of 'A1/B2' and a 辅助核算项 of 'X/Y' give code 'B2' matched to type name 'Y'. Strings with
        // fewer slashes yield null here, so the equality joins drop them.
        ExecuteNoQuery(ls_sql);

        // Pass three uses the whole value when f_locate finds no first '/', so rows that carry a
        // single item are still loaded.
        ls_sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_sl)" +
            "select 1,1,a.kmbh,b.hsxmlxbh,a.fzhs,sum(qcs),'',sum(qcs_sl) from (select " +
            "科目编号 as kmbh,(case when f_locate(辅助核算组,'/',1)=0 then " +
            "辅助核算组 end)  as fzhs,期初余额 as qcs,期初数量 as qcs_sl from 科目余额及发生额 " +
            "where 会计月度=" + beginmonth + " and len(rtrim(辅助核算组))>0 and 币种='人民币') a,c_hsxm_zdb b,会计科目 c where a.fzhs=b.hsxmbh and " +
            "c.科目编号=a.kmbh and (case when f_locate(辅助核算项,'/',1)=0 then 辅助核算项  end)=" +
            "b.hsxmlxmc group by a.kmbh,b.hsxmlxbh,a.fzhs";
        ExecuteNoQuery(ls_sql);

        //t_hsmx :辅助核算明细账
        for (int k = 1; k <= ls_count; k++)
        {
            // Voucher lines from 记账凭证 go through the same three-pass split. Only rows whose 作废标志
            // is 'false' and whose month of 凭证日期 lies between beginmonth and endmonth are taken;
            // the year is not filtered. Each row keeps its voucher type, number, line, year and
            // month, summary, currency, rate, debit and credit amounts, and dxnid as hsxmxh.
            ls_sql = "" +
            "insert into t_hsmx (dwid,ndid,pzzl,pzbh,bh,kjyear,kjmonth,sm,kmbh," +
            "hsxmlxbh,hsxmbh,hbzl,hl,jffse,jffse_f,dffse,dffse_f,hsxmxh)select 1,1,a.凭证种类,凭证编号,行号,year(凭证日期), month(凭证日期),摘要,a.科目编号," +
            "b.hsxmlxbh,case when f_locate(辅助核算组,'/'," + stringf(k, "00") + ")>0 then " +
            "substr(left(辅助核算组,f_locate(辅助核算组,'/'," + stringf(k, "00") + ")-1)," +
            "f_locate(辅助核算组,'/'," + stringf(k, "00") + "-1)+1) else  case when " +
            "f_locate(辅助核算组,'/'," + stringf(k, "00") + "-1)>0 then substr(辅助核算组," +
            "f_locate(辅助核算组,'/'," + stringf(k, "00") + "-1)+1) end end,币种,汇率," +
            "借方金额,借方外币金额,贷方金额,贷方外币金额,dxnid from 记账凭证 a,c_hsxm_zdb b,会计科目 c where " +
            "(case when f_locate(辅助核算组,'/'," + stringf(k, "00") + ")>0 then substr(left(" +
            "辅助核算组,f_locate(辅助核算组,'/'," + stringf(k, "00") + ")-1)," +
            "f_locate(辅助核算组,'/'," + stringf(k, "00") + "-1)+1) else  case when " +
            "f_locate(辅助核算组,'/'," + stringf(k, "00") + "-1)>0 then substr(辅助核算组," +
            "f_locate(辅助核算组,'/'," + stringf(k, "00") + "-1)+1) end end) =b.hsxmbh and " +
            "c.科目编号=a.科目编号 and " +
            "(case when f_locate(辅助核算项,'/'," + stringf(k, "00") + ")>0 then substr(left(辅助核算项," +
            "f_locate(辅助核算项,'/'," + stringf(k, "00") + ")-1)," +
            "f_locate(辅助核算项,'/'," + stringf(k, "00") + "-1)+1) else  case when " +
            "f_locate(辅助核算项,'/'," + stringf(k, "00") + "-1)>0 then substr(辅助核算项," +
            "f_locate(辅助核算项,'/'," + stringf(k, "00") + "-1)+1) end end) =" +
            "b.hsxmlxmc and month(凭证日期)>=" + beginmonth + " and month(凭证日期)<=" + endmonth + " and len(rtrim(辅助核算组))>0  " +
            "and  作废标志='false'";
            ExecuteNoQuery(ls_sql);
        }
        //手工最后一级
        ls_sql = "insert into t_hsmx (dwid,ndid,pzzl,pzbh,bh,kjyear,kjmonth,sm,kmbh," +
            "hsxmlxbh,hsxmbh,hbzl,hl,jffse,jffse_f,dffse,dffse_f,hsxmxh)" +
            "select 1,1,a.凭证种类,凭证编号,行号,year(凭证日期), month(凭证日期),摘要,a.科目编号," +
            "b.hsxmlxbh,case when f_locate(辅助核算组,'/'," + stringf(ls_count, "00") + ")>0 " +
            "then substr(辅助核算组,f_locate(辅助核算组,'/'," + stringf(ls_count, "00") + ")+1) " +
            "end,币种,汇率,借方金额,借方外币金额,贷方金额,贷方外币金额,dxnid from 记账凭证 a," +
            "c_hsxm_zdb b,会计科目 c where (case when f_locate(辅助核算组,'/'," +
            stringf(ls_count, "00") + ")>0 then substr(辅助核算组,f_locate(辅助核算组,'/'," +
            stringf(ls_count, "00") + ")+1) end) =b.hsxmbh and c.科目编号=a.科目编号" +
            " and  (case when f_locate(辅助核算项,'/'," + stringf(ls_count, "00") + ")>0 " +
            "then substr(辅助核算项,f_locate(辅助核算项,'/'," + stringf(ls_count, "00") + ")+1) " +
            "end)=b.hsxmlxmc and month(凭证日期)>=" + beginmonth + " and month(凭证日期)<=" + endmonth + " " +
            "and len(rtrim(辅助核算组))>0  and 作废标志='false'";
        // Last-segment pass for voucher lines, using the same rule as for c_hsxm_zz.
        ExecuteNoQuery(ls_sql);


        ls_sql = "insert into t_hsmx (dwid,ndid,pzzl,pzbh,bh,kjyear,kjmonth,sm,kmbh,hsxmlxbh,hsxmbh,hbzl,hl,jffse,jffse_f,dffse,dffse_f,hsxmxh)" +
            "select 1,1,a.凭证种类,凭证编号,行号,year(凭证日期), month(凭证日期),摘要,a.科目编号,b.hsxmlxbh,case when " +
            "f_locate(辅助核算组,'/',1)=0 then 辅助核算组  end,币种,汇率,借方金额,借方外币金额,贷方金额," +
            "贷方外币金额,dxnid from 记账凭证 a,c_hsxm_zdb b,会计科目 c where (case when f_locate(辅助核算组,'/'," +
            "1)=0 then 辅助核算组  end) =b.hsxmbh and c.科目编号=a.科目编号 and " +
            "(case when f_locate(辅助核算项,'/',1)=0 then 辅助核算项  end)=b.hsxmlxmc and " +
            "month(凭证日期)>=" + beginmonth + " and month(凭证日期)<=" + endmonth + " and len(rtrim(辅助核算组))>0 " +
            " and 作废标志='false'";
        // Whole-value pass for voucher lines whose 辅助核算组 contains no '/'.
        ExecuteNoQuery(ls_sql);

        //外币辅助核算
        for (int k = 1; k <= ls_count; k++)
        {
            // Foreign-currency opening balances use the same three passes over rows whose 币种 is
            // not '人民币'. 期初外币余额 goes into ws_qcs_f, and the extra grouping by 币种 keeps each
            // currency as a separate row.
            ls_sql = "insert into c_wb_hsxm_zz(dwid,ndid,kmbh,wbzl,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_f)" +
                "select 1,1,a.kmbh,a.wbzl,b.hsxmlxbh,a.fzhs,sum(qcs),'',sum(qcs_f) from (select 科目编号 " +
                "as kmbh,币种 as wbzl,(case when f_locate(辅助核算组,'/'," + stringf(k, "00") + ")>0 then " +
                "substr(left(辅助核算组,f_locate(辅助核算组,'/'," + stringf(k, "00") + ")-1)" +
                ",f_locate(辅助核算组,'/'," + stringf(k, "00") + "-1)+1) else  case when " +
                "f_locate(辅助核算组,'/'," + stringf(k, "00") + "-1)>0 " +
                "then substr(辅助核算组,f_locate(辅助核算组,'/'," + stringf(k, "00") + "-1)+1) end end)  " +
                "as fzhs,期初余额 as qcs,期初外币余额 as qcs_f from 科目余额及发生额 where 会计月度=" + beginmonth + " and " +
                "len(rtrim(辅助核算组))>0 and 币种<>'人民币') a,c_hsxm_zdb b,会计科目 c where a.fzhs=b.hsxmbh " +
                "and c.科目编号=a.kmbh and (case when f_locate(辅助核算项,'/'," + stringf(k, "00") + ")>0 then " +
                "substr(left(辅助核算项,f_locate(辅助核算项,'/'," + stringf(k, "00") + ")-1)," +
                "f_locate(辅助核算项,'/'," + stringf(k, "00") + "-1)+1) else " +
                " case when f_locate(辅助核算项,'/'," + stringf(k, "00") + "-1)>0 then substr(辅助核算项," +
                "f_locate(辅助核算项,'/'," + stringf(k, "00") + "-1)+1) end end)=b.hsxmlxmc " +
                "group by a.kmbh,b.hsxmlxbh,a.fzhs,a.wbzl";
            ExecuteNoQuery(ls_sql);
        }
        //手工最后一级
        ls_sql = "insert into c_wb_hsxm_zz(dwid,ndid,kmbh,wbzl,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_f)" +
            "select 1,1,a.kmbh,a.wbzl,b.hsxmlxbh,a.fzhs,sum(qcs),'',sum(qcs_f) from (" +
            "select 科目编号 as kmbh,币种 as wbzl,(case when f_locate(辅助核算组,'/'," +
            stringf(ls_count, "00") + ")>0 then substr(辅助核算组,f_locate(辅助核算组,'/'," +
            stringf(ls_count, "00") + ")+1) end)  as fzhs,期初余额 as qcs,期初外币余额 as qcs_f " +
            "from 科目余额及发生额 where 会计月度=" + beginmonth + " and len(rtrim(辅助核算组))>0 " +
            "and 币种<>'人民币') a,c_hsxm_zdb b,会计科目 c where a.fzhs=b.hsxmbh and c.科目编号=a.kmbh " +
            "and (case when f_locate(辅助核算项,'/'," + stringf(ls_count, "00") + ")>0 then " +
            "substr(辅助核算项,f_locate(辅助核算项,'/'," + stringf(ls_count, "00") + ")+1) " +
            "end)=b.hsxmlxmc group by a.kmbh,b.hsxmlxbh,a.fzhs,a.wbzl";
        // Last-segment pass for foreign-currency balances.
        ExecuteNoQuery(ls_sql);

        ls_sql = "insert into c_wb_hsxm_zz(dwid,ndid,kmbh,wbzl,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_f)" +
            "select 1,1,a.kmbh,a.wbzl,b.hsxmlxbh,a.fzhs,sum(qcs),'',sum(qcs_f) from (" +
            "select 科目编号 as kmbh,币种 as wbzl,(case when f_locate(辅助核算组,'/',1)=0 " +
            "then 辅助核算组 end)  as fzhs,期初余额 as qcs,期初外币余额 as qcs_f from 科目余额及发生额 where " +
            "会计月度=" + beginmonth + " and len(rtrim(辅助核算组))>0 and 币种<>'人民币') a,c_hsxm_zdb b,会计科目 c where " +
            "a.fzhs=b.hsxmbh and c.科目编号=a.kmbh and (case when f_locate(辅助核算项,'/',1)=0 " +
            "then 辅助核算项  end)=b.hsxmlxmc group by a.kmbh,b.hsxmlxbh,a.fzhs,a.wbzl";
        // Whole-value pass for foreign-currency balances.
        ExecuteNoQuery(ls_sql);

    }

    /// <summary>
    /// Loads the staging tables from a layout where 科目辅助核算 lists each account's auxiliary items,
    /// while balances and vouchers carry the item codes in numbered columns. An item whose 辅助项编号 is
    /// 3 is read from a.辅助项3编号. sfsh chooses between all vouchers (0) and only vouchers with a
    /// non-empty 审核人 (any other number).
    /// </summary>
    void of_gjbzjkgb2010bzb_hsxm(string beginyear, string endyear, string beginmonth, string endmonth, string sfsh)
    {
        //辅助核算
        string ls_sql = "";
        List<string> ls_列号 = new List<string>();
        List<string> ls_科目编码 = new List<string>();
        List<string> ls_辅助项编号 = new List<string>();
        List<string> ls_对应档案 = new List<string>();
        List<string> ls_tablename = new List<string>();
        List<string> ls_fields = new List<string>();
        List<string> ls_ziduan = new List<string>();
        List<string> ls_hsxmlxmc = new List<string>();
        List<string> ls_hsxmtable = new List<string>();
        List<string> ls_hsxmlxbh = new List<string>();
        List<string> ls_hsxmbh = new List<string>();
        List<string> ls_hsxmmc = new List<string>();

        // All four values are rewritten by of_sqlnum. A non-numeric sfsh becomes "0", which turns
        // the audit filter off.
        beginyear = of_sqlnum(beginyear);
        beginmonth = of_sqlnum(beginmonth);
        endmonth = of_sqlnum(endmonth);
        sfsh = of_sqlnum(sfsh);

        //辅助核算类别名称
        ls_sql = "select " +
                " ROW_NUMBER() OVER (partition by 科目编号 ORDER BY " +
                "辅助项编号 ASC) AS hsxmlxx,科目编号 kmbh,cast(辅助项编号 as int)," +
                "(case when right(对应档案,2)='档案'  then  left(对应档案,len(对应档案)-2)  else 对应档案 " +
                " end),(case when 对应档案 not like'%档案%' then 对应档案+'档案' else 对应档案 end)," +
                "(case when 对应档案 not like '%档案%' then 对应档案+'编码' else left(对应档案,len(对应档案)-2)+'编码'" +
                " end),(case when 对应档案 like '员工%'  then (case when 对应档案 not like'%档案%' then " +
                "对应档案+'姓名' else left(对应档案,len(对应档案)-2)+'姓名' end) else " +
                "(case when 对应档案 not like'%档案%' then 对应档案+'名称' else left(对应档案,len(对应档案)-2)+'名称' end) end) " +
                "  from 科目辅助核算 where  isnumeric(辅助项编号)=1 and charindex('/',辅助项编号)=0 group by 科目编号,辅助项编号,对应档案";

        // The seven lists filled here stay index-aligned, so position li_row of each list
        // describes the same account-item row.
        DataTable dt = GetTable(ls_sql);
        foreach (DataRow dr in dt.Rows)
        {
            ls_列号.Add(dr[0].ToString());
            // Account codes and archive names are escaped with of_sqlstr because they are later
            // spliced inside quotes. 辅助项编号 is spliced into column names and comes only from rows
            // that passed the isnumeric filter.
            ls_科目编码.Add(of_sqlstr(dr[1].ToString()));
            ls_辅助项编号.Add(dr[2].ToString());
            ls_对应档案.Add(of_sqlstr(dr[3].ToString()));
            ls_tablename.Add(dr[4].ToString());
            ls_fields.Add(dr[5].ToString());
            ls_ziduan.Add(dr[6].ToString());
        }
        // Selects distinct item types across all accounts, using the same name derivation. One
        // difference: when 对应档案 lacks 档案, 【 and 】 are removed before a suffix is appended. For
        // example, '【项目】' gives '项目档案', '项目编码' and '项目名称', while column 1 keeps the brackets.
        ls_sql = "select " +
                " distinct 辅助项编号,(case when right(对应档案,2)='档案'  then" +
                "  left(对应档案,len(对应档案)-2)  else 对应档案 " +
                " end),(case when 对应档案 not like'%档案%' then replace(replace(对应档案,'【','')," +
                "'】','')+'档案' else 对应档案 end),(case when 对应档案 not like '%档案%'" +
                " then replace(replace(对应档案,'【',''),'】','')+'编码' else left(对应档案,len(对应档案)-2)+'编码'" +
                " end),(case when 对应档案 like '员工%'  then (case when 对应档案 not like'%档案%' then " +
                "对应档案+'姓名' else left(对应档案,len(对应档案)-2)+'姓名' end) else " +
                "(case when 对应档案 not like'%档案%' then replace(replace(对应档案,'【',''),'】',"+
                "'')+'名称' else left(对应档案,len(对应档案)-2)+'名称' end) end) " +
                "from 科目辅助核算 where isnumeric(辅助项编号)=1 and  charindex('/',辅助项编号)=0";
        DataTable dt1= GetTable(ls_sql);
        foreach (DataRow dr in dt1.Rows)
        {
            // The item number later selects the 辅助项N编号 column for the all-accounts fallback.
            ls_hsxmlxbh.Add(dr[0].ToString());
            ls_hsxmlxmc.Add(of_sqlstr(dr[1].ToString()));
            ls_hsxmtable.Add(dr[2].ToString());
            ls_hsxmbh.Add(dr[3].ToString());
            ls_hsxmmc.Add(dr[4].ToString());
        }
        //会计科目1
        ls_sql = "select distinct * into 会计科目1 from 会计科目 ";
        ExecuteNoQuery(ls_sql);
        ls_sql = "create index i_会计科目 on 会计科目1(科目编号(20)) ";
        ExecuteNoQuery(ls_sql);
        ls_sql = "update 会计科目1 set 余额方向=case 余额方向 when '借方' then '借' when '贷方' then '贷' else  余额方向 end ";
        ExecuteNoQuery(ls_sql);
        // Item types are seeded from 辅助项名称 only when c_hsxm_lx has no non-empty hsxmlxbh yet. The
        // name is used as both number and name.
        ls_sql = "if not exists(select hsxmlxbh from c_hsxm_lx where hsxmlxbh>'' ) insert into c_hsxm_lx(dwid,ndid,hsxmlxbh,hsxmlxmc)select distinct 1,1,辅助项名称,辅助项名称 from 科目辅助核算";
        ExecuteNoQuery(ls_sql);
        // For each account-item pair, up to three attempts write opening balances at 会计年度
        // beginyear and 会计期间号 beginmonth. The second and third attempts run only while no
        // c_hsxm_zz row exists for that type and account.
        for (int li_row = 0; li_row < ls_辅助项编号.Count; li_row++) {
            // Balances are signed to the account's direction. A row whose 期初余额方向 equals 余额方向 or is
            // '平' adds, and any other row subtracts; for example, a 贷 100 row on a 借 account
            // contributes -100. Quantities follow the same sign.
            ls_sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_sl)select 1,1,a.科目编号,'" + ls_对应档案[li_row] + "',a.辅助项" + ls_辅助项编号[li_row] + "编号,sum( case when a.期初余额方向=b.余额方向 or  a.期初余额方向='平'  then a.期初本币余额 else - a.期初本币余额  end ),b.余额方向,sum(case when a.期初余额方向=b.余额方向 or  a.期初余额方向='平'  then a.期初数量 else -a.期初数量 end) from 科目余额及发生额 a ,会计科目1 b where  a.科目编号='" + ls_科目编码[li_row] + "' and a.科目编号=b.科目编号 and 会计年度=" + beginyear + "  and 会计期间号=" + beginmonth + " and len(rtrim(a.辅助项" + ls_辅助项编号[li_row] + "编号))>0 and a.辅助项" + ls_辅助项编号[li_row] + "编号 is not null  group by a.科目编号,a.辅助项" + ls_辅助项编号[li_row] + "编号,b.余额方向";
            ExecuteNoQuery(ls_sql);
            // This fallback does not use 会计科目1. It sums raw values and keeps each row's own 期初余额方向
            // and 计量单位, so accounts missing from 会计科目 still receive balances.
            ls_sql = " if not exists(select hsxmbh from c_hsxm_zz where hsxmlxbh='" + ls_对应档案[li_row] + "' and kmbh='" + ls_科目编码[li_row] + "' )insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_sl,jldw)select 1,1,a.科目编号,'" + ls_对应档案[li_row] + "',a.辅助项" + ls_辅助项编号[li_row] + "编号,sum(a.期初本币余额),a.期初余额方向,sum(a.期初数量),a.计量单位 from 科目余额及发生额 a where  a.科目编号='" + ls_科目编码[li_row] + "'   and 会计年度=" + beginyear + " and 会计期间号=" + beginmonth + "    and len(rtrim(a.辅助项" + ls_辅助项编号[li_row] + "编号))>0 and a.辅助项" + ls_辅助项编号[li_row] + "编号 is not null  group by a.科目编号,a.辅助项" + ls_辅助项编号[li_row] + "编号,a.期初余额方向,a.计量单位";
            ExecuteNoQuery(ls_sql);
            // The second fallback reads the column numbered by the item's position within its
            // account (ls_列号) instead of 辅助项编号. For example, items 2 and 5 on one account are read
            // from 辅助项1编号 and 辅助项2编号.
            ls_sql = " if not exists(select hsxmbh from c_hsxm_zz where hsxmlxbh='" + ls_对应档案[li_row] + "' and kmbh='" + ls_科目编码[li_row] + "' ) insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_sl,jldw)select 1,1,a.科目编号,'" + ls_对应档案[li_row] + "',a.辅助项" + ls_列号[li_row] + "编号,sum(a.期初本币余额),a.期初余额方向,sum(a.期初数量),a.计量单位 from 科目余额及发生额 a where  a.科目编号='" + ls_科目编码[li_row] + "'   and 会计年度=" + beginyear + " and 会计期间号=" + beginmonth + "    and len(rtrim(a.辅助项" + ls_列号[li_row] + "编号))>0 and a.辅助项" + ls_列号[li_row] + "编号 is not null  group by a.科目编号,a.辅助项" + ls_列号[li_row] + "编号,a.期初余额方向,a.计量单位";
            ExecuteNoQuery(ls_sql);

        }
        //t_hsmx
        for (int li_row = 0; li_row < ls_辅助项编号.Count; li_row++)
        {
            ls_sql = " insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,hbzl,hl,sm,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,dffse,dfsl,dffse_f,jldw,hsxmxh) select 1,1,a.会计年度,a.会计期间号,a.记账凭证编号,b.记账凭证类型名称,a.记账凭证行号, c.币种名称,a.汇率,a.记账凭证摘要,a.科目编号,d.档案名称,a.辅助项" + ls_辅助项编号[li_row] + "编号,  a.借方本币金额,a.借方原币金额,a.借方数量,  a.贷方本币金额,a.贷方数量,a.贷方原币金额,a.计量单位,a.tallanex_id  from 记账凭证 a,记账凭证类型 b ,币种 c,自定义档案项 d  where   a.科目编号='" + ls_科目编码[li_row] + "' and a.记账凭证类型编号=b.记账凭证类型编号   and c.币种编码=a.币种编码   and d.档案名称='" + ls_对应档案[li_row] + "'  and len(rtrim(a.辅助项" + ls_辅助项编号[li_row] + "编号))>0 and a.辅助项" + ls_辅助项编号[li_row] + "编号 is not null   and a.会计年度=" + beginyear + " and a.会计期间号 between " + beginmonth + " and " + endmonth + " and (" + sfsh + "=0 or len(a.审核人)>0) ";
            ExecuteNoQuery(ls_sql);
            // This fallback stores the raw 记账凭证类型编号 and leaves hbzl and hl unset, so lines are
            // kept even when the lookup tables have no match.
            ls_sql = "if not exists(select hsxmbh from t_hsmx where hsxmlxbh='" + ls_对应档案[li_row] + "' and kmbh='" + ls_科目编码[li_row] + "' )insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,dffse,dfsl,dffse_f,jldw,hsxmxh) select 1,1,a.会计年度,a.会计期间号,a.记账凭证编号,a.记账凭证类型编号,a.记账凭证行号, a.记账凭证摘要,a.科目编号,'" + ls_对应档案[li_row] + "',a.辅助项" + ls_辅助项编号[li_row] + "编号,  a.借方本币金额,a.借方原币金额,a.借方数量,  a.贷方本币金额,a.贷方数量,a.贷方原币金额,a.计量单位,a.tallanex_id  from 记账凭证 a  where  a.科目编号='" + ls_科目编码[li_row] + "'  and len(rtrim(a.辅助项" + ls_辅助项编号[li_row] + "编号))>0 and a.辅助项" + ls_辅助项编号[li_row] + "编号 is not null   and a.会计年度=" + beginyear + " and a.会计期间号 between " + beginmonth + " and " + endmonth + " and (" + sfsh + "=0 or len(a.审核人)>0) ";
            ExecuteNoQuery(ls_sql);
            // Uses the same joins as the first insert except 币种: it stores 币种编码 directly and reads
            // the ls_列号 column.
            ls_sql = "if not exists(select hsxmbh from t_hsmx where hsxmlxbh='" + ls_对应档案[li_row] + "' and kmbh='" + ls_科目编码[li_row] + "' ) insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,hbzl,hl,sm,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,dffse,dfsl,dffse_f,jldw,hsxmxh) select 1,1,a.会计年度,a.会计期间号,a.记账凭证编号,b.记账凭证类型名称,a.记账凭证行号, a.币种编码,a.汇率,a.记账凭证摘要,a.科目编号,d.档案名称,a.辅助项" + ls_列号[li_row] + "编号,  a.借方本币金额,a.借方原币金额,a.借方数量,  a.贷方本币金额,a.贷方数量,a.贷方原币金额,a.计量单位,a.tallanex_id  from 记账凭证 a,记账凭证类型 b ,自定义档案项 d  where   a.科目编号='" + ls_科目编码[li_row] + "' and  a.记账凭证类型编号=b.记账凭证类型编号  and d.档案名称='" + ls_对应档案[li_row] + "'  and len(rtrim(a.辅助项" + ls_列号[li_row] + "编号))>0 and a.辅助项" + ls_列号[li_row] + "编号 is not null   and a.会计年度=" + beginyear + " and a.会计期间号 between " + beginmonth + " and " + endmonth + " and (" + sfsh + "=0 or len(a.审核人)>0) ";
            ExecuteNoQuery(ls_sql);
            // Last resort: raw values taken from the ls_列号 column.
            ls_sql = "if not exists(select hsxmbh from t_hsmx where hsxmlxbh='" + ls_对应档案[li_row] + "' and kmbh='" + ls_科目编码[li_row] + "' )insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,dffse,dfsl,dffse_f,jldw,hsxmxh) select 1,1,a.会计年度,a.会计期间号,a.记账凭证编号,a.记账凭证类型编号,a.记账凭证行号, a.记账凭证摘要,a.科目编号,'" + ls_对应档案[li_row] + "',a.辅助项" + ls_列号[li_row] + "编号,  a.借方本币金额,a.借方原币金额,a.借方数量,  a.贷方本币金额,a.贷方数量,a.贷方原币金额,a.计量单位,a.tallanex_id  from 记账凭证 a  where  a.科目编号='" + ls_科目编码[li_row] + "'  and len(rtrim(a.辅助项" + ls_列号[li_row] + "编号))>0 and a.辅助项" + ls_列号[li_row] + "编号 is not null   and a.会计年度=" + beginyear + " and a.会计期间号 between " + beginmonth + " and " + endmonth + " and (" + sfsh + "=0 or len(a.审核人)>0) ";
            ExecuteNoQuery(ls_sql);

        }
        //c_hsxm_zdb
        for (int li_row = 0; li_row < ls_hsxmlxmc.Count; li_row++)
        {
            // Table and column names come from the derived names and are bracketed by of_sqlname.
            // The type name is used as both hsxmlxbh and hsxmlxmc.
            ls_sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc)select  distinct  1,1,'" + ls_hsxmlxmc[li_row] + "','" + ls_hsxmlxmc[li_row] + "'," + of_sqlname(ls_hsxmbh[li_row]) + "," + of_sqlname(ls_hsxmmc[li_row]) + " from " + of_sqlname(ls_hsxmtable[li_row]);
            ExecuteNoQuery(ls_sql);
            ls_sql = "if not exists(select hsxmbh from c_hsxm_zz where hsxmlxbh='" + ls_hsxmlxmc[li_row] + "' ) insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_sl)select 1,1,a.科目编号,'" + ls_hsxmlxmc[li_row] + "',a.辅助项" + ls_hsxmlxbh[li_row] + "编号,sum( case when a.期初余额方向=b.余额方向 or  a.期初余额方向='平'  then a.期初本币余额 else - a.期初本币余额  end ),b.余额方向,sum(case when a.期初余额方向=b.余额方向 or  a.期初余额方向='平'  then a.期初数量 else -a.期初数量 end) from 科目余额及发生额 a ,会计科目1 b where  a.科目编号=b.科目编号 and 会计年度=" + beginyear + "  and 会计期间号=" + beginmonth + " and len(rtrim(a.辅助项" + ls_hsxmlxbh[li_row] + "编号))>0 and a.辅助项" + ls_hsxmlxbh[li_row] + "编号 is not null  group by a.科目编号,a.辅助项" + ls_hsxmlxbh[li_row] + "编号,b.余额方向";
            ExecuteNoQuery(ls_sql);
            ls_sql = " if not exists(select hsxmbh from t_hsmx where hsxmlxbh='" + ls_hsxmlxmc[li_row] + "' ) insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,dffse,dfsl,dffse_f,jldw,hsxmxh) select 1,1,a.会计年度,a.会计期间号,a.记账凭证编号,a.记账凭证类型编号,a.记账凭证行号, a.记账凭证摘要,a.科目编号,'" + ls_hsxmlxmc[li_row] + "',a.辅助项" + ls_hsxmlxbh[li_row] + "编号,  a.借方本币金额,a.借方原币金额,a.借方数量,  a.贷方本币金额,a.贷方数量,a.贷方原币金额,a.计量单位,a.tallanex_id  from 记账凭证 a  where  len(rtrim(a.辅助项" + ls_hsxmlxbh[li_row] + "编号))>0 and a.辅助项" + ls_hsxmlxbh[li_row] + "编号 is not null   and a.会计年度=" + beginyear + " and a.会计期间号 between " + beginmonth + " and " + endmonth + " and (" + sfsh + "=0 or len(a.审核人)>0) ";
            ExecuteNoQuery(ls_sql);
        }
    }

    /// <summary>
    /// Returns the canonical integer text of as_value, or "0". For example, " 07" becomes "7" and
    /// "-3" stays "-3". Null, "", "5a" and values outside the long range all become "0".
    /// </summary>
    static string of_sqlnum(string as_value)
    {
        //只允许数字拼入SQL
        long ll_value;
        return long.TryParse(as_value, out ll_value) ? ll_value.ToString() : "0";
    }

    /// <summary>
    /// Wraps a name in square brackets and doubles any ']' inside, so 'a]b' becomes '[a]]b]'. A
    /// null value throws NullReferenceException.
    /// </summary>
    private static string of_sqlname(string as_value)
    {
        //表名、列名加方括号
        return "[" + as_value.Replace("]", "]]") + "]";
    }
}
