/*
 * Copies auxiliary accounting items ("hsxm") and their balances and voucher lines from a source
 * accounting database into the staging tables c_hsxm_zdb, c_hsxm_zz, c_wb_hsxm_zz, t_hsmx and
 * related tables, by building SQL text and running it through GetTable and ExecuteNoQuery. Each
 * method first reads metadata rows that name, for each item type, the table holding the items and
 * the column that links balances or voucher lines to them. These values go into parallel lists
 * that stay aligned by index. It then loops over the lists and issues one statement per item type
 * for each target table. The shared field is_softtype picks which metadata query runs; if it
 * matches no branch, the lists stay empty and only the unconditional statements execute.
 */
using RenreZa.AccountDb;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.IO.Compression;

namespace RenreZa.Tallanex
{
    public partial class ClassTallanex
    {
        /// <summary>
        /// Loads item types, clears ls_hsqc and ls_wnhs, indexes the link columns, then fills the
        /// item dictionary, local and foreign-currency opening balances, and voucher details. Last
        /// come two fallback passes that run only when no nonzero opening balance was found.
        /// beginyear and beginmonth are placed unquoted into numeric comparisons in most
        /// statements, so they must be plain numbers.
        /// </summary>
        void of_htxxa6_sql_hsxm(string beginyear, string beginmonth, string endmonth)//航天信息A6
        {
            // The three lists are parallel: index i in each describes the same item type, so they
            // must always be appended together.
            List<string> arCTable = new List<string>();//核算项目所在表
            List<string> arZLBH = new List<string>();//核算项目类型编号
            List<string> arColumn = new List<string>();

            string is_sql = "";

            //从项目类型所在表找出核算项目所在的表名
            if (is_softtype == "航天信息A6")
            {
                // cCode is the item type code, cSQLTableName the table holding that type's items,
                // and cIDFieldName the column on gl_assistbook and gl_voucherline that stores the
                // item's cguid.
                is_sql = " select cCode,cSQLTableName,cIDFieldName from GL_AcctItemType";
                foreach (DataRow dr in GetTable(is_sql).Rows)
                {
                    arZLBH.Add(dr[0].ToString());
                    arCTable.Add(dr[1].ToString());
                    arColumn.Add(dr[2].ToString());
                }
            }

            // Both tables are cleared unconditionally, even when no item types were loaded, so
            // each run's fallback passes start from empty tables.
            is_sql = " delete from ls_hsqc";//期初会计恒等式检验余额表SQL语句
            ExecuteNoQuery(is_sql);

            is_sql = " delete from ls_wnhs";//未内核算项目会计恒等式出错的科目SQL语句
            ExecuteNoQuery(is_sql);

            for (int i = 0; i < arCTable.Count; i++)
            {
                // The table index is named after the table, while the assistbook and voucherline
                // indexes are numbered by loop position; with two types, i=0 and i=1 give suffixes
                // built from stringf(1, "") and stringf(2, "").
                is_sql = "create index  i_" + arCTable[i] + " on " + arCTable[i] + "(cguid)";
                ExecuteNoQuery(is_sql);
                is_sql = "create index  i_gl_assistbook" + stringf(i + 1, "") + " on gl_assistbook(" + arColumn[i] + ")";
                ExecuteNoQuery(is_sql);
                is_sql = "create index  i_gl_voucherline" + stringf(i + 1, "") + " on gl_voucherline(" + arColumn[i] + ")";
                ExecuteNoQuery(is_sql);

                // dwid and ndid are always written as the constant 1 in every insert in this file.
                is_sql = "insert into c_hsxm_zdb (dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc) select distinct 1,1,'" + arZLBH[i] + "',ccode,cname from " + arCTable[i];
                ExecuteNoQuery(is_sql);
            }
            for (int i = 0; i < arCTable.Count; i++)
            {
                // Opening amounts and quantities from gl_assistbook for the requested year and
                // month are summed per account code and item code, tagged with this type's code.
                is_sql = "insert into c_hsxm_zz (dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_sl) " +
                         "select 1,1,a.ccode,'" + arZLBH[i] + "',c.ccode,sum(b.iinitamt),sum(b.iinitqty) " +
                         "from gl_account a,gl_assistbook b," + arCTable[i] + " c " +
                         "where a.cguid=b.cacctguid and b." + arColumn[i] + "=c.cguid and (b." + arColumn[i] + "<>''" +
                         "or b." + arColumn[i] + " is not null) and b.iyear=" + beginyear + " and imonth=" + beginmonth +
                         " group by a.ccode,c.ccode";
                ExecuteNoQuery(is_sql);
            }
            for (int i = 0; i < arCTable.Count; i++)
            {

                // Joining GL_Currency keeps only accounts whose cCurGUID matches a currency row,
                // and that currency guid is stored as wbzl; grouping adds the currency so each
                // account/currency/item gets one row.
                is_sql = "insert into c_wb_hsxm_zz(dwid,ndid,kmbh,wbzl,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_f) " +
                         "select 1,1,a.ccode, a.cCurGUID,'" + arZLBH[i] + "',c.ccode,sum(b.iinitamt),sum(b.iinitamt_f) " +
                         "from gl_account a,gl_assistbook b," + arCTable[i] + " c,GL_Currency d " +
                         "where a.cguid=b.cacctguid and a.cCurGUID=d.cGUID and b." + arColumn[i] + "=c.cguid and (b." + arColumn[i] + "<>''" +
                         "or b." + arColumn[i] + " is not null) and b.iyear=" + beginyear + " and imonth=" + beginmonth +
                         " group by a.ccode,a.cCurGUID,c.ccode";
                ExecuteNoQuery(is_sql);
            }
            for (int i = 0; i < arCTable.Count; i++)
            {
                // One row per voucher line is inserted, with no aggregation, for posted vouchers
                // (istatus '1') in beginyear whose month lies between beginmonth and endmonth
                // inclusive; the line number irows becomes bh.
                is_sql = "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,dffse,dffse_f,dfsl)" +
                    "select 1,1,a.iyear,a.imonth,a.ccode,b.cname,c.irows,c.csummdispname,f.cName,c.iCurRate,d.ccode, '" + arZLBH[i] + "',e.ccode,c.idebitamt,c.idebitamt_f,c.idebitqty,c.icreditamt,c.icreditamt_f,c.icreditqty  " +
                    "from gl_voucher a,gl_vouchertype b,gl_voucherline c,gl_account d," + arCTable[i] + " e,GL_Currency f " +
                    "where a.cvoutypeguid=b.cguid and a.cguid=c.cvouguid and c.cacctguid=d.cguid and c.cCurGUID=f.cGUID and " +
                    " c." + arColumn[i] + "=e.cguid and a.iyear=" + beginyear + " and (c." + arColumn[i] + "<>''" +
                    "or c." + arColumn[i] + " is not null) and a.imonth>=" + beginmonth + " and a.imonth<=" + endmonth +
                    " and a.istatus='1'";

                ExecuteNoQuery(is_sql);
            }
            for (int i = 0; i < arCTable.Count; i++)
            {
                // The guard checks all of c_hsxm_zz, which the earlier loop has already filled
                // completely, so it gives the same answer on every iteration: only when no nonzero
                // ws_qcs exists are balances read from the GL system start year and month in
                // CO_SysInit instead of the parameters.
                is_sql = "if not exists (select ws_qcs from c_hsxm_zz where ws_qcs<>0) " +
                         " insert into ls_hsqc (kmbh,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_sl)" +
                         "select a.ccode,'" + arZLBH[i] + "',c.ccode,sum(b.iinitamt),sum(b.iinitqty) " +
                         " from gl_account a,gl_assistbook b," + arCTable[i] + " c" +
                        " where a.cguid=b.cacctguid and b." + arColumn[i] + "=c.cguid and (b." + arColumn[i] + "<>''" +
                         "or b." + arColumn[i] + " is not null) and b.iyear=(select iInitYear from CO_SysInit where cSubSysCode='GL')" +
                         " and b.imonth=(select iInitMonth from CO_SysInit where cSubSysCode='GL')" +
                         " group by a.ccode,c.ccode ";
                ExecuteNoQuery(is_sql);
            }
            for (int i = 0; i < arCTable.Count; i++)
            {
                // Under the same guard, posted voucher amounts and quantities from all years
                // before beginyear are summed per account and item into ls_wnhs; here the year is
                // compared against a quoted literal.
                is_sql = "if not exists (select ws_qcs from c_hsxm_zz where ws_qcs<>0) " +
                         "insert into ls_wnhs(kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,dffse,dffse_f,dfsl) " +
                         "select d.ccode, '" + arZLBH[i] + "',e.ccode, sum(c.idebitamt),sum(c.idebitamt_f),sum(c.idebitqty)," +
                         "sum(c.icreditamt),sum(c.icreditamt_f),sum(c.icreditqty)" +
                         " from gl_voucher a,gl_voucherline c,gl_account d," + arCTable[i] + " e " +
                         " where a.cguid=c.cvouguid and c.cacctguid=d.cguid "+
                         " and " + " c." + arColumn[i] + "=e.cguid and a.iyear<'" + beginyear + "'and (c." + arColumn[i] + "<>''" +
                         "or c." + arColumn[i] + " is not null) and a.istatus='1' group by d.ccode,e.ccode " ;
                ExecuteNoQuery(is_sql);
            }
        }

        /// <summary>
        /// Same staging targets as the method above, but it reads balances from gl_assistbalance
        /// and per-item amounts from gl_vouassistline. It also copies the type list into c_hsxm_lx.
        /// It neither clears tables nor creates indexes.
        /// </summary>
        void of_htxxa8_sql_hsxm(string beginyear, string beginmonth, string endmonth)//航天信息A8
        {
            List<string> arCTable = new List<string>();//核算项目所在表
            List<string> arZLBH = new List<string>();//核算项目类型编号
            List<string> arColumn = new List<string>();

            string is_sql = "";
            //从项目类型所在表找出核算项目所在的表名
            if (is_softtype == "航天信息A8")
            {
                // The link column name is derived from the type code: 'supp' becomes 'c' + 'sup' +
                // 'guid' = 'csupguid', 'cashflow' maps to 'ccashflowitemguid', and any other code
                // such as 'dept' becomes 'cdeptguid'.
                is_sql = "SELECT ccode as hsxmlxbh,clinktablename,case when ccode='supp' or ccode='empl' or ccode='matec' then "
                + " 'c'+left(ccode,length(ccode)-1)+'guid'" + " when " + " ccode='cashflow' then 'ccashflowitemguid'" + " else "
                + "  'c'+ccode+'guid' end as hscol FROM aos_bd_assistitem" ;
                foreach (DataRow dr in GetTable(is_sql).Rows)
                {
                    arZLBH.Add(dr[0].ToString());
                    arCTable.Add(dr[1].ToString());
                    arColumn.Add(dr[2].ToString());
                }
            }
            // This insert runs whatever is_softtype holds, unlike the metadata query above.
            is_sql = " insert into c_hsxm_lx (dwid,ndid,hsxmlxbh,hsxmlxmc) SELECT 1,1,ccode,cname FROM aos_bd_assistitem";
            ExecuteNoQuery(is_sql);

            for (int i = 0; i < arCTable.Count; i++)
            {
                is_sql = "insert into c_hsxm_zdb (dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc) select distinct 1,1,'" + arZLBH[i] + "',ccode,cname from " + arCTable[i];
                ExecuteNoQuery(is_sql);
            }
            for (int i = 0; i < arCTable.Count; i++)
            {
                // Only balance rows whose currency has itype=1 go to c_hsxm_zz; the next loop
                // sends itype=0 rows to c_wb_hsxm_zz.
                is_sql = "insert into c_hsxm_zz (dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_sl) " +
                         "select 1,1,a.ccode,'" + arZLBH[i] + "',c.ccode,sum(b.iinitamt),sum(b.iinitqty) " +
                         "from gl_account a,gl_assistbalance b," + arCTable[i] + " c,aos_bd_currency d " +
                         "where a.cguid=b.cacctguid and b." + arColumn[i] + "=c.cguid and (b." + arColumn[i] + "<>''" +
                         "or b." + arColumn[i] + " is not null) and " +
                         "  b.iyear=" + beginyear + " and imonth=" + beginmonth + " and b.ccurguid=d.cguid and d.itype=1 " +
                         " group by a.ccode,c.ccode";
                ExecuteNoQuery(is_sql);
            }

            for (int i = 0; i < arCTable.Count; i++)
            {
                // The foreign-currency table records the currency name as wbzl and groups by it,
                // so each account, currency and item gets one summed row.
                is_sql = "insert into c_wb_hsxm_zz(dwid,ndid,kmbh,wbzl,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_f) " +
                         "select 1,1,a.ccode,d.cname,'" + arZLBH[i] + "',c.ccode,sum(b.iinitamt),sum(b.iinitamt_f) " +
                         "from gl_account a,gl_assistbalance b," + arCTable[i] + " c,aos_bd_currency d " +
                         "where a.cguid=b.cacctguid and b." + arColumn[i] + "=c.cguid and (b." + arColumn[i] + "<>''" +
                         "or b." + arColumn[i] + " is not null) and " +
                         "  b.iyear=" + beginyear + " and imonth=" + beginmonth + " and b.ccurguid=d.cguid and d.itype=0 " +
                         " group by a.ccode,d.cname,c.ccode";
                ExecuteNoQuery(is_sql);
            }
            for (int i = 0; i < arCTable.Count; i++)
            {
                // Amounts and quantities come from the assist line g, not the voucher line c, so a
                // voucher line split across several items yields one row per split; g.irows is
                // stored as hsxmxh.
                is_sql = "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,dffse,dffse_f,dfsl,hsxmxh)" +
                    "select 1,1,a.iyear,a.imonth,a.ccode,b.cname,c.irows,c.csummary,f.cName,c.iexchangeRate,d.ccode, '" + arZLBH[i] + "',e.ccode,g.idebitamt,g.idebitamt_f,g.idebitqty,g.icreditamt,g.icreditamt_f,g.icreditqty,g.irows  " +
                    "from gl_voucher a,gl_vouchertype b,gl_voucherline c,gl_account d," + arCTable[i] + " e,aos_bd_currency f,gl_vouassistline g " +
                    "where c.cguid=g.cvoucherlineguid and a.cvoutypeguid=b.cguid and a.cguid=c.cvouguid and c.cacctguid=d.cguid and c.cCurGUID=f.cGUID and " +
                    " g." + arColumn[i] + "=e.cguid and a.iyear=" + beginyear + " and (g." + arColumn[i] + "<>''" +
                    "or g." + arColumn[i] + " is not null) and a.imonth>=" + beginmonth + " and a.imonth<=" + endmonth +
                    " and a.istatus='1'";

                ExecuteNoQuery(is_sql);
            }
        }

        /// <summary>
        /// Argument order differs from the other methods (endmonth first); zth filters HOS_ID and
        /// zbh filters COPY_CODE throughout.
        /// </summary>
        void of_imedicalhrp85_hsxm(string endmonth, string beginmonth, string beginyear, string zth, string zbh)//东华医为iMedical HRP 8.5
        {
            List<string> arCTable = new List<string>();//核算项目所在表
            List<string> arZLBH = new List<string>();//核算项目类型编号
            List<string> ar_ZLMC = new List<string>();//核算项目类型名称
            List<string> arMC = new List<string>();//核算项目名称
            List<string> arColumn = new List<string>();//表列名
            List<string> arColumn_left = new List<string>();//表左对应列名
            List<string> arColumn_right = new List<string>();//表右对应列名
            string is_sql = "";

            // Null becomes empty, and each single quote is doubled so the values can sit inside
            // the quoted SQL literals below, e.g. O'K becomes O''K.
            zth = (zth ?? "").Replace("'", "''");
            zbh = (zbh ?? "").Replace("'", "''");

            //从项目类型所在表找出核算项目所在的表名
            if (is_softtype == "东华医为iMedical HRP 8.5")
            {
                // COLUMN_CHECK + '_id' yields the link column on the ledger and voucher check
                // tables (a COLUMN_CHECK of 'dept' gives 'dept_id'), and COLUMN_ID is the matching
                // column on the item table.
                is_sql = "select CHECK_TYPE_ID,CHECK_TYPE_NAME,CHECK_TABLE," +
                         "COLUMN_CODE,COLUMN_NAME,COLUMN_CHECK+'_id',COLUMN_ID"+
                          " from ACC_CHECK_TYPE" +
                         " where HOS_ID='" + zth + "' and copy_code='" + zbh + "' ";
                foreach (DataRow dr in GetTable(is_sql).Rows)
                {
                    arZLBH.Add(dr[0].ToString());
                    ar_ZLMC.Add(dr[1].ToString());
                    arCTable.Add(dr[2].ToString());
                    arColumn.Add(dr[3].ToString());
                    arMC.Add(dr[4].ToString());
                    arColumn_left.Add(dr[5].ToString());
                    arColumn_right.Add(dr[6].ToString());
                }
            }

            for (int i = 0; i < arCTable.Count; i++)
            {
                // COLUMN_CODE and COLUMN_NAME name the code and name columns of the item table;
                // only items with is_stop=0 for this hospital are copied.
                is_sql = "insert into c_hsxm_zdb (dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc) " +
                     "select distinct 1,1,'" + arZLBH[i] + "',"+ arColumn[i] + "," + arMC[i] +
                     " from " + arCTable[i] +
                    " where is_stop=0" +
                    " and HOS_ID='" + zth + "' ";
                ExecuteNoQuery(is_sql);
            }

            for (int i = 0; i < arCTable.Count; i++)
            {
                // Direction comes from SUBJ_DIRE, with 0 mapped to debit and anything else to
                // credit. BAL_OS is summed for ACC_MONTH = beginmonth, and the quantity is always
                // written as 0. Subject, ledger and item rows must share HOS_ID, and subject and
                // ledger rows must also share COPY_CODE and ACC_YEAR.
                is_sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc,jdfx,ws_qcs, ws_qcs_sl) " +
                         " select 1,1,a.SUBJ_CODE" +
                         ",'" + arZLBH[i] + "','" + ar_ZLMC[i] + "',b." + arColumn[i] + ",b." + arMC[i] + ",case a.SUBJ_DIRE when 0 then '借' else '贷'" +
                         " end,sum(c.BAL_OS),0" +
                         " from ACC_SUBJ a," + arCTable[i] + " b" +
                         ",ACC_LEDER_CHECK c" +
                         " where c.SUBJ_CODE=a.SUBJ_CODE " +
                         " and c.HOS_ID=a.HOS_ID and c.COPY_CODE=a.COPY_CODE and c.ACC_YEAR=a.ACC_YEAR" +
                         " and b.HOS_ID=c.HOS_ID" +
                         "  and c." + arColumn_left[i] + "=b." + arColumn_right[i] + "" +
                         " and a.ACC_YEAR='" + beginyear + "' and c.ACC_MONTH=" + beginmonth + "" +
                         "  and c.HOS_ID='" + zth + "' and c.COPY_CODE='" + zbh + "' and b.is_stop=0 " +
                         " group by a.SUBJ_CODE,b." + arColumn[i] + ",b." + arMC[i] + ",a.SUBJ_DIRE";
                ExecuteNoQuery(is_sql);
            }
            for (int i = 0; i < arCTable.Count; i++)
            {
                // Only vouchers with state 99 are taken. Currency is fixed to 'RMB', rate to 1,
                // and quantities and unit prices to 0. VOUCH_ROW comes from ACC_VOUCH_DETAIL,
                // matched through vouch_detail_id.
                is_sql = " insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,kmbh,hbzl,hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc,hsxmxh,hl,jffse,jffse_f,jfsl,jfdj,dffse,dffse_f,dfsl,dfdj)" +
                            " select 1,1,a.ACC_YEAR,a.ACC_MONTH,a.VOUCH_NO,d.VOUCH_TYPE_NAME,bb.VOUCH_ROW,b.SUMMARY,b.SUBJ_CODE,'RMB','" + arZLBH[i] + "','" + ar_ZLMC[i] + "',c." + arColumn[i] + ",c." + arMC[i] + "," +
                            "b. sort_code,1,b.DEBIT,b.DEBIT_W,0,0,b.CREDIT,b.CREDIT_W,0,0   " +
                            " from " +
                            "ACC_VOUCH_DETAIL bb," +
                            "ACC_VOUCH a,ACC_VOUCH_CHECK b,ACC_VOUCH_TYPE d," + arCTable[i] + "  c,ACC_SUBJ e" +
                            " where " +
                            " a.VOUCH_TYPE_CODE=d.VOUCH_TYPE_CODE " +
                            " and a.COPY_CODE=d.COPY_CODE and a.HOS_ID=d.HOS_ID " +
                            " and a.VOUCH_ID=b.VOUCH_ID " +
                            " and a.COPY_CODE=b.COPY_CODE and a.HOS_ID=b.HOS_ID" +
                            " and b." + arColumn_left[i] + "=c." + arColumn_right[i] + " " +
                            " and b.HOS_ID=c.HOS_ID" +
                            " and a.VOUCH_ID=bb.VOUCH_ID " +
                            " and  b.vouch_detail_id=bb.vouch_detail_id" +
                             " and b.SUBJ_CODE= e.SUBJ_CODE " +
                            " and b.HOS_ID= e.HOS_ID " +
                            " and b.COPY_CODE=e.COPY_CODE" +
                            " and c.is_stop=0 AND a.state=99 and " +
                            " a.ACC_YEAR='" + beginyear + "' and a.ACC_MONTH>=" + beginmonth + " and a.ACC_MONTH<=" + endmonth + "" +
                            " and a.HOS_ID='" + zth + "' and a.COPY_CODE='" + zbh + "'";
                ExecuteNoQuery(is_sql);
            }
        }

        /// <summary>
        /// Fills c_hsxm_zdb for the source types not handled above. A per-type metadata query fills
        /// arCTable and up to four column lists by index. Then one insert runs per entry, and for
        /// one group a second pass fills in item names.
        /// </summary>
        void of_insert_zdb()
        {
            string is_sql = "";
            List<string> arCTable = new List<string>();//核算项目代码所在表
            List<string> arColumn_1 = new List<string>();//表列名1
            List<string> arColumn_2 = new List<string>();//表列名2
            List<string> arColumn_3 = new List<string>();//表列名3
            List<string> arColumn_4 = new List<string>();//表列名4

            // For this group only table names are read from fitem; items get type code '5', a code
            // of upper(citem_class) + '/' + upper(item code), and an empty name that the last loop
            // fills.
            if (is_softtype == "用友8.X\\用友财务通" || is_softtype == "用友U8_10.X" || is_softtype == "用友普及型Erp-U6" || is_softtype == "用友U8+ 16.100")
            {
                is_sql = "select ctable from fitem";
                foreach (DataRow dr in GetTable(is_sql).Rows)
                {
                    arCTable.Add(dr[0].ToString());
                }
            }
            if (is_softtype == "浩天财税通v5标准版")
            {
                // Each row gives the type code, code column, name column and item table; rows
                // whose MC matches the LIKE pattern are skipped.
                is_sql = "select DM , FIELDCODE , FIELDNAME , TABLENAME from zw_xmdzb where MC not like '%固定资产%'";
                foreach (DataRow dr in GetTable(is_sql).Rows)
                {
                    arColumn_1.Add(dr[0].ToString());
                    arColumn_2.Add(dr[1].ToString());
                    arColumn_3.Add(dr[2].ToString());
                    arCTable.Add(dr[3].ToString());
                }
            }
            if (is_softtype == "神州数码易拓ERP")
            {
                is_sql = "select ahe01 , ahe05 , ahe07 , ahe04 from Ahe_file";
                foreach (DataRow dr in GetTable(is_sql).Rows)
                {
                    arColumn_1.Add(dr[0].ToString());
                    arColumn_2.Add(dr[1].ToString());
                    arColumn_3.Add(dr[2].ToString());
                    arCTable.Add(dr[3].ToString());
                }
            }
            if (is_softtype == "北京智邦国际ERP")
            {
                // Only rows with del = 1 are read; colid goes to arColumn_4 and later serves both
                // as a fallback item code and as the filter key.
                is_sql = "select isdef , colid , colcode , colname , tbname from f_assistsubject where del =1 ";
                foreach (DataRow dr in GetTable(is_sql).Rows)
                {
                    arColumn_1.Add(dr[0].ToString());
                    arColumn_4.Add(dr[1].ToString());
                    arColumn_2.Add(dr[2].ToString());
                    arColumn_3.Add(dr[3].ToString());
                    arCTable.Add(dr[4].ToString());
                }
            }
            if (is_softtype == "用友7.2")
            {
                is_sql = "select citem_id from g_item";
                foreach (DataRow dr in GetTable(is_sql).Rows)
                {
                    arCTable.Add(dr[0].ToString());
                }
            }

            if (is_softtype == "A9财务管理软件" || is_softtype == "A9财务管理软件(无账套)")
            {
                // An empty is_ztdm is replaced with "0001" and written back to the shared field,
                // so later code sees the default too.
                if (is_ztdm == "")
                {
                    is_ztdm = "0001";
                }
                string is_table1 = "tz" + is_ztdm + "_hsxmlb";
                string is_table2 = "tz" + is_ztdm + "_hsxmmx";
                // The detail table name is built inside SQL: with is_ztdm "0001" and lbbh '01',
                // the row's first column is 'tz0001_hsxmmx01'.
                is_sql = "select '" + is_table2 + "'+lbbh,lbbh from " + is_table1;

                foreach (DataRow dr in GetTable(is_sql).Rows)
                {
                    arCTable.Add(dr[0].ToString());
                    arColumn_1.Add(dr[1].ToString());
                }
            }

            for (int i = 0; i < arCTable.Count; i++)
            {
                // arCTable is filled only by the branches above, and each has a matching branch in
                // this loop, so is_sql always holds this iteration's statement when ExecuteNoQuery
                // runs.
                if (is_softtype == "用友8.X\\用友财务通" || is_softtype == "用友U8_10.X" || is_softtype == "用友普及型Erp-U6" || is_softtype == "用友U8+ 16.100")
                {
                    // The inventory table is read through cinvcode and cinvname, and every other
                    // item table through citemcode and citemname.
                    if (arCTable[i] == "inventory")
                    {
                       is_sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc) select distinct 1,1,'5',upper(a.citem_class) +'/' +upper(b.cinvcode),'' from fitem a, " + arCTable[i] + " b where a.ctable ='" + arCTable[i] + "'";
                    }
                    else
                    {
                        is_sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc) select  distinct 1,1,'5',upper(a.citem_class) +'/' +upper(b.citemcode),'' from fitem a, " + arCTable[i] + " b where a.ctable ='" + arCTable[i] + "'";
                    }
                }
                if (is_softtype == "用友7.2")
                {
                    // Type code '4'. Items come from the table g_itemss plus the id, with code
                    // citem_id + '/' + field0 and name citem_name + '/' + field2.
                    is_sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc) select 1,1,'4',a.citem_id+'/'+convert(varchar(10),b.field0),a.citem_name+'/'+b.field2 from g_item a, g_itemss" + arCTable[i] + " b where a.citem_id='" + arCTable[i] + "'";
                }
                if (is_softtype == "A9财务管理软件" || is_softtype == "A9财务管理软件(无账套)")
                {
                    // Only rows with sfmj = 0 are copied, trimming mxbh as the code and using mxqm
                    // as the name.
                    is_sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc) select 1,1,'" + arColumn_1[i] + "',rtrim(mxbh),mxqm from " + arCTable[i] + " where sfmj=0";
                }
                if (is_softtype == "浩天财税通v5标准版" || is_softtype == "神州数码易拓ERP")
                {
                    is_sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc) select distinct 1,1,'" + arColumn_1[i] + "',rtrim(" + arColumn_2[i] + ")," + arColumn_3[i] + "  from " + arCTable[i] + "";
                }
                if (is_softtype == "北京智邦国际ERP")
                {
                    // The code is the trimmed code column, or the id cast to varchar(100) when the
                    // code is null or blank. The id is also kept in other1. Only items whose id
                    // appears in temp_hszd for this type are copied, so that table has to be
                    // filled before this runs.
                    is_sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc,other1) select distinct 1,1,'" + arColumn_1[i] +
                        "',case when isnull(rtrim(" + arColumn_2[i] + "),'')=''" +
                        " then cast(" + arColumn_4[i] + " as varchar(100))" +
                        " else rtrim(" + arColumn_2[i] + ") end," + arColumn_3[i] +
                        "," + arColumn_4[i] + "  from " + arCTable[i] + " where " + arColumn_4[i] +
                        " in (select assistid from temp_hszd where assistsubject='" + arColumn_1[i] + "' )";
                }
                ExecuteNoQuery(is_sql);
            }

            //补充核算项目名称
            for (int i = 0; i < arCTable.Count; i++)
            {
                // Rows are matched on the same code expression used at insert time plus type '5'.
                // The name is cut to 40 characters: citem_name 'Proj' and item name 'Alpha' give
                // 'Proj/Alpha'.
                if (is_softtype == "用友8.X\\用友财务通" || is_softtype == "用友U8_10.X" || is_softtype == "用友普及型Erp-U6" || is_softtype == "用友U8+ 16.100")
                {
                    if (arCTable[i] == "inventory")
                    {
                        is_sql = "update  c_hsxm_zdb set hsxmmc=left(a.citem_name +'/' +b.cinvname ,40)  from fitem a, " + arCTable[i] + " b where a.ctable ='" + arCTable[i] + "'" +
                                 " and upper(a.citem_class) +'/' +upper(b.cinvcode)=c_hsxm_zdb.hsxmbh and c_hsxm_zdb.hsxmlxbh='5'  ";
                    }
                    else
                    {
                        is_sql = "update  c_hsxm_zdb set hsxmmc=left(a.citem_name +'/' +b.citemname ,40)  from fitem a, " + arCTable[i] + " b where a.ctable ='" + arCTable[i] + "'" +
                                 " and upper(a.citem_class) +'/' +upper(b.citemcode)=c_hsxm_zdb.hsxmbh and c_hsxm_zdb.hsxmlxbh='5'   ";
                    }
                    ExecuteNoQuery(is_sql);
                }
            }
        }
    }
}
