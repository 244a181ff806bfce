/*
 * Copies auxiliary-accounting data from two source ledger layouts into the staging tables
 * c_hsxm_lx, c_hsxm_zz, c_wb_hsxm_zz and t_hsmx, with dwid and ndid fixed at 1. of_zhxl_t8_hsxm
 * runs only for one exact is_softtype value. It reads item classes, balances and voucher rows,
 * first for the base SourceTag/ItemId columns and then for the numbered columns 1 to 7.
 * of_zzxsjsjgf2023_hsxm first reads segment definitions into parallel lists, then for each entry
 * inserts opening balances and journal lines, with fallback inserts that run only when earlier
 * ones left nothing. Both methods first pass their period parameters through SqlNumberText,
 * because those values are concatenated straight into the SQL text run by ExecuteNoQuery and
 * GetTable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;

namespace RenreZa.Tallanex
{
    public partial class ClassTallanex
    {
        /// <summary>
        /// Keeps only the characters '0' to '9', '-' and '.', and drops everything else, so " 2024
        /// " becomes "2024" and "03月" becomes "03"; null stays null. The callers splice the result
        /// unquoted into SQL conditions such as FIYear=…, so the text must read as a number there.
        /// </summary>
        private static string SqlNumberText(string value)
        {
            if (value == null) return null;
            return new string(value.Where(ch => (ch >= '0' && ch <= '9') || ch == '-' || ch == '.').ToArray());
        }

        /// <summary>
        /// Opening balances come from the single period beginyear/beginmonth. Voucher detail covers
        /// periods beginmonth to endmonth inside beginyear only. Nothing happens unless is_softtype
        /// equals the version string below exactly.
        /// </summary>
        private void of_zhxl_t8_hsxm(string beginyear, string beginmonth, string endmonth)
        {
            beginyear = SqlNumberText(beginyear);
            beginmonth = SqlNumberText(beginmonth);
            endmonth = SqlNumberText(endmonth);

            if (is_softtype == "正航系列-T8 v8.0.8014.830")
            {
                string s_sql;

                s_sql = "drop table temp_glAccountItemClass ";
                ExecuteNoQuery(s_sql);

                // 复制一份temp_glAccountItemClass，方便下面获取各核算项目类型名称，on 20240926
                s_sql = "select * into temp_glAccountItemClass from glAccountItemClass";
                // The copy is the one rewritten by the later updates, which peel off name
                // segments, so glAccountItemClass itself keeps its original names.
                ExecuteNoQuery(s_sql);

                // One index per numbered item column (1 to 7) on both tables, matching the ItemId
                // columns that the later loops filter on.
                for (int i = 1; i <= 7; i++)
                {
                    // 给表的核算顶编码字段建索引，提升数据的查询速度，on 20240926
                    s_sql = "create index i_ItemId" + stringf(i, "") + " on glBalanceItems(ItemId" + stringf(i, "") + ")";
                    ExecuteNoQuery(s_sql);

                    s_sql = "create index i_ItemId" + stringf(i, "") + " on glVoucherItems(ItemId" + stringf(i, "") + ")";
                    ExecuteNoQuery(s_sql);
                }

                // 从科目表取出包含核算项目的核算项目类型，on 20240926
                s_sql = "insert into c_hsxm_lx(dwid,ndid,hsxmlxbh,hsxmlxmc) select 1,1,SourceTag,left(ItemClassName,(case when charindex('+',ItemClassName)>0 then charindex('+',ItemClassName)-1 else len(ItemClassName) end)) from temp_glAccountItemClass where SourceTag>0";
                ExecuteNoQuery(s_sql);

                // 把已取出来的核算项目类型去除，让剩下的核算项目类型也能取出来，on 20240926
                s_sql = "update temp_glAccountItemClass set ItemClassName=substring(ItemClassName,charindex('+',ItemClassName)+1,len(ItemClassName)) where charindex('+',ItemClassName)>0";
                ExecuteNoQuery(s_sql);

                // 正航导入收集“科目核算期初表格”
                s_sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,jdfx,ws_qcs,ws_qcs_sl) select 1,1,AccountId,SourceTag,ItemId,'',sum(BeginLBalance),sum(BeginQty) from glBalanceItems where FIYear=" + beginyear + " and FIPeriod=" + beginmonth + " and ItemId<>''group by AccountId,SourceTag,ItemId";
                ExecuteNoQuery(s_sql);

                // Same grouping plus currency, but only for non-RMB rows. It keeps both the local
                // sum (BeginLBalance) and the original-currency sum (BeginOBalance) for the
                // foreign-currency table.
                s_sql = "insert into c_wb_hsxm_zz(dwid,ndid,kmbh,wbzl,hsxmlxbh,hsxmbh,jdfx,ws_qcs,ws_qcs_f)  select 1,1,AccountId,CurrId,SourceTag,ItemId,'',sum(BeginLBalance),sum(BeginOBalance) from glBalanceItems where FIYear=" + beginyear + " and FIPeriod=" + beginmonth + " and ItemId<>'' and CurrId<>'RMB'group by AccountId,SourceTag,ItemId,CurrId";
                ExecuteNoQuery(s_sql);

                // Links voucher header a, line b and item rows t through BillNo and
                // b.RowCode=t.ParentRowCode. DC=1 fills the debit columns and DC=-1 the credit
                // ones; any other DC value leaves both sides 0. The left join keeps lines without
                // a unit (jldw null). The scalar subqueries give null when no voucher type or
                // currency matches. hl receives b.CurrLAmount.
                s_sql = "insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,hbzl,hl,sm,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,jfdj,dffse,dffse_f,dfsl,dfdj,hsxmxh,jldw) "
                        + " select 1,1,a.FIYear,a.FIPeriod,a.VoucherNo,(select VoucherTypeName from glVoucherType t where t.VoucherTypeId=a.VoucherTypeId) as pzzl,b.RowNo,(select t.CurrName from comCurrency t where t.CurrId=b.CurrId) as hbzl,b.CurrLAmount,b.Summary,b.AccountId,t.SourceTag,t.ItemId,"
                        + " (case when b.DC=1 then t.LAmount else 0 end),(case when b.DC=1 then t.OAmount else 0 end),(case when b.DC=1 then t.Quantity else 0 end),(case when b.DC=1 then t.Price else 0 end),"
                        + " (case when b.DC=-1 then t.LAmount else 0 end),(case when b.DC=-1 then t.OAmount else 0 end),(case when b.DC=-1 then t.Quantity else 0 end),(case when b.DC=-1 then t.Price else 0 end),t.RowCode,ut.UnitName from glVoucher a,glVoucherItems t,glVoucherSub b left join comUnit ut on b.UnitId=ut.UnitId where a.BillNo=b.BillNo and b.BillNo=t.BillNo and b.RowCode=t.ParentRowCode and t.ItemId<>''"
                        + " and FIYear=" + beginyear + " and FIPeriod>=" + beginmonth + " and FIPeriod<=" + endmonth;
                ExecuteNoQuery(s_sql);

                // Each pass j names SourceTag{j} from the segment left at the front after the
                // earlier peels. With "A+B+C": the base insert takes A, j=1 takes B, and j=2 and
                // later passes take C. The not-in clause skips type codes already present in
                // c_hsxm_lx from earlier statements, so a code used in several columns is named
                // once.
                for (int j = 1; j <= 7; j++)
                {
                    // 从科目表取出包含核算项目的核算项目类型，on 20240926
                    s_sql = "insert into c_hsxm_lx(dwid,ndid,hsxmlxbh,hsxmlxmc)"
                                        + "select 1,1,SourceTag" + stringf(j, "") + ",left(ItemClassName,(case when charindex('+',ItemClassName)>0 then charindex('+',ItemClassName)-1 else len(ItemClassName) end)) from temp_glAccountItemClass where SourceTag" + stringf(j, "") + ">0"
                                        + " and SourceTag" + stringf(j, "") + " not in (select hsxmlxbh from c_hsxm_lx)";
                    ExecuteNoQuery(s_sql);

                    // 把已取出来的核算项目类型去除，让剩下的核算项目类型也能取出来，on 20240926
                    s_sql = "update temp_glAccountItemClass set ItemClassName=substring(ItemClassName,charindex('+',ItemClassName)+1,len(ItemClassName)) where charindex('+',ItemClassName)>0";
                    ExecuteNoQuery(s_sql);
                }

                // 正航导入收集“科目核算期初表格”
                for (int j = 1; j <= 7; j++)
                {
                    // Repeats the base opening-balance insert for each numbered pair
                    // SourceTag{j}/ItemId{j}, with j from 1 to 7. A row carrying several non-empty
                    // item columns therefore contributes its balance once per column.
                    s_sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,jdfx,ws_qcs,ws_qcs_sl) select 1,1,AccountId,SourceTag" + stringf(j, "") + ",ItemId" + stringf(j, "") + ",'',sum(BeginLBalance),sum(BeginQty) from glBalanceItems "
                                + "where FIYear=" + beginyear + " and FIPeriod=" + beginmonth + " and ItemId" + stringf(j, "") + "<>''"
                                + "group by AccountId,SourceTag" + stringf(j, "") + ",ItemId" + stringf(j, "");
                    ExecuteNoQuery(s_sql);
                }

                for (int j = 1; j <= 7; j++)
                {
                    s_sql = "insert into c_wb_hsxm_zz(dwid,ndid,kmbh,wbzl,hsxmlxbh,hsxmbh,jdfx,ws_qcs,ws_qcs_f) "
                                + " select 1,1,AccountId,CurrId,SourceTag" + stringf(j, "") + ",ItemId" + stringf(j, "") + ",'',sum(BeginLBalance),sum(BeginOBalance) "
                                + " from glBalanceItems where FIYear=" + beginyear + " and FIPeriod=" + beginmonth + " and ItemId" + stringf(j, "") + "<>'' and CurrId<>'RMB'"
                                + "group by AccountId,SourceTag" + stringf(j, "") + ",CurrId,ItemId" + stringf(j, "");
                    ExecuteNoQuery(s_sql);
                }

                for (int j = 1; j <= 7; j++)
                {
                    s_sql = "insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,hbzl,hl,sm,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,jfdj,dffse,dffse_f,dfsl,dfdj,hsxmxh,jldw) "
                        + "select 1,1,a.FIYear,a.FIPeriod,a.VoucherNo,(select VoucherTypeName from glVoucherType t where t.VoucherTypeId=a.VoucherTypeId) as pzzl,b.RowNo,(select t.CurrName from comCurrency t where t.CurrId=b.CurrId) as hbzl,b.CurrLAmount,b.Summary,b.AccountId,t.SourceTag" + stringf(j, "")
                        + ",t.ItemId" + stringf(j, "") + ",(case when b.DC=1 then t.LAmount else 0 end),(case when b.DC=1 then t.OAmount else 0 end),(case when b.DC=1 then t.Quantity else 0 end),(case when b.DC=1 then t.Price else 0 end),"
                        + "(case when b.DC=-1 then t.LAmount else 0 end),(case when b.DC=-1 then t.OAmount else 0 end),(case when b.DC=-1 then t.Quantity else 0 end),(case when b.DC=-1 then t.Price else 0 end),t.RowCode,ut.UnitName "
                        + "from glVoucher a,glVoucherItems t,glVoucherSub b left join comUnit ut on b.UnitId=ut.UnitId where a.BillNo=b.BillNo and b.BillNo=t.BillNo and b.RowCode=t.ParentRowCode and t.ItemId" + stringf(j, "") + "<>''"
                        + " and FIYear=" + beginyear + " and FIPeriod>=" + beginmonth + " and FIPeriod<=" + endmonth;
                    ExecuteNoQuery(s_sql);
                }


            }


        }


        /// <summary>
        /// Balances use period beginyear/beginmonth, and detail uses periods beginmonth to endmonth
        /// of beginyear. sfsh=0 takes every journal line; any other number keeps only lines whose
        /// Approved_User_ID is non-empty. The three insert blocks per entry depend on running in
        /// this order.
        /// </summary>
        private void of_zzxsjsjgf2023_hsxm(string beginyear, string endyear, string beginmonth, string endmonth, string sfsh)
        {
            List<string> ls_sxbh, ls_kmbh, ls_hsxmsx, ls_hsxmlx, ls_hsxmlxmc, ls_hsxmmc, ls_djmc;
            ls_sxbh = new List<string>();
            ls_kmbh = new List<string>();
            ls_hsxmsx = new List<string>();
            ls_hsxmlx = new List<string>();
            ls_hsxmlxmc = new List<string>();
            ls_hsxmmc = new List<string>();
            ls_djmc = new List<string>();

            beginyear = SqlNumberText(beginyear);
            beginmonth = SqlNumberText(beginmonth);
            endmonth = SqlNumberText(endmonth);
            sfsh = SqlNumberText(sfsh);

            string s_sql = "";



            // Per account, returns the row number ordered by segment number, the account, the
            // segment number as int, and name variants of Corresponding_File. For "客户档案" the
            // variants are "客户", "客户档案", "客户编码" and "客户名称". For 员工 or 人员 the last variant ends in
            // 姓名. Segment numbers containing '/' are left out.
            s_sql = "select  ROW_NUMBER() OVER (partition by GL_Account_Number ORDER BY Account_Segment_Number ASC) AS hsxmlxx,GL_Account_Number kmbh,cast(Account_Segment_Number as int),"
                                + "(case when right(Corresponding_File,2)='档案'  then  left(Corresponding_File,len(Corresponding_File)-2)  else Corresponding_File  end),"
                                + "(case when Corresponding_File not like'%档案%' then Corresponding_File+'档案' else Corresponding_File end),"
                                + "(case when Corresponding_File not like '%档案%' then Corresponding_File+'编码' else left(Corresponding_File,len(Corresponding_File)-2)+'编码' end),"
                                + "(case when Corresponding_File='员工' or Corresponding_File='人员' then (case when Corresponding_File not like'%档案%' then Corresponding_File+'姓名' else left(Corresponding_File,len(Corresponding_File)-2)+'姓名' end)"
                                + "  else (case when Corresponding_File not like'%档案%' then Corresponding_File+'名称' else left(Corresponding_File,len(Corresponding_File)-2)+'名称' end) end)"
                                + "   from GL_Accounting_Segment where  charindex('/',Account_Segment_Number)=0"
                                + " group by GL_Account_Number,Account_Segment_Number,Corresponding_File,Account_Segment_Name";

            foreach (DataRow row in GetTable(s_sql).Rows)
            {
                ls_sxbh.Add(row[0].ToString());
                // The account and the type name are later placed inside quoted SQL literals, so
                // single quotes are doubled here. The segment numbers are used as column-name
                // suffixes instead.
                ls_kmbh.Add(row[1].ToString().Replace("'", "''"));
                ls_hsxmsx.Add(row[2].ToString());
                ls_hsxmlx.Add(row[3].ToString().Replace("'", "''"));
                ls_hsxmlxmc.Add(row[4].ToString());
                ls_hsxmmc.Add(row[5].ToString());
                ls_djmc.Add(row[6].ToString());
            }


            // Copies the chart of accounts without duplicate rows into BAS_Chart_Of_Accounts1 and
            // indexes it on GL_Account_Number.
            s_sql = "select distinct * into BAS_Chart_Of_Accounts1 from BAS_Chart_Of_Accounts ";
            ExecuteNoQuery(s_sql);


            s_sql = "create index i_BAS_Chart_Of_Accounts on BAS_Chart_Of_Accounts1(GL_Account_Number(20)) ";
            ExecuteNoQuery(s_sql);



            for (int i = 0; i < ls_hsxmsx.Count; i++)
            {
                // Reads column Account_Segment_{segment number}; segment number 3 reads
                // Account_Segment_3. It sums the opening balance and quantity of period beginmonth
                // per segment value, balance direction and unit, and skips blank or null segment
                // values.
                s_sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_sl,jldw)"
                            + "select 1,1,a.GL_Account_Number,'"
                            + ls_hsxmlx[i] + "',a.Account_Segment_"
                            + ls_hsxmsx[i]
                            + ",sum(a.Functional_Beginning_Balance),a.BEG_Balance_Indicator,sum(a.Beginning_Quantity),a.UOM_Code from GL_Accounts_Period_Balance a where  a.GL_Account_Number='" + ls_kmbh[i] + "'   and Fiscal_Year=" + beginyear
                            + " and Accounting_Period=" + beginmonth + "    and len(rtrim(a.Account_Segment_" + ls_hsxmsx[i] + "))>0 and a.Account_Segment_" + ls_hsxmsx[i] + " is not null"
                            + "  group by a.GL_Account_Number,a.Account_Segment_" + ls_hsxmsx[i] + ",a.BEG_Balance_Indicator,a.UOM_Code";
                ExecuteNoQuery(s_sql);

                // Runs only if c_hsxm_zz still has no row for this type and account. It retries
                // with the row number as the column suffix. For an account whose segments are
                // numbered 2 and 5, the row numbers 1 and 2 select Account_Segment_1 and
                // Account_Segment_2.
                s_sql = " if not exists(select hsxmbh from c_hsxm_zz where hsxmlxbh='" + ls_hsxmlx[i] + "' and kmbh='" + ls_kmbh[i] + "' ) "
                            + "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_sl,jldw)"
                            + "select 1,1,a.GL_Account_Number,'"
                            + ls_hsxmlx[i] + "',a.Account_Segment_"
                            + ls_sxbh[i]
                            + ",sum(a.Functional_Beginning_Balance),a.BEG_Balance_Indicator,sum(a.Beginning_Quantity),a.UOM_Code from GL_Accounts_Period_Balance a where  a.GL_Account_Number='" + ls_kmbh[i] + "'   and Fiscal_Year=" + beginyear
                            + " and Accounting_Period=" + beginmonth + "    and len(rtrim(a.Account_Segment_" + ls_sxbh[i] + "))>0 and a.Account_Segment_" + ls_sxbh[i] + " is not null"
                            + "  group by a.GL_Account_Number,a.Account_Segment_" + ls_sxbh[i] + ",a.BEG_Balance_Indicator,a.UOM_Code";
                ExecuteNoQuery(s_sql);

            }



            for (int i = 0; i < ls_hsxmsx.Count; i++)
            {
                // 收集总账明细账
                s_sql = " insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,hbzl,hl,sm,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,dffse,dfsl,dffse_f,jldw,hsxmxh)"
                                        + "select 1,1,a.Fiscal_Year,a.Accounting_Period,a.Journal_Number,b.JE_Type_Name,a.Journal_Line_Number, c.Currency_Name,null,"
                                        + "a.Journal_Summary,a.GL_Account_Number,d.Customized_ACC_Segment_Name,"
                                        + "a.Account_Segment_" + ls_hsxmsx[i] + ",  "
                                        + "case a.Credit_Debit_Indicator when 'D' then a.Functional_Amount else 0 end,"
                                        + "case a.Credit_Debit_Indicator when 'D' then a.Transaction_Amount else 0 end,"
                                        + "case a.Credit_Debit_Indicator when 'D' then a.Quantity else 0 end,  "

                                        + "case a.Credit_Debit_Indicator when 'C' then a.Functional_Amount else 0 end,"
                                        + "case a.Credit_Debit_Indicator when 'C' then a.Quantity else 0 end,"
                                        + "case a.Credit_Debit_Indicator when 'C' then a.Transaction_Amount else 0 end,"
                                        + "a.UOM_Code,a.tallanex_id "
                                        + " from GL_Details a,BAS_JE_Type b ,BAS_Currency c,BAS_Customized_Account_Segment d "
                                        + " where   a.GL_Account_Number='" + ls_kmbh[i] + "' and a.JE_Type_Code=b.JE_Type_Code  "
                                        + " and c.Currency_Code=a.Transaction_Currency_Code  "
                                        + " and d.Customized_ACC_Segment_Name='" + ls_hsxmlx[i] + "' "
                                        + "  and len(rtrim(a.Account_Segment_" + ls_hsxmsx[i] + "))>0 and a.Account_Segment_" + ls_hsxmsx[i] + " is not null "
                                        + " and a.Fiscal_Year=" + beginyear + " and a.Accounting_Period between " + beginmonth + " and " + endmonth
                                        + " and (" + sfsh + "=0 or len(a.Approved_User_ID)>0) ";
                ExecuteNoQuery(s_sql);

                // Runs only if the insert above left no t_hsmx row for this type and account, for
                // example when a join found no match. It needs no lookup tables: it writes the raw
                // JE_Type_Code as pzzl and the type name as a literal, and leaves hbzl and hl
                // unset.
                s_sql = "if not exists(select hsxmbh from t_hsmx where hsxmlxbh='" + ls_hsxmlx[i] + "' and kmbh='" + ls_kmbh[i] + "' )"
                                        + "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,dffse,dfsl,dffse_f,jldw,hsxmxh)"
                                        + "select 1,1,a.Fiscal_Year,a.Accounting_Period,a.Journal_Number,a.JE_Type_Code,a.Journal_Line_Number, "
                                        + "a.Journal_Summary,a.GL_Account_Number,'" + ls_hsxmlx[i] + "',a.Account_Segment_" + ls_hsxmsx[i] + ",  "
                                        + "case a.Credit_Debit_Indicator when 'D' then a.Functional_Amount else 0 end,"
                                        + "case a.Credit_Debit_Indicator when 'D' then a.Transaction_Amount else 0 end,"
                                        + "case a.Credit_Debit_Indicator when 'D' then a.Quantity else 0 end,  "

                                        + "case a.Credit_Debit_Indicator when 'C' then a.Functional_Amount else 0 end,"
                                        + "case a.Credit_Debit_Indicator when 'C' then a.Quantity else 0 end,"
                                        + "case a.Credit_Debit_Indicator when 'C' then a.Transaction_Amount else 0 end,"
                                        + "a.UOM_Code,a.tallanex_id "
                                        + " from GL_Details a  "
                                        + " where  a.GL_Account_Number='" + ls_kmbh[i] + "'  "
                                        + "  and len(rtrim(a.Account_Segment_" + ls_hsxmsx[i] + "))>0 and a.Account_Segment_" + ls_hsxmsx[i] + " is not null "
                                        + " and a.Fiscal_Year=" + beginyear + " and a.Accounting_Period between " + beginmonth + " and " + endmonth
                                        + " and (" + sfsh + "=0 or len(a.Approved_User_ID)>0) ";
                ExecuteNoQuery(s_sql);

                s_sql = "if not exists(select hsxmbh from t_hsmx where hsxmlxbh='" + ls_hsxmlx[i] + "' and kmbh='" + ls_kmbh[i] + "' ) "
                                        + "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,hbzl,hl,sm,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,dffse,dfsl,dffse_f,jldw,hsxmxh)"
                                        + "select 1,1,a.Fiscal_Year,a.Accounting_Period,a.Journal_Number,b.JE_Type_Name,a.Journal_Line_Number, a.Transaction_Currency_Code,null,"
                                        + "a.Journal_Summary,a.GL_Account_Number,d.Customized_ACC_Segment_Name,"
                                        + "a.Account_Segment_" + ls_sxbh[i] + ",  "
                                        + "case a.Credit_Debit_Indicator when 'D' then a.Functional_Amount else 0 end,"
                                        + "case a.Credit_Debit_Indicator when 'D' then a.Transaction_Amount else 0 end,"
                                        + "case a.Credit_Debit_Indicator when 'D' then a.Quantity else 0 end,  "
                                        + "case a.Credit_Debit_Indicator when 'C' then a.Functional_Amount else 0 end,"
                                        + "case a.Credit_Debit_Indicator when 'C' then a.Quantity else 0 end,"
                                        + "case a.Credit_Debit_Indicator when 'C' then a.Transaction_Amount else 0 end,"
                                        + "a.UOM_Code,a.tallanex_id "
                                        + " from GL_Details a,BAS_JE_Type b ,BAS_Customized_Account_Segment d "
                                        + " where   a.GL_Account_Number='" + ls_kmbh[i] + "' and  a.JE_Type_Code=b.JE_Type_Code  "
                                        + " and d.Customized_ACC_Segment_Name='" + ls_hsxmlx[i] + "' "
                                        + "  and len(rtrim(a.Account_Segment_" + ls_sxbh[i] + "))>0 and a.Account_Segment_" + ls_sxbh[i] + " is not null "
                                        + " and a.Fiscal_Year=" + beginyear + " and a.Accounting_Period between " + beginmonth + " and " + endmonth
                                        + " and (" + sfsh + "=0 or len(a.Approved_User_ID)>0) ";
                ExecuteNoQuery(s_sql);
            }




        }


    }



}
