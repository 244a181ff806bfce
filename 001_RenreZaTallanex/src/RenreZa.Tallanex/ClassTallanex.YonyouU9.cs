/*
 * Reads the account-segment layout, chart of accounts, opening balances and dimension value lists
 * of one organisation (zth) and set of books (zbh) from the source ledger database, and writes
 * them into the intermediate tables c_cwkmk, c_hsxm_lx, c_hsxm_zdb and, for V5.0, the dimension,
 * currency and voucher-line tables. is_softtype selects one of two branches, and any other value
 * does nothing. Both branches follow the same order. They first load the dimension segments into
 * four parallel lists and set the shared field kmd. Next they add temporary indexes and insert the
 * account rows, and only then update those rows with balances. Last, they loop over the
 * dimensions. All SQL goes through Fetch, GetTable and ExecuteNoQuery.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;

namespace RenreZa.Tallanex
{
    public partial class ClassTallanex
    {
        /// <summary>
        /// 导入U9账套的科目、期初数及核算项目数据
        /// </summary>
        /// <param name="zth">账套号</param>
        /// <param name="zbh">账簿号</param>
        /// <param name="beginyear">开始年份</param>
        /// <param name="beginmonth">开始月份</param>
        /// <param name="endmonth">结束月份</param>
        private void of_insert_zdb_yyu9(string zth, string zbh, string beginyear, string beginmonth, string endmonth)
        {
            // Holds each SQL statement in turn. Every statement is built by string concatenation,
            // so the parameter values become part of the SQL text.
            string lstr_sql = "";

            // Receives the set-of-books Code. Later queries use it to find the book's account
            // key-flex structure.
            string lstr_code = "";

            // Collects one " AND a.segmentN='0' " clause for each dimension segment. For segments
            // 2 and 3 it becomes " AND a.segment2='0'  AND a.segment3='0' ".
            string lstr_where = "";
            // These four lists run in parallel, so index k always refers to the same dimension:
            // segment number, segment name, backing table name, and value-set SQL.
            List<string> lstrsxm = new List<string>();
            List<string> lstmsxmmc = new List<string>();
            List<string> lstmsqlbmc = new List<string>();
            List<string> lstmsql = new List<string>();

            // Only an exact match selects this branch. A different string falls through to the
            // V5.0 check. If neither check matches, the method ends without touching any table.
            if (is_softtype == "用友U9V2.5")
            {
               
                lstr_code = "";
                lstr_sql = "select Code from Base_SetofBooks where Org='" + zth + "' and id='" + zbh + "'";
                lstr_code = Fetch(lstr_sql);//获取账套号
                if (string.IsNullOrEmpty(lstr_code))
                {
                    return;
                }

                //获取核算维度信息
                lstr_sql = "select A.Number,t.segmentname, isnull(d.DefaultTableName,'Base_DefineValue'), C.SQL from Base_KeyFlexSegment A left join Base_KeyFlexSegment_Trl t on a.ID = t.ID "
                                                + " left join Base_KeyFlexFieldStru B on A.KeyFlexFieldStru=B.ID "
                                                + " left join Base_ValueSetDef C on A.ValueSetDef=C.ID "
                                                + " left join UBF_MD_Class D on C.EntityType=D.Local_ID "
                                                + " where A.KeyFlexFieldStru=(select AccountStructure from Base_SetofBooks where Code='" + lstr_code + "') and isnull(d.DefaultTableName,'Base_DefineValue') not in ('CBO_NaturalAccount') "
                                                + "" +" and lower(t.sysmlflag)='zh-cn' ";


                DataTable dt = GetTable(lstr_sql);//执行SQL
                // Row k fills index k of all four lists. If the query returns no rows, the
                // dimension loop further down never runs.
                for (int k = 0; k < dt.Rows.Count; k++)
                {
                    DataRow dr = dt.Rows[k];
                    lstrsxm.Add(dr[0].ToString());
                    lstmsxmmc.Add(dr[1].ToString());
                    lstmsqlbmc.Add(dr[2].ToString());
                    lstmsql.Add(dr[3].ToString());
                    lstr_where = lstr_where + " AND a.segment" + lstrsxm[k] + "='0' ";
                }

               
                //U9的科目段
                lstr_sql = "select A.Number from Base_KeyFlexSegment A left join Base_KeyFlexSegment_Trl t on a.ID = t.ID "
                   + " left join Base_KeyFlexFieldStru B on A.KeyFlexFieldStru=B.ID "
                   + " left join Base_ValueSetDef C on A.ValueSetDef=C.ID "
                   + " left join UBF_MD_Class D on C.EntityType=D.Local_ID "
                   + " where A.KeyFlexFieldStru=(select AccountStructure from Base_SetofBooks where Code='" + lstr_code + "') and d.DefaultTableName='CBO_NaturalAccount' "
                   + " and lower(t.sysmlflag)='zh-cn' and A.Number<>1";
                kmd = Fetch(lstr_sql);

                // Swaps segment1 with segment kmd, so that segment1 carries the account code that
                // the balance queries group by. Swapped rows get modifiedby='TALLANEX', and the
                // WHERE clause skips those rows, so a second run does not swap them back.
                lstr_sql = "update CBO_Account set segment1=segment" + kmd + ",segment" + kmd + "=segment1,modifiedby='TALLANEX' where modifiedby<>'TALLANEX' AND  " + kmd + "<>''";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "SELECT distinct AccessKey_IsSumLowLevel,'tallanex' as tallanex  into temp_AccessKey_IsSumLowLevel  FROM gl_generalledger";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "update gl_generalledger a set a.AccessKey_IsSumLowLevel=0 from temp_AccessKey_IsSumLowLevel  c where a.AccessKey_IsSumLowLevel=(select min(AccessKey_IsSumLowLevel) from temp_AccessKey_IsSumLowLevel)";
                ExecuteNoQuery(lstr_sql);

                // These indexes cover the join columns used by the account insert and the balance
                // updates that follow.
                lstr_sql = "create index i_CBO_SOBSet on CBO_SOBSet(SOB,NASet)";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "create index i_CBO_NaturalAccount on CBO_NaturalAccount(NaturalAccountSet,AccountProperty,ID)";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "create index i_CBO_NaturalAccount_Trl ON CBO_NaturalAccount_Trl(ID)";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "create index i_CBO_accountproperty_trl ON CBO_accountproperty_trl(ID)";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "create index i_CBO_Account on CBO_Account(Id,SOBNaturalAccount)";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "create index i_GL_GeneralLedger on GL_GeneralLedger(AccessKey_Account,AccessKey_PostPeriod,AccessKey_Currency)";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "create index i_Base_SOBAccountingPeriod on Base_SOBAccountingPeriod(Id,year,code,StartAccountPeriod)";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "create index i_CBO_NaturalAccountSOBProperty on CBO_NaturalAccountSOBProperty(ID)";
                ExecuteNoQuery(lstr_sql);

                //插入公共科目表（将当年修改并对外报送的会计科目信息写入中间库）
                lstr_sql = "insert into c_cwkmk (dwid,ndid,kmbh,kmmc,kmlb,kmjc,jdfx,sfmx,other1)"
                                + " select distinct 1,1,b.Code,c.Name,left(d.name,10),b.Level,"
                                + " case b.BalanceDirection when 0 then '借' else '贷' end,'',cast(b.ID as char(16)) from CBO_SOBSet a,CBO_NaturalAccount b,"
                                + " CBO_NaturalAccount_Trl c,CBO_accountproperty_trl d"
                                + " where a.SOB = '" + zbh + "' and a.NASet = b.NaturalAccountSet and b.ID = c.ID and b.AccountProperty = d.ID "
                                + " and d.sysmlflag='zh-CN' and c.sysmlflag='zh-CN'";
                ExecuteNoQuery(lstr_sql);

                //account=CBO_Account GeneralLedger=GL_GeneralLedger AccountingPeriod40=Base_SOBAccountingPeriod
                //期初数
                lstr_sql = "update c_cwkmk  set c_cwkmk.ws_qcs = qcs,c_cwkmk.ws_qcs_sl =qcs_sl "
                     + "from (select sum(c.BalanceValue_BeginBalanceDrBEQ-c.BalanceValue_BeginBalanceCrBEQ) as qcs,sum( c.BalanceValue_BeginBalanceamountDr-c.BalanceValue_BeginBalanceamountCr) qcs_sl,segment1 as kmbh,d.NaturalAccount  "
                     + "from CBO_Account a, GL_GeneralLedger c ,CBO_NaturalAccountSOBProperty d,Base_SOBAccountingPeriod e "
                     + "where  a.SOBNaturalAccount = d.id and a.Org = '" + zth + "'  and d.Org = '" + zth + "' and c.AccessKey_Account = a.ID and c.AccessKey_SOB = '" + zbh + "'"
                     + " and c.AccessKey_Organization = '" + zth + "'  and c.AccessKey_PostPeriod = e.ID and e.year = " + beginyear + " and e.code =" + "'" + beginmonth + "' and (c.AccessKey_IsSumLowLevel = 0 ) "
                     + "group by segment1,d.NaturalAccount) S  where s.kmbh = c_cwkmk.kmbh ";
                ExecuteNoQuery(lstr_sql);
                // Runs only when the first update left no account with a non-zero ws_qcs. It then
                // takes balances from year beginyear-1, for example 2022 when beginyear is 2023,
                // using the smallest period code found in the ledger for that year. It sets
                // other2=1 on the rows it updates, which marks them as coming from this fallback.
                lstr_sql = "if not exists(select kmbh from c_cwkmk where ws_qcs<>0) update c_cwkmk  set c_cwkmk.ws_qcs = qcs,c_cwkmk.ws_qcs_sl =qcs_sl,other2=1 "
                     + "from (select sum(c.BalanceValue_BeginBalanceDrBEQ-c.BalanceValue_BeginBalanceCrBEQ) as qcs,sum( c.BalanceValue_BeginBalanceamountDr-c.BalanceValue_BeginBalanceamountCr) qcs_sl,segment1 as kmbh,d.NaturalAccount  "
                     + "from CBO_Account a, GL_GeneralLedger c ,CBO_NaturalAccountSOBProperty d,Base_SOBAccountingPeriod e "
                     + "where  a.SOBNaturalAccount = d.id and a.Org = '" + zth + "'  and d.Org = '" + zth + "' and c.AccessKey_Account = a.ID and c.AccessKey_SOB = '" + zbh + "'"
                     + " and c.AccessKey_Organization = '" + zth + "'  and c.AccessKey_PostPeriod = e.ID and e.year = " + beginyear + "-1 and e.code =(select min(e.code) from GL_GeneralLedger c,Base_SOBAccountingPeriod e where  c.AccessKey_PostPeriod = e.ID and e.year = " + beginyear + "-1) and  (c.AccessKey_IsSumLowLevel = 0 ) "
                     + "group by segment1,d.NaturalAccount) S  where s.kmbh = c_cwkmk.kmbh";
                ExecuteNoQuery(lstr_sql);
                //根据核算维度取code,name  c_hsxm_zdb核算项目字典表
                for (int k = 0; k < lstmsqlbmc.Count; k++)
                {
                    //插入核算维度类型
                    lstr_sql = "insert into c_hsxm_lx(dwid,ndid,hsxmlxbh,hsxmlxmc) select 1,1,'" + lstrsxm[k] + "','" + lstmsxmmc[k] + "'";
                    ExecuteNoQuery(lstr_sql);
                    // A value-set dimension uses its own stored SQL. That SQL must select four
                    // columns, filling other1, hsxmbh, hsxmmc and other2 in that order.
                    if (lstmsqlbmc[k] == "Base_DefineValue")
                    {
                        lstr_sql = "insert into c_hsxm_zdb(other1,hsxmbh,hsxmmc,other2,hsxmlxbh,dwid,ndid) " + lstmsql[k];
                        // f_replace is asked to put ",N,1,1" in front of the word from, where N is
                        // the segment number. This adds hsxmlxbh, dwid and ndid as the last three
                        // selected columns. For segment 4 the select ends "... ,4,1,1 from ...".
                        lstr_sql = f_replace(lstr_sql, "from", "," + lstrsxm[k] + ",1,1 from");
                    }
                    else
                    {
                        lstr_sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmmc,hsxmbh)"
                         + "SELECT distinct 1,1,'" + lstrsxm[k] + "',left(a.name,150),b.code "
                         + "FROM " + lstmsqlbmc[k] + "_TRL a," + lstmsqlbmc[k] + " b "
                         + "WHERE a.id=b.id and b.org='" + zth + "' AND ISNULL(a.name,'')>'' "
                         + "and a.sysmlflag='zh-CN'";
                        ExecuteNoQuery(lstr_sql);

                        // The second pass adds codes from any organisation that are not yet stored
                        // for this type. Because the organisation's own rows are already in place,
                        // they win whenever a code exists in both passes.
                        lstr_sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmmc,hsxmbh)"
                                 + "SELECT distinct 1,1,'" + lstrsxm[k] + "',left(a.name,150),b.code "
                                 + "FROM " + lstmsqlbmc[k] + "_TRL a," + lstmsqlbmc[k] + " b "
                                 + "WHERE a.id=b.id AND ISNULL(a.name,'')>'' "
                                 + "and a.sysmlflag='zh-CN' and b.code not in(select hsxmbh from c_hsxm_zdb where hsxmlxbh='" + lstrsxm[k] + "')";
                    }
                    // Runs the last statement built: the value-set insert, or the second pass of
                    // the table path.
                    ExecuteNoQuery(lstr_sql);
                }

                //科目编码c_cwkmk
                lstr_sql = "update c_hsxm_lx set hsxmlxbh='" + kmd + "' where hsxmlxbh='1'";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "update c_hsxm_zdb set hsxmlxbh='" + kmd + "' where hsxmlxbh='1'";
                ExecuteNoQuery(lstr_sql);
                return;
            }

            //U9 V5.0版本
            if (is_softtype == "用友U9V5.0")
            {
                // Reads the organisation's language flag. Every translated-name filter in this
                // branch uses it instead of a fixed zh-CN. zth and zbh are placed into this
                // branch's SQL without quotes.
                lstr_sql = "select a.sysmlflag from Base_Organization_Trl a where a.id=" + zth + "";
                String lstr_orgsysml = Fetch(lstr_sql);
                // Finds the earliest ledger period for this book whose displayname is not after
                // 'beginyear-beginmonth', for example '2024-03', together with the smallest
                // year+code string. The aggregate always returns one row, so Rows[0] exists. A
                // NULL result becomes an empty string through DBNull.ToString().
                lstr_sql = "select min(e.displayname),min(convert(varchar(4),e.year)+convert(varchar(4),e.CODE)) from GL_GeneralLedger c,Base_SOBAccountingPeriod e where e.displayname <='" + beginyear + "'+'-'+'" + beginmonth
                    + "' and c.AccessKey_PostPeriod = e.ID and c.AccessKey_SOB = " + zbh + " AND c.AccessKey_Organization =" + zth + "";
                DataTable dts = GetTable(lstr_sql);//执行SQL
                // The period displayname that the opening balances below are read from.
                string lstr_koujsj = dts.Rows[0][0].ToString();
                // The inclusive lower bound on GL_Voucher_trl.ny for the movement copies below.
                string lstr_qchsj = dts.Rows[0][1].ToString();

                // Returns "segment" followed by the natural-account segment number, so in this
                // branch kmd holds a full column name that later SQL uses directly, as in "a." +
                // kmd.
                lstr_sql = "select 'segment'+convert(varchar(10),A.Number) as kmd from Base_KeyFlexSegment A "
                    + " left join Base_KeyFlexSegment_Trl t on a.ID = t.ID "
                    + " left join Base_KeyFlexFieldStru B on A.KeyFlexFieldStru=B.ID "
                    + " left join Base_ValueSetDef C on A.ValueSetDef=C.ID "
                    + " left join UBF_MD_Class D on C.EntityType=D.Local_ID " 
                    + " where A.KeyFlexFieldStru=(select AccountStructure from Base_SetofBooks right join "
                    + " (select Code from Base_SetofBooks where Org= " + zth + " and id=" + zbh + ") t on t.code=Base_SetofBooks.code)"
                    + " and lower(d.DefaultTableName) ='cbo_naturalaccount' AND t.sysmlflag='" + lstr_orgsysml + "'";
                kmd = Fetch(lstr_sql);//执行SQL

                //获取核算维度信息
                lstr_sql = "select A.Number as hsxmlxbh,t.segmentname as hsxmlxmc,isnull(d.DefaultTableName,'Base_DefineValue') as tabt,C.SQL as hsxmsql from Base_KeyFlexSegment A "
                    + "inner join (select AccountStructure from Base_SetofBooks where Org=" + zth + " and id=" + zbh + ") e on A.KeyFlexFieldStru=e.AccountStructure "
                    + " left join Base_KeyFlexSegment_Trl t on a.ID = t.ID "
                    + " left join Base_KeyFlexFieldStru B on A.KeyFlexFieldStru=B.ID "
                    + " left join Base_ValueSetDef C on A.ValueSetDef=C.ID "
                    + " left join UBF_MD_Class D on C.EntityType=D.Local_ID "
                    + " where isnull(d.DefaultTableName,'Base_DefineValue') not in ('CBO_NaturalAccount') " 
                    + " and t.sysmlflag='" + lstr_orgsysml + "'";
                
                DataTable dt = GetTable(lstr_sql);//执行SQL

                for (int k = 0; k < dt.Rows.Count; k++)
                {
                    DataRow dr = dt.Rows[k];
                    lstrsxm.Add(dr[0].ToString());
                    lstmsxmmc.Add(dr[1].ToString());
                    lstmsqlbmc.Add(dr[2].ToString());
                    lstmsql.Add(dr[3].ToString());
                    lstr_where = lstr_where + " AND a.segment" + lstrsxm[k] + "='0' ";
                }

                lstr_sql = "SELECT distinct AccessKey_IsSumLowLevel,'tallanex' as tallanex  into temp_AccessKey_IsSumLowLevel  FROM gl_generalledger";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "update gl_generalledger a set a.AccessKey_IsSumLowLevel=0 from temp_AccessKey_IsSumLowLevel  c where a.AccessKey_IsSumLowLevel=(select min(AccessKey_IsSumLowLevel) from temp_AccessKey_IsSumLowLevel)";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "create index i_other3 on c_wb_zz(kmbh,other3)";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "create index i_hsxmbh on c_wb_hsxm_zz(kmbh,hsxmlxbh,hsxmbh,wbzl)";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "create index i_hsmx_GL_Entry on GL_Entry(id,Voucher,account,currency)";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "create index i_hsmx_GL_Entry_Trl on GL_Entry_Trl(id,sysmlflag)";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "create index i_hsmx_GL_Voucher on GL_Voucher(ID,postedPeriod,cancel_canceled,VoucherCategory,VoucherDisplayCode)";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "create index i_Base_SOBAccountingPeriod1 on Base_SOBAccountingPeriod(StartAccountPeriod,displayname)";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "create index I_CBO_VC on CBO_VoucherCategory_Trl(id,sysmlflag)";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "create index i_CBO_Account on CBO_Account(ID)";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "create index i_GL_GeneralLedger on GL_GeneralLedger(AccessKey_Account,AccessKey_PostPeriod,AccessKey_Currency)";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "create index i_CBO_Natura2222 on GL_Voucher(ID,postedPeriod,VoucherCategory,cancel_canceled,VoucherDisplayCode)";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "create index Base_11231 on Base_SOBAccountingPeriod(ID,StartAccountPeriod)";
                ExecuteNoQuery(lstr_sql);
              
                // ws_qcs and ws_qcs_sl start at 0, so accounts that the update below does not
                // match end with zero rather than NULL.
                lstr_sql = "insert into c_cwkmk (dwid,ndid,kmbh,kmmc,kmlb,kmjc,jdfx,sfmx,ws_qcs,ws_qcs_sl,other1)"
                                + "select distinct 1,1,b.Code,c.Name,left(d.name,10),b.Level,"
                                + "case b.BalanceDirection when 0 then '借' else '贷' end,'',0,0,cast(b.ID as char(16)) from CBO_SOBSet a,CBO_NaturalAccount b,"
                                + "CBO_NaturalAccount_Trl c,CBO_accountproperty_trl d "
                                + "where a.SOB = '" + zbh + "' and a.NASet = b.NaturalAccountSet and b.ID = c.ID and b.AccountProperty = d.ID "
                                + " and d.sysmlflag='" + lstr_orgsysml + "' and c.sysmlflag='" + lstr_orgsysml + "'";
                ExecuteNoQuery(lstr_sql);
                //期初数
                lstr_sql = "update c_cwkmk  set c_cwkmk.ws_qcs = (case c_cwkmk.jdfx when '借' then qcs else (-1)*qcs end),c_cwkmk.ws_qcs_sl =  "
                   + "(case c_cwkmk.jdfx when '借' then qcs_sl else (-1)*qcs_sl end)  from (select "
                   + "sum(c.BalanceValue_BeginBalanceDrBEQ-c.BalanceValue_BeginBalanceCrBEQ) as qcs,sum( c.BalanceValue_BeginBalanceamountDr-c.BalanceValue_BeginBalanceamountCr)"
                   + " qcs_sl," + kmd + " as kmbh,d.NaturalAccount  from "
                   + "CBO_Account a, GL_GeneralLedger c ,CBO_NaturalAccountSOBProperty d, Base_SOBAccountingPeriod e "
                   + "where  a.SOBNaturalAccount = d.id and   c.AccessKey_Account = a.ID and c.AccessKey_PostPeriod = e.ID "
                   + " and c.AccessKey_SOB = " + zbh + " AND c.AccessKey_Organization =" + zth + " "
                   + " and e.displayname='" + lstr_koujsj + "'" + " " + " and (c.AccessKey_IsSumLowLevel = 0) "
                   + "group by " + kmd + ",d.NaturalAccount) S  where s.kmbh = c_cwkmk.kmbh";
                ExecuteNoQuery(lstr_sql);

                //获取科目辅助余额表信息 账簿期间段的发生额及期初额，期初取开始期间前一期间本位币且明细标志为False的明细累计额信息
                lstr_sql = " insert into qcs_temp (kjny,kjyear,kjmonth,kmbh,hbzl,jffse,dffse,jfsl,dfsl ,jffse_f ,dffse_f) "
                + "select ny as kjny,kjyear, kjmonth,a." + kmd + " as kmbh,g.symbol as hbzl,a.jffse,a.dffse,a.jfsl,a.dfsl,a.jffse_f,a.dffse_f   "
                + "FROM GL_Voucher_trl a, Base_Currency g where a.currency=g.id and a.ny >='" + lstr_qchsj + "' "
                + "AND a.ny<'" + beginyear + "'+'" + beginmonth + "'  ";
                ExecuteNoQuery(lstr_sql);

                //清空过渡表temp_hsxm
                lstr_sql = "truncate table temp_hsxm";
                ExecuteNoQuery(lstr_sql);
                lstr_sql = "drop index  CBO_Account.i_CBO_Account";
                ExecuteNoQuery(lstr_sql);
                for (int k = 0; k < lstmsqlbmc.Count; k++)
                {
                    //插入核算维度类型
                    lstr_sql = "insert into c_hsxm_lx(dwid,ndid,hsxmlxbh,hsxmlxmc) select 1,1,'" + lstrsxm[k] + "','" + lstmsxmmc[k] + "'";
                    ExecuteNoQuery(lstr_sql);
                    //根据核算维度取code,name  c_hsxm_zdb核算项目字典表
                    if (lstmsqlbmc[k] == "Base_DefineValue")
                    {
                        
                        lstr_sql = "insert into c_hsxm_zdb(other1,hsxmbh,hsxmmc,other2,hsxmlxbh,dwid,ndid) " + lstmsql[k];
                        lstr_sql = f_replace(lstr_sql, "from", "," + lstrsxm[k] + ",1,1 from");
                    }
                    else
                    {
                        // Same two passes as in V2.5, except that empty names are not filtered out
                        // and the language flag replaces zh-CN. Codes from organisation zth go in
                        // first, and other organisations only add codes that are still missing.
                        lstr_sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmmc,hsxmbh)"
                          + "SELECT distinct 1,1,'" + lstrsxm[k] + "',left(a.name,150),b.code "
                          + "FROM " + lstmsqlbmc[k] + "_TRL a," + lstmsqlbmc[k] + " b "
                          + "WHERE a.id=b.id and b.org='" + zth + "' and a.sysmlflag='" + lstr_orgsysml + "'";
                        ExecuteNoQuery(lstr_sql);
                      

                        lstr_sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmmc,hsxmbh)"
                          + "SELECT distinct 1,1,'" + lstrsxm[k] + "',left(a.name,150),b.code "
                          + "FROM " + lstmsqlbmc[k] + "_TRL a," + lstmsqlbmc[k] + " b "
                          + "WHERE a.id=b.id and a.sysmlflag='" + lstr_orgsysml + "' and b.code not in(select hsxmbh from c_hsxm_zdb where hsxmlxbh='" + lstrsxm[k] + "')";
                    }
                    ExecuteNoQuery(lstr_sql);
                    lstr_sql = "create index i_CBO_segment" + stringf(lstrsxm[k]) + " on CBO_Account(ID,segment" + stringf(lstrsxm[k]) + ")";
                    ExecuteNoQuery(lstr_sql);
                    //核算账簿期初数
                    lstr_sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_sl) "
                        + "SELECT 1,1," + kmd
                        + " as kmbh,'" + lstrsxm[k] + "' as hsxmlxbh,segment" + stringf(lstrsxm[k]) + " as hsxmbh,SUM(c.BalanceValue_BeginBalanceDrBEQ-c.BalanceValue_BeginBalanceCrBEQ) AS ws_qcs,SUM(c.BalanceValue_BeginBalanceamountDr-c.BalanceValue_BeginBalanceamountCr) ws_qcs_sl "
                        + " FROM CBO_Account a,GL_GeneralLedger c,Base_SOBAccountingPeriod e where a.ID = c.AccessKey_Account and c.AccessKey_PostPeriod = e.ID "
                        + " and c.AccessKey_SOB = " + zbh + " AND c.AccessKey_Organization =" + zth + " "
                        + "and e.displayname='" + lstr_koujsj + "' AND a.IsLeaf > 0 "
                        + "  and (c.AccessKey_IsSumLowLevel = 0 ) and segment" + stringf(lstrsxm[k]) + ">'0' GROUP BY " + kmd + ",segment" + stringf(lstrsxm[k]) + "";
                    ExecuteNoQuery(lstr_sql);
                    // The same opening balance split by currency symbol. The insert fills columns
                    // by position, so the quantity sum aliased ws_qcs_sl lands in ws_qcs_f.
                    lstr_sql = "insert into c_wb_hsxm_zz(dwid,ndid,kmbh,wbzl,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_f)"
                           + "SELECT 1,1," + kmd
                           + " as kmbh,f.symbol as hbzl,'" + lstrsxm[k] + "' as hsxmlxbh,segment" + stringf(lstrsxm[k]) + " as hsxmbh,SUM(c.BalanceValue_BeginBalanceDrBEQ-c.BalanceValue_BeginBalanceCrBEQ) AS ws_qcs,SUM(c.BalanceValue_BeginBalanceamountDr-c.BalanceValue_BeginBalanceamountCr) ws_qcs_sl "
                           + " FROM CBO_Account a,GL_GeneralLedger c,Base_SOBAccountingPeriod e,Base_Currency f "
                           + "where a.ID = c.AccessKey_Account and c.AccessKey_PostPeriod = e.ID "
                           + " and c.AccessKey_SOB = " + zbh + " AND c.AccessKey_Organization =" + zth + " "
                           + " and e.displayname='" + lstr_koujsj + "' AND a.IsLeaf > 0 "
                           + "  and f.id = c.AccessKey_Currency and (c.AccessKey_IsSumLowLevel = 0 ) and a.segment" + stringf(lstrsxm[k]) + ">'0' GROUP BY " + kmd + ",f.symbol,segment" + stringf(lstrsxm[k]) + "";
                    ExecuteNoQuery(lstr_sql);

                   

                    //核算项目数据信息插入temp_hsxm中间表
                    lstr_sql = "insert into temp_hsxm(kjny,kjyear,kjmonth,kmbh,hbzl,hsxmlxbh,hsxmbh,jffse,dffse,jfsl,dfsl,jffse_f,dffse_f) "
                        + "SELECT a.ny,a.kjyear,a.kjmonth, a." + kmd + " as kmbh,g.symbol as hbzl,'" + lstrsxm[k] + "' "
                        + "as hsxmlxbh,a.segment" + stringf(lstrsxm[k]) + " as hsxmbh,a.jffse,a.dffse, "
                        + "a.jfsl,a.dfsl,a.jffse_f,a.dffse_f "
                        + "FROM GL_Voucher_trl a, Base_Currency g "
                        + "where  a.currency=g.ID AND a.ny >='" + lstr_qchsj + "'"
                        + "AND a.ny<'" + beginyear + "'+'" + beginmonth + "' AND a.segment" + stringf(lstrsxm[k]) + "> '0' ";
                    ExecuteNoQuery(lstr_sql);
                    //核算项目总账表
                    lstr_sql = "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,bh,pzzl,kmbh,sm,hbzl,hsxmlxbh,hsxmbh,"
                                   + "jffse,dffse,jfsl,dfsl,jffse_f,dffse_f,hsxmxh) SELECT 1,1,d.Year as kjyear,left(d.Code,2) as kjmonth,"
                                   + "c.VoucherDisplayCode as pzbh,a.SerialNo as bh,e.name as pzzl,f." + kmd + " as kmbh,left(b.Abstracts,200) as sm,g.symbol as hbzl,"
                                   + "'" + lstrsxm[k] + "' as hsxmlxbh,f.segment" + stringf(lstrsxm[k]) + " as hsxmbh,a.AccountedDr as jffse,a.AccountedCr as dffse,a.AmountDr as jfsl,a.AmountCr as dfsl,"
                                   + "a.EnteredDr as jffse_f,a.EnteredCr as dffse_f,a.id "
                                   + "FROM GL_Entry a , GL_Entry_Trl b ,GL_Voucher c, Base_SOBAccountingPeriod d,CBO_VoucherCategory_Trl e, CBO_Account f, "
                                   + "Base_Currency g "
                                   + " where a.id = b.id AND c.cancel_canceled=0 AND a.Voucher = c.ID and a.currency=g.ID AND c.VoucherCategory=e.ID "
                                   + " AND f.ID = a.account  AND C.postedPeriod = d.StartAccountPeriod AND f.Org =" + zth + " "
                                   + " and e.sysmlflag='" + lstr_orgsysml + "' AND b.sysmlflag='" + lstr_orgsysml + "' "
                                   + "AND c.VoucherDisplayCode not like '核销期初%'"
                                   + " and d.displayname between '" + beginyear + "'+'-'+'" + beginmonth + "' and '" + beginyear + "'+'-'+'" + endmonth + "'"
                                   + " and f.segment" + stringf(lstrsxm[k]) + ">'0' ";
                    ExecuteNoQuery(lstr_sql);
                    lstr_sql = "drop index CBO_Account.i_CBO_segment" + stringf(lstrsxm[k]);
                    ExecuteNoQuery(lstr_sql);
                }

                // Restores the account-ID index that was dropped before the loop.
                lstr_sql = "create index i_CBO_Account on CBO_Account(ID)";
                ExecuteNoQuery(lstr_sql);
            }
        }
    }
}
