/*
 * Copies auxiliary accounting dimensions out of a source accounting database into three target
 * tables: c_hsxm_zdb gets the dimension values, c_hsxm_zz gets opening balances per kmbh and
 * value, and t_hsmx gets posted voucher lines per value. Each method does this for the source
 * layout that one exact is_softtype string selects. It first reads metadata rows into parallel
 * lists, where index i in every list comes from the same row. It then runs one insert per list
 * entry per target table, building the SQL text by concatenation and passing it to ExecuteNoQuery.
 * In the last method's second branch, c_hsxm_zdb must be filled before the balance and detail
 * inserts, because those join back to it.
 */
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;

namespace RenreZa.Tallanex;

public partial class ClassTallanex
{
    /// <summary>
    /// Dimension types come from ma_ele_accitem joined to ma_element for agency zth. list2 holds
    /// ele_code, list3 the column name lower(accitem_code)+'_code' (accitem_code 'DEPT' gives
    /// 'dept_code'), and list the ele_source table that holds the values.
    /// </summary>
    private void of_yygrpv8(string beginyear, string beginmonth, string endmonth, string zth, string zbh)
    {
        // Doubling single quotes lets the value sit inside the '...' literals below. A null stays
        // null, and concatenating null gives empty text, so it becomes '' in the SQL.
        zth = zth?.Replace("'", "''");
        zbh = zbh?.Replace("'", "''");
        // The three lists stay parallel: each metadata row adds one entry to each list, so one
        // index addresses the same dimension everywhere.
        List<string> list2 = [];
        List<string> list3 = [];
        List<string> list = [];
        string? sqlstringf = "";
        // With any other is_softtype the lists stay empty, every loop below runs zero times, and
        // the method writes nothing.
        if (is_softtype == "用友GRP-A++8.0内控绩效平台")
        {
            // The + between lower(...) and '_code' is SQL Server string concatenation, so the
            // second column is a ready-made column name used in gl_bal and gl_vou_detail_ass.
            sqlstringf = "SELECT distinct a.ele_code as hslxbh,lower(a.accitem_code)+'_code',ele_source "
                       + "FROM ma_ele_accitem  a,ma_element b WHERE a.AGENCY_CODE='" + zth + "' and a.AGENCY_CODE=b.AGENCY_CODE and a.ele_code=b.ele_code";
            foreach (DataRow dataRow in GetTable(sqlstringf).Rows)
            {
                list2.Add(dataRow[0].ToString());
                list3.Add(dataRow[1].ToString());
                list.Add(dataRow[2].ToString());
            }
        }

        // Each dimension's values are copied in three passes: rows matching both zth and zbh, then
        // zth with a different acct_code, then a different agency with a different acct_code. The
        // test '<table>'<>'MA_ELE_UD_DATA' compares the table name as a literal, so all three
        // inserts yield no rows when the source table is MA_ELE_UD_DATA.
        for (int i = 0; i < list2.Count; i++)
        {
            sqlstringf = " insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc)"
                + "select distinct 1,1,lower('" + list2[i] + "'),chr_code,chr_name from " + list[i]
                + " where  '" + list[i] + "'<>'MA_ELE_UD_DATA' and set_year='" + beginyear + "' and  AGENCY_CODE='" + zth + "' and acct_code='" + zbh + "' ";
            ExecuteNoQuery(sqlstringf);
            // This statement does not depend on i and carries each row's own ele_code, so running
            // it only when i == 0 copies MA_ELE_UD_DATA once. Running it on every pass would
            // repeat the same rows.
            sqlstringf = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc)"
                + "select distinct 1,1,lower(ele_code),chr_code,chr_name from MA_ELE_UD_DATA ";
            if (i == 0) ExecuteNoQuery(sqlstringf);
            sqlstringf = " insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc)"
                + "select distinct 1,1,lower('" + list2[i] + "'),chr_code,chr_name from " + list[i]
                + " where  '" + list[i] + "'<>'MA_ELE_UD_DATA' and set_year='" + beginyear + "' and  AGENCY_CODE='" + zth + "' and acct_code<>'" + zbh + "' ";
            ExecuteNoQuery(sqlstringf);
            sqlstringf = " insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc)"
                + "select distinct 1,1,lower('" + list2[i] + "'),chr_code,chr_name from " + list[i]
                + " where  '" + list[i] + "'<>'MA_ELE_UD_DATA' and set_year='" + beginyear + "' and  AGENCY_CODE<>'" + zth + "' and acct_code<>'" + zbh + "' ";
            ExecuteNoQuery(sqlstringf);
        }

        // Opening balances come from gl_bal rows with fis_perd='0' in beginyear, grouped by
        // acco_code and the dimension column, with '*' values skipped. The amount is
        // sum(dr_amt)-sum(cr_amt): dr 500 and cr 200 give 300. Quantity is computed the same way.
        for (int i = 0; i < list2.Count; i++)
        {
            sqlstringf = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_sl)"
                + "select 1,1,acco_code,lower('" + list2[i] + "')," + list3[i]
                + ",(sum(dr_amt)-sum(cr_amt)),'借',(sum(qtydr_amt)-sum(qtycr_amt)) from gl_bal where set_year='"
                + beginyear + "' and  " + list3[i] + "<>'*' and fis_perd='0' group by acco_code,'" + list2[i] + "'," + list3[i];
            ExecuteNoQuery(sqlstringf);
        }

        // Voucher lines join detail, head and assistance rows on vou_guid and detail_guid. dr_cr
        // picks the side: dr_cr=1 with stad_amt 80 gives jffse 80 and dffse 0, and dr_cr=-1 gives
        // the reverse. curr_amt is split the same way. Period 0, which feeds the balances above,
        // is excluded, and vou_date months must fall from beginmonth to endmonth.
        for (int i = 0; i < list2.Count; i++)
        {
            sqlstringf = "insert into t_hsmx "
                + "(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,hsxmxh,jfsl,jffse,dfsl,dffse,jffse_f,dffse_f)"
                + "select 1,1,b.set_year,month(b.vou_date),b.vou_no,b.vou_type_code,a.vou_seq,"
                + "a.descpt,c.cur_code,c.ex_rate,a.acco_code,"
                + "lower('" + list2[i] + "'),c." + list3[i] + ",c.vou_detail_seq,0,"
                + "case when c.dr_cr=1 then c.stad_amt else 0 end,0,case when c.dr_cr=-1 then c.stad_amt else 0 end,"
                + "CASE WHEN c.dr_cr=1 THEN c.curr_amt ELSE 0 END,"
                + "CASE WHEN c.dr_cr=-1 THEN c.curr_amt ELSE 0 END "
                + "from gl_vou_detail a,gl_vou_head b ,gl_vou_detail_ass c "
                + " where  a.vou_guid=b.vou_guid  and b.vou_guid=c.vou_guid and  a.detail_guid=c.detail_guid "
                + " and  a.set_year='" + beginyear + "' and c." + list3[i] + "<>'*' and b.fis_perd<>0 " + " and c.fis_perd<>0 and "
                + "month(b.vou_date)>='" + beginmonth + "' and month(b.vou_date)<='" + endmonth + "'";
            ExecuteNoQuery(sqlstringf);
        }
    }

    /// <summary>
    /// Dimension definitions come from UserDef_Lang joined to userdef_base. list2 holds cid, list
    /// holds cDicDbName, which is used below as a column name in GL_AccMultiAss and gl_accvouch,
    /// and list3 holds cItem.
    /// </summary>
    private void of_yyu8125_hsxm(string beginyear, string beginmonth, string endmonth)
    {
        List<string> list = [];
        List<string> list2 = [];
        List<string> list3 = [];
        string? sqlstringf = "";
        if (is_softtype == "用友U8_10.X")
        {
            sqlstringf = "select b.cid,cDicDbName,b.cItem from UserDef_Lang a,userdef_base b "
                       + " where  a.cId=b.cid ";
            foreach (DataRow dataRow in GetTable(sqlstringf).Rows)
            {
                list2.Add(dataRow[0].ToString());
                list.Add(dataRow[1].ToString());
                list3.Add(dataRow[2].ToString());
            }
        }

        for (int i = 0; i < list.Count; i++)
        {
            // Indexes on the dimension column are created before the queries below filter and
            // group by it. Each index name is extended with the result of stringf(i, "").
            sqlstringf = "create index  i_gl_assistbook" + stringf(i, "") + " on GL_AccMultiAss(" + list[i] + ")";
            ExecuteNoQuery(sqlstringf);
            sqlstringf = "create index  i_gl_accvouch" + stringf(i, "") + " on gl_accvouch(" + list[i] + ")";
            ExecuteNoQuery(sqlstringf);
            // cValue is written as both hsxmbh and hsxmmc, and only values whose cID equals this
            // definition's cid are taken.
            sqlstringf = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc) select 1,1,'" + list[i] + "',cValue,cValue from UserDefine where cID='" + list2[i] + "'";
            ExecuteNoQuery(sqlstringf);
        }

        for (int i = 0; i < list.Count; i++)
        {
            // Balances are summed from GL_AccMultiAss for iyear=beginyear and iperiod=beginmonth:
            // mb into ws_qcs and nb_s into ws_qcs_sl, with empty and null dimension values
            // skipped. beginyear and beginmonth are spliced in without quotes here, so they must
            // be numeric text.
            sqlstringf = "insert into c_hsxm_zz (dwid,ndid,kmbh,hsxmlxbh,hsxmbh,jdfx,ws_qcs,ws_qcs_sl) "
                       + "select 1,1,ccode,'" + list[i] + "'," + list[i] + ",'借',sum(mb),sum(nb_s) from GL_AccMultiAss where "
                       + " (" + list[i] + "<>''"
                       + "and " + list[i] + " is not null) and iyear=" + beginyear + " and iperiod="
                       + beginmonth + " group by ccode," + list[i];
            ExecuteNoQuery(sqlstringf);
        }

        for (int i = 0; i < list.Count; i++)
        {
            // Each amount is rounded to 4 places unless it is zero. Each quantity follows its
            // amount's case: when md is 0, jfsl is 0 even if nd_s is 3. Lines are kept only with
            // iperiod 1 to 12, a dbill_date inside the year and month bounds, iflag not 1 (null
            // counts as 0) and ino_id above 0.
            sqlstringf =
                "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,"
                + "jfsl,jfdj,dffse,dffse_f,dfsl,dfdj,hsxmxh)"
                + "select 1,1,iyear,month(dbill_date),ino_id as pzbh,csign as pzzl,inid,"
                + "cdigest,cexch_name,nfrat,ccode, "
                + "'" + list[i] + "'," + list[i] + ",(case  md "
                + "when  0 then 0 "
                + "else round(md, 4) "
                + "end ) as jffse,"
                + "(case  md_f "
                + "when  0 then 0 "
                + "else round(md_f, 4) "
                + "end ) as jffse_f, "
                + "(case md "
                + "when 0 then 0 "
                + "else round(nd_s, 4) "
                + " end ) as jfsl, "
                + "0 as jfdj, "
                + "(case  mc "
                + "when  0 then 0 "
                + "else round(mc, 4) "
                + "end ) as dffse,"
                + "(case  mc_f "
                + "when  0 then 0 "
                + "else round(mc_f, 4) "
                + "end ) as dffse_f,"
                + "(case  mc "
                + "when 0 then 0 "
                + "else round(nc_s, 4) "
                + "end "
                + " ) as dfsl,"
                + "0 as dfdj,"
                + "i_id  "
                + " FROM gl_accvouch a WHERE iyear=" + beginyear + " and "
                + "(" + list[i] + "<>''"
                + "and " + list[i] + " is not null) "
                + " and iperiod between 1 and 12" + " and year(dbill_date)>=" + beginyear + " " + " and month(dbill_date)>=" + beginmonth + " "
                + "and month(dbill_date)<=" + endmonth + " "
                + "and isnull(iflag,0)<>1 and isnull(ino_id,0) >0";
            ExecuteNoQuery(sqlstringf);
        }
    }

    /// <summary>
    /// Each id read from GL_Ass_Type names a column "ass"+id in AC_Bal_Ass and T_Vch_AssDetail: id
    /// 3 gives ass3. The id itself becomes hsxmlxbh.
    /// </summary>
    private void of_yyyzhyyglxtv_hsxm(string beginyear, string beginmonth, string endmonth)
    {
        List<string> list = [];
        string? sqlstringf = "";
        if (is_softtype == "云医院综合运营管理系统V2.0")
        {
            sqlstringf = "SELECT id  FROM GL_Ass_Type";
            foreach (DataRow dataRow in GetTable(sqlstringf).Rows)
            {
                list.Add(dataRow[0].ToString());
            }
        }

        for (int i = 0; i < list.Count; i++)
        {
            // Balances are copied row by row without aggregation, only for cyid='RMB' and
            // yue=beginmonth. isnull(col,'')>'' drops both null and empty values.
            sqlstringf = "insert into c_hsxm_zz (dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_sl) "
                       + "select 1,1,subjectid,'" + list[i] + "',ass"
                       + list[i] + ",basepbal,amountpbal FROM AC_Bal_Ass where "
                       + " cyid='RMB' and yue=" + beginmonth + "  and isnull(ass"
                       + list[i] + ",'')>'' ";
            ExecuteNoQuery(sqlstringf);
        }

        for (int i = 0; i < list.Count; i++)
        {
            // Voucher lines join T_Vch, T_Vch_AssDetail and T_Vch_Type, with c.nm used as pzzl.
            // Only vouchers with f_stop=0 in beginyear and months beginmonth to endmonth are kept.
            // Currency is fixed as 'RMB' with rate 1.
            sqlstringf = "insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,"
                       + "hsxmxh,jffse,jffse_f,jfsl,dffse,dffse_f,dfsl) "
                       + " SELECT 1,1,a.f_year,a.yue,a.pdh,c.nm,b.entryid,b.zy,'RMB',1,b.subject,'" + list[i] + "',ass" + list[i] + ",b.detailid,b.jje,b.wbjje,b.slj,b.dje,b.wbdje,b.sld "
                       + " FROM T_Vch a,T_Vch_AssDetail b,T_Vch_Type c "
                       + "where a.id=b.vchid and a.f_stop=0 and a.lb=c.id "
                       + "and isnull(ass" + list[i] + ",'')>'' "
                       + "  and a.f_year=" + beginyear + " and a.yue>=" + beginmonth + " and a.yue<=" + endmonth + " ";
            ExecuteNoQuery(sqlstringf);
        }
    }

    /// <summary>
    /// Both branches read two sets of dimension types. Self-defined types from acct_self_type fill
    /// list2 with 'z'+id and list with 'zchecktype'+id, the column in acct_check_ledger and
    /// acct_check_items: id 7 gives 'z7' and 'zchecktype7'. Defined types from sys_check_define
    /// fill list8 onward.
    /// </summary>
    private void of_yyzhyyglxt_sql_hsxm(string beginyear, string beginmonth, string endmonth, string zth, string zbh)
    {
        zth = zth?.Replace("'", "''");
        zbh = zbh?.Replace("'", "''");
        List<string> list2 = [];
        List<string> list = [];
        List<string> list3 = [];
        List<string> list8 = [];
        List<string> list9 = [];
        List<string> list10 = [];
        List<string> list11 = [];
        List<string> list12 = [];
        List<string> list13 = [];
        List<string> list14 = [];
        List<string> list15 = [];
        List<string> list4 = [];
        List<string> list5 = [];
        string? sqlstringf = "";
        if (is_softtype == "医院综合运营管理系统")
        {
            sqlstringf = "select 'z'+convert(varchar(5),type_id),'zchecktype'+convert(varchar(5),type_id),check_type from acct_self_type where "
                       + " is_stop=0 and comp_code='" + zth + "' and copy_code='" + zbh + "'";
            foreach (DataRow dataRow in GetTable(sqlstringf).Rows)
            {
                list2.Add(dataRow[0].ToString());
                list.Add(dataRow[1].ToString());
                list3.Add(dataRow[2].ToString());
            }

            // list8 gets check_id, and list9 gets 'checktype'+check_id as the column name. list11
            // to list13 get the value table and its code and name fields. list14, list15 and list4
            // get either a column name or the passed-in year, zth or zbh, depending on year_field
            // and check_name. These three are spliced bare into the WHERE clause of the c_hsxm_zdb
            // insert.
            sqlstringf =
                "select convert(varchar(2),b.check_id),'checktype'+convert(varchar(2), b.check_id),b.check_name,b.table_id,a.code_field,a.name_field ,"
                + "case when a.year_field is null then '" + beginyear + "' else year_field"
                + " end as year,case when b.check_name='资金来源' then '" + zth + "' else 'comp_code' end as zt,"
                + "case when  b.check_name='项目' then 'copy_code' else '" + zbh + "' end as zb "
                + " from sys_table a,sys_check_define b where a.table_id=b.table_id ";
            foreach (DataRow dataRow in GetTable(sqlstringf).Rows)
            {
                list8.Add(dataRow[0].ToString());
                list9.Add(dataRow[1].ToString());
                list10.Add(dataRow[2].ToString());
                list11.Add(dataRow[3].ToString());
                list12.Add(dataRow[4].ToString());
                list13.Add(dataRow[5].ToString());
                list14.Add(dataRow[6].ToString());
                list15.Add(dataRow[7].ToString());
                list4.Add(dataRow[8].ToString());
            }

            // The same index name is used on two tables, which SQL Server accepts because index
            // names are scoped per table.
            for (int i = 0; i < list2.Count; i++)
            {
                sqlstringf = "create index i_" + list[i] + " on acct_check_ledger(" + list[i] + ")";
                ExecuteNoQuery(sqlstringf);
                sqlstringf = "create index i_" + list[i] + " on acct_check_items(" + list[i] + ")";
                ExecuteNoQuery(sqlstringf);
            }

            for (int j = 0; j < list8.Count; j++)
            {
                sqlstringf = "create index i_" + list9[j] + " on acct_check_ledger(" + list9[j] + ")";
                ExecuteNoQuery(sqlstringf);
                sqlstringf = "create index i_" + list9[j] + " on acct_check_items(" + list9[j] + ")";
                ExecuteNoQuery(sqlstringf);
            }

            // Dictionary rows are read from each defined type's own table, using its code and name
            // fields, and filtered by the three spliced expressions.
            for (int j = 0; j < list8.Count; j++)
            {
                sqlstringf = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc) "
                           + "select 1,1,'" + list8[j] + "'," + list12[j] + "," + list13[j] + " from " + list11[j]
                           + " where  " + list15[j] + "='" + zth + "' and   " + list4[j] + "='" + zbh + "' "
                           + "and  " + list14[j] + "= '" + beginyear + "'";
                ExecuteNoQuery(sqlstringf);
            }

            // acct_month='3'-1 relies on SQL Server converting the quoted month to a number, so
            // the balance is the ledger row of the month before beginmonth; beginmonth 1 looks for
            // month 0. rtrim merges 'A ' with 'A' before grouping, and values that are blank after
            // trimming are skipped.
            for (int i = 0; i < list2.Count; i++)
            {
                sqlstringf = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx) "
                           + "select 1,1,acct_subj_code,'" + list2[i] + "',rtrim(" + list[i]
                           + "),sum(bal_os),'借' from acct_check_ledger where  "
                           + " acct_year='" + beginyear + "' and acct_month='" + beginmonth + "'-1 "
                           + "and comp_code='" + zth + "' and copy_code='" + zbh + "' "
                           + " and rtrim(" + list[i] + ")<>'' group by  acct_subj_code,rtrim("
                           + list[i] + ")";
                ExecuteNoQuery(sqlstringf);
            }

            // This repeats the balance query for the defined types, reading the checktype column
            // named by list9 and tagging rows with the check_id in list8.
            for (int j = 0; j < list8.Count; j++)
            {
                sqlstringf = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx) "
                           + "select 1,1,acct_subj_code,'" + list8[j] + "',rtrim("
                           + list9[j] + "),sum(bal_os),'借' from acct_check_ledger where acct_year='" + beginyear + "' and "
                           + "acct_month='" + beginmonth + "'-1 and comp_code='" + zth + "' "
                           + "and copy_code='" + zbh + "' and rtrim(" + list9[j]
                           + ")<>'' group by  acct_subj_code,rtrim(" + list9[j] + ")";
                ExecuteNoQuery(sqlstringf);
            }

            // Voucher head, detail and check items are joined on vouch_id or vouch_detail_id plus
            // comp_code, copy_code and acct_year, and only zth, zbh and the month range are taken.
            // c.price is written to both jfdj and dffdj's counterpart dfdj.
            for (int i = 0; i < list2.Count; i++)
            {
                sqlstringf =
                    "insert into t_hsmx (dwid,ndid,pzzl,pzbh,bh,kjyear,kjmonth,sm,kmbh,hsxmlxbh,hsxmbh,hbzl,hl,jfsl,jfdj,jffse,jffse_f,dfsl,dfdj,dffse,dffse_f,hsxmxh)"
                    + " select 1,1,a.vouch_type_code as pzzl,a.vouch_no as pzbh,b.vouch_detail_id as bh,a.acct_year as kjyear,"
                    + "a.acct_month as kjmonth,b.summary as sm,b.acct_subj_code as kmbh,'" + list2[i] + "',"
                    + "rtrim(c." + list[i] + "),c.curr_code as hbzl,"
                    + "c.exch_rate as hl,c.num_debit as jfsl,c.price as jfdj,c.amt_debit as jffse,"
                    + "c.amt_debit_f as jffse_f,c.num_credit as dfsl,c.price as dfdj,c.amt_credit as dffse,"
                    + "c.amt_credit_f as dffse_f,c.acct_check_id as "
                    + "hsxmxh from acct_vouch a,acct_vouch_detail b,acct_check_items c where "
                    + "a.acct_year='" + beginyear + "' and a.acct_month>='" + beginmonth
                    + "' and a.acct_month<='" + endmonth + "' and a.comp_code='" + zth + "' and "
                    + "a.copy_code='" + zbh + "' and  a.vouch_id=b.vouch_id and "
                    + "a.comp_code=b.comp_code and a.copy_code=b.copy_code and a.acct_year=b.acct_year and "
                    + "b.vouch_detail_id=c.vouch_detail_id and b.comp_code=c.comp_code and b.copy_code=c.copy_code "
                    + "and b.acct_year=c.acct_year and rtrim(c." + list[i] + ")<>''";
                ExecuteNoQuery(sqlstringf);
            }

            // This repeats the voucher-line insert for the defined types, using the list9 column
            // and the list8 type code.
            for (int j = 0; j < list8.Count; j++)
            {
                sqlstringf =
                    "insert into t_hsmx (dwid,ndid,pzzl,pzbh,bh,kjyear,kjmonth,sm,kmbh,hsxmlxbh,hsxmbh,hbzl,hl,jfsl,jfdj,jffse,jffse_f,dfsl,dfdj,dffse,dffse_f,hsxmxh)"
                    + " select 1,1,a.vouch_type_code as pzzl,a.vouch_no as pzbh,b.vouch_detail_id as bh,a.acct_year as kjyear,"
                    + "a.acct_month as kjmonth,b.summary as sm,b.acct_subj_code as kmbh,'" + list8[j] + "',"
                    + "rtrim(c." + list9[j] + "),c.curr_code as hbzl,"
                    + "c.exch_rate as hl,c.num_debit as jfsl,c.price as jfdj,c.amt_debit as jffse,"
                    + "c.amt_debit_f as jffse_f,c.num_credit as dfsl,"
                    + "c.price as dfdj,c.amt_credit as dffse,"
                    + "c.amt_credit_f as dffse_f,c.acct_check_id as "
                    + "hsxmxh from acct_vouch a,acct_vouch_detail b,acct_check_items c where "
                    + "a.acct_year='" + beginyear + "' and a.acct_month>='" + beginmonth
                    + "' and a.acct_month<='" + endmonth + "' and a.comp_code='"
                    + zth + "' and "
                    + "a.copy_code='" + zbh + "' and  a.vouch_id=b.vouch_id and "
                    + "a.comp_code=b.comp_code and a.copy_code=b.copy_code and a.acct_year=b.acct_year and "
                    + "b.vouch_detail_id=c.vouch_detail_id and b.comp_code=c.comp_code and b.copy_code=c.copy_code "
                    + "and b.acct_year=c.acct_year and rtrim(c." + list9[j] + ")<>''";
                ExecuteNoQuery(sqlstringf);
            }
        }
        else if (is_softtype == "医院综合运营管理系统v5.1.3" || is_softtype == "医院高效运营管理系统v6.0")
        {
            // This layout reads check_type_id and check_type_name instead of type_id and
            // check_type. The generated names and list roles are otherwise the same as in the
            // first branch.
            sqlstringf = "select 'z'+convert(varchar(2),check_type_id),'zchecktype'+convert(varchar(2),check_type_id),check_type_name from acct_self_type where "
                       + " is_stop=0 and comp_code='" + zth + "' and copy_code='" + zbh + "'";
            foreach (DataRow dataRow in GetTable(sqlstringf).Rows)
            {
                list2.Add(dataRow[0].ToString());
                list.Add(dataRow[1].ToString());
                list3.Add(dataRow[2].ToString());
            }

            // This query adds a.id_field as a tenth column, stored in list5. It is copied into
            // c_hsxm_zdb.other1 so that later queries can map stored ids back to codes.
            sqlstringf =
                "select convert(varchar(2),b.check_id),'checktype'+convert(varchar(2), b.check_id),b.check_name,b.table_id,a.code_field,a.name_field ,"
                + "case when a.year_field is null then '" + beginyear + "' else year_field"
                + " end as year,case when b.check_name='资金来源' then '" + zth + "' else 'comp_code' end as zt,"
                + "case when  b.check_name='项目' then 'copy_code' else '" + zbh + "' end as zb,a.id_field "
                + " from sys_table a,sys_check_define b where a.table_id=b.table_id";
            foreach (DataRow dataRow in GetTable(sqlstringf).Rows)
            {
                list8.Add(dataRow[0].ToString());
                list9.Add(dataRow[1].ToString());
                list10.Add(dataRow[2].ToString());
                list11.Add(dataRow[3].ToString());
                list12.Add(dataRow[4].ToString());
                list13.Add(dataRow[5].ToString());
                list14.Add(dataRow[6].ToString());
                list15.Add(dataRow[7].ToString());
                list4.Add(dataRow[8].ToString());
                list5.Add(dataRow[9].ToString());
            }

            for (int i = 0; i < list2.Count; i++)
            {
                sqlstringf = "create index i_" + list[i] + " on acct_check_ledger(" + list[i] + ")";
                ExecuteNoQuery(sqlstringf);
                sqlstringf = "create index i_" + list[i] + " on acct_check_items(" + list[i] + ")";
                ExecuteNoQuery(sqlstringf);
            }

            for (int j = 0; j < list8.Count; j++)
            {
                sqlstringf = "create index i_" + list9[j] + " on acct_check_ledger(" + list9[j] + ")";
                ExecuteNoQuery(sqlstringf);
                sqlstringf = "create index i_" + list9[j] + " on acct_check_items(" + list9[j] + ")";
                ExecuteNoQuery(sqlstringf);
            }

            for (int j = 0; j < list8.Count; j++)
            {
                // The whole value table is copied with no year, zth or zbh filter. other1 receives
                // the id field, which the balance and line inserts below match against the
                // checktype column, so this loop has to run first.
                sqlstringf = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc,other1) "
                           + "select 1,1,'" + list8[j] + "'," + list12[j] + "," + list13[j] + "," + list5[j] + " from " + list11[j] + "";
                ExecuteNoQuery(sqlstringf);
            }

            for (int i = 0; i < list2.Count; i++)
            {
                sqlstringf = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx) "
                           + "select 1,1,acct_subj_code,'" + list2[i] + "',rtrim(" + list[i]
                           + "),sum(bal_os),'借' from acct_check_ledger where  "
                           + " acct_year='" + beginyear + "' and acct_month='" + beginmonth + "'-1 "
                           + "and comp_code='" + zth + "' and copy_code='" + zbh + "' "
                           + " and rtrim(" + list[i] + ")<>'' group by  acct_subj_code,rtrim("
                           + list[i] + ")";
                ExecuteNoQuery(sqlstringf);
            }

            for (int j = 0; j < list8.Count; j++)
            {
                // The ledger column holds an id, so it is joined to c_hsxm_zdb through other1 to
                // get hsxmbh. The hsxmlxbh filter keeps values of other types from matching the
                // same id.
                sqlstringf = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx) "
                           + "select 1,1,acct_subj_code,'" + list8[j] + "',hsxmbh,"
                           + "sum(bal_os),'借' from acct_check_ledger,c_hsxm_zdb where acct_year='" + beginyear + "' and "
                           + "acct_month='" + beginmonth + "'"
                           + "-1 and comp_code='" + zth + "' "
                           + "and copy_code='" + zbh + "' and " + list9[j] + "<>'' and other1=" + list9[j]
                           + " and hsxmlxbh='" + list8[j] + "' group by  acct_subj_code,hsxmbh";
                ExecuteNoQuery(sqlstringf);
            }

            for (int i = 0; i < list2.Count; i++)
            {
                // Self-defined types are handled as in the first branch: the dimension column is
                // read directly from acct_check_items and trimmed.
                sqlstringf =
                    "insert into t_hsmx (dwid,ndid,pzzl,pzbh,bh,kjyear,kjmonth,sm,kmbh,hsxmlxbh,hsxmbh,hbzl,hl,jfsl,jfdj,jffse,jffse_f,dfsl,dfdj,dffse,dffse_f,hsxmxh)"
                    + " select 1,1,a.vouch_type_code as pzzl,a.vouch_no as pzbh,b.vouch_detail_id as bh,a.acct_year as kjyear,"
                    + "a.acct_month as kjmonth,b.summary as sm,b.acct_subj_code as kmbh,'" + list2[i] + "',"
                    + "rtrim(c." + list[i] + "),c.curr_code as hbzl,"
                    + "c.exch_rate as hl,c.num_debit as jfsl,c.price as jfdj,c.amt_debit as jffse,"
                    + "c.amt_debit_f as jffse_f,c.num_credit as dfsl,c.price as dfdj,c.amt_credit as dffse,"
                    + "c.amt_credit_f as dffse_f,c.acct_check_id as "
                    + "hsxmxh from acct_vouch a,acct_vouch_detail b,acct_check_items c where "
                    + "a.acct_year='" + beginyear + "' and a.acct_month>='" + beginmonth
                    + "' and a.acct_month<='" + endmonth + "' "
                    + "and a.comp_code='" + zth + "' and "
                    + "a.copy_code='" + zbh + "' and  a.vouch_id=b.vouch_id and "
                    + "a.comp_code=b.comp_code and a.copy_code=b.copy_code and a.acct_year=b.acct_year and "
                    + "b.vouch_detail_id=c.vouch_detail_id and b.comp_code=c.comp_code and b.copy_code=c.copy_code "
                    + "and b.acct_year=c.acct_year and rtrim(c." + list[i] + ")<>''";
                ExecuteNoQuery(sqlstringf);
            }

            for (int j = 0; j < list8.Count; j++)
            {
                // For defined types, pzzl comes from vouch_type_id, hbzl is fixed to 'RMB', and
                // quantities and prices are 0. hsxmbh is looked up in c_hsxm_zdb by matching the
                // check column to other1 within this type's hsxmlxbh.
                sqlstringf =
                    "insert into t_hsmx (dwid,ndid,pzzl,pzbh,bh,kjyear,kjmonth,sm,kmbh,hsxmlxbh,hsxmbh,hbzl,hl,jfsl,jfdj,jffse,jffse_f,dfsl,dfdj,dffse,dffse_f,hsxmxh)"
                    + " select 1,1,a.vouch_type_id as pzzl,a.vouch_no as pzbh,b.vouch_detail_id as bh,a.acct_year as kjyear,"
                    + "a.acct_month as kjmonth,b.summary as sm,b.acct_subj_code as kmbh,'" + list8[j] + "',"
                    + "d.hsxmbh,'RMB' as hbzl,"
                    + "c.exch_rate as hl,0 as jfsl,0 as jfdj,c.amt_debit as jffse,"
                    + "c.amt_debit_f as jffse_f,0 as dfsl,0 as dfdj,c.amt_credit as dffse,"
                    + "c.amt_credit_f as dffse_f,c.acct_check_id as "
                    + "hsxmxh from acct_vouch a,acct_vouch_detail b,acct_check_items c,c_hsxm_zdb d where "
                    + "a.acct_year='" + beginyear + "' and a.acct_month>='" + beginmonth
                    + "' and a.acct_month<='" + endmonth + "' and a.comp_code='"
                    + zth + "' and "
                    + "a.copy_code='" + zbh + "' and  a.vouch_id=b.vouch_id and "
                    + "a.comp_code=b.comp_code and a.copy_code=b.copy_code and a.acct_year=b.acct_year and "
                    + "b.vouch_detail_id=c.vouch_detail_id and b.comp_code=c.comp_code and b.copy_code=c.copy_code "
                    + "and b.acct_year=c.acct_year and c." + list9[j]
                    + "<>'' and c." + list9[j]
                    + "=d.other1 and '" + list8[j] + "'=d.hsxmlxbh";
                ExecuteNoQuery(sqlstringf);
            }
        }
    }
}
