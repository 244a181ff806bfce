/*
 * Copies chart-of-account, category item balance and voucher-line data from several source
 * accounting databases into the c_hsxm_lx, c_hsxm_zz, c_wb_hsxm_zz, t_hsmx, c_cwkmk and c_cwpz
 * tables. There is one method per source package, and each reads its metadata only when the shared
 * is_softtype field equals that method's literal. Each method first fills parallel lists from
 * metadata queries, where index i in one list matches index i in the others. It then loops over
 * them, building SQL by concatenation: table and column names come from category codes and
 * beginyear, and the SQL runs through ExecuteNoQuery. Every insert here writes the constant pair
 * 1,1 into dwid,ndid.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace RenreZa.Tallanex
{
    public partial class ClassTallanex
    {
        /// <summary>
        /// Loads the active fi_acc_type rows, then runs one grouped insert into c_hsxm_zz per row;
        /// beginmonth and endmonth are accepted but not referenced.
        /// </summary>
        void of_lccw_sql_hsxm(string beginyear, string beginmonth, string endmonth)
        {
            // Parallel lists: lst_xmbh holds fi_acc_type.no, which becomes a column-name suffix,
            // and lst_xmlbbh holds fi_acc_type.name, which is stored as hsxmlxbh; both are filled
            // in the same row order.
            var lst_xmbh = new System.Collections.Generic.List<string>();
            var lst_xmlbbh = new System.Collections.Generic.List<string>();
            string sql = "";

            // When is_softtype does not match, both lists stay empty and the loop below runs zero
            // times, so nothing is written.
            if (is_softtype == "立成财务管理软件V1.0")
            {
                sql = "SELECT no,name FROM fi_acc_type where  deleted=0";
                foreach (DataRow dr in GetTable(sql).Rows)
                {
                    lst_xmbh.Add(dr[0].ToString());
                    lst_xmlbbh.Add(dr[1].ToString());
                }
            }

            for (int i = 0; i < lst_xmlbbh.Count; i++)
            {
                // The no value picks the column pair, so no "2" reads a.acc_type_no2 and
                // a.acc_type_name2; the "> ''" test keeps only rows with a non-empty code, and
                // balances are summed per account code, item and account_type, with isnull turning
                // missing values into 0.
                sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,hsxmmc,jdfx,ws_qcs,ws_qcs_sl) "
                    + "select 1,1,replace(b.account_code,'','.'),'" + lst_xmlbbh[i] + "',a.acc_type_no" + lst_xmbh[i] + "," +
                    "a.acc_type_name" + lst_xmbh[i] + ",b.account_type,sum(isnull(a.init_balance,0)),sum(isnull(a.qty_init_balance,0)) " +
                    "from fi_accout_detail_init a,fi_account b " +
                    "where b.uid=a.account_id and a.acc_type_no" + lst_xmbh[i] + "> '' " +
                    "group by replace(b.account_code,'','.'),a.acc_type_no" + lst_xmbh[i] + ",a.acc_type_name" + lst_xmbh[i] + ",b.account_type";

                ExecuteNoQuery(sql);
            }
        }

        /// <summary>
        /// Builds item types, opening balances and voucher detail from year-suffixed tables for
        /// custom-item categories and for business-dictionary entities; every table name depends on
        /// beginyear, so "2021" addresses FIGLAssBalance2021 and so on.
        /// </summary>
        void of_lcgscloud2110_hsxm(string beginyear, string beginmonth, string endmonth)
        {
            string sql = "";
            var lst_xmbh = new System.Collections.Generic.List<string>();
            var lst_bh_jg = new System.Collections.Generic.List<string>();
            var lst_hscol = new System.Collections.Generic.List<string>();
            var lst_hscol_jg = new System.Collections.Generic.List<string>();
            var lst_hsmxcol = new System.Collections.Generic.List<string>();
            var lst_tablename = new System.Collections.Generic.List<string>();
            var lst_EntityCodeProp = new System.Collections.Generic.List<string>();
            var lst_EntityNameProp = new System.Collections.Generic.List<string>();
            var lst_EntityIDProp = new System.Collections.Generic.List<string>();

            if (is_softtype == "浪潮GS cloud2110")
            {
                // Business-dictionary types use FIBizAccRalt.code as hsxmlxbh, which matches the
                // lst_hscol[i] value written later into c_hsxm_zz and t_hsmx.
                sql = "insert into c_hsxm_lx(dwid,ndid,hsxmlxbh,hsxmlxmc) "
                    + "select 1,1,b.code,b.Name_CHS  FROM FIBizAccRalt b ";
                ExecuteNoQuery(sql);

                // Custom categories use Name_CHS as both number and name, which matches the
                // c.name_chs value written as hsxmlxbh in the category inserts below; the accorgid
                // filter keeps categories with no organisation or one tied to a ledger listed in
                // c_zdb.
                sql = "insert into c_hsxm_lx(dwid,ndid,hsxmlxbh,hsxmlxmc) "
                    + "SELECT distinct  1,1,Name_CHS ,Name_CHS  FROM BFCustomItemCategory" + beginyear +
                    " where isnull(rtrim(accorgid),'')='' or accorgid in (select  accorgid from bfLedger where id in (select zth from c_zdb)) ";
                ExecuteNoQuery(sql);

                // Each category code yields a column name in the balance and assistance tables, so
                // code 03 gives column specateid03; only lst_bh_jg drives the loops below.
                sql = "SELECT distinct  code,'specateid'+code FROM BFCustomItemCategory" + beginyear +
                    " where isnull(accorgid,'')='' or accorgid in (select  accorgid from bfLedger where id in (select zth from c_zdb))";
                foreach (DataRow dr in GetTable(sql).Rows)
                {
                    lst_xmbh.Add(dr[0].ToString());
                    lst_bh_jg.Add(dr[1].ToString());
                }

                // Each row gives a dictionary code and two derived column names: 'bizdict'+code in
                // FIGLAssBalance and 'bizdictcateid'+code in fiGLAccDocAssistance. It also gives
                // the entity table and the code, name and id fields to join on, and '_CHS' is
                // appended to the name field.
                sql = "select distinct   b.code,'bizdict'+b.code as hscol,'bizdictcateid'+b.code as hsmxcol," +
                    "a.tablename,a.EntityCodeProp,EntityNameProp+'_CHS' AS NM,EntityIDProp " +
                    " FROM BFBizDict4FAConf a, FIBizAccRalt b where a.EntityID=b.BizDictEntity ";
                foreach (DataRow dr in GetTable(sql).Rows)
                {
                    lst_hscol.Add(dr[0].ToString());
                    lst_hscol_jg.Add(dr[1].ToString());
                    lst_hsmxcol.Add(dr[2].ToString());
                    lst_tablename.Add(dr[3].ToString());
                    lst_EntityCodeProp.Add(dr[4].ToString());
                    lst_EntityNameProp.Add(dr[5].ToString());
                    lst_EntityIDProp.Add(dr[6].ToString());
                }
            }

            // Opening balances per custom category: for each derived column an index is created,
            // the insert runs, and the index is dropped, all against FIGLAssBalance<year>.
            for (int i = 0; i < lst_bh_jg.Count; i++)
            {
                // The index is created only when at least one row has a non-blank value in this
                // category column, and the same guard wraps the insert.
                sql = "if exists(select accperiodcode from FIGLAssBalance" + beginyear + " where isnull(rtrim(" + lst_bh_jg[i] + ") ,'')>'') create index i_" + lst_bh_jg[i] + " on FIGLAssBalance" + beginyear + "(accperiodcode," + lst_bh_jg[i] + " )";
                ExecuteNoQuery(sql);

                // beginmonth is spliced in unquoted, so it has to be a bare period code; rows are
                // summed per account title, category and item, with jdfx fixed to the literal '借'.
                sql = "if exists(select accperiodcode from FIGLAssBalance" + beginyear + " where isnull(rtrim(" + lst_bh_jg[i] + ") ,'')>'')  " +
                    "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc,jdfx,ws_qcs,ws_qcs_sl) " +
                    "select 1,1,a.acctitlecode,c.name_chs,c.name_chs,b.cusitemcode,b.cusitemname_chs ,'借',sum(a.beginbalanceamt),sum(a.beginbalanceqty)" +
                    " from FIGLAssBalance" + beginyear + " a,BFCustomItem" + beginyear + " b,BFCustomItemCategory" + beginyear + " c where  a." + lst_bh_jg[i] +
                    "=b.id and b.cusitemcategory=c.id  and a.accperiodcode=" + beginmonth + "  and   isnull(rtrim(a." + lst_bh_jg[i] + ") ,'')>'' group by acctitlecode,c.name_chs,b.cusitemcode,b.cusitemname_chs ";
                ExecuteNoQuery(sql);

                // Drops the index made at the start of this iteration, so the next run can create
                // an index of the same name again.
                sql = "drop index FIGLAssBalance" + beginyear + ". i_" + lst_bh_jg[i];
                ExecuteNoQuery(sql);
            }

            // Voucher detail per custom category, bracketed by an index on
            // fiGLAccDocAssistance<year>(AccDocID, accdocentryid, column) that matches the join
            // keys used below.
            for (int i = 0; i < lst_bh_jg.Count; i++)
            {
                sql = "if exists(select AccDocID from  fiGLAccDocAssistance" + beginyear + " where isnull(rtrim(" + lst_bh_jg[i] + ") ,'')>'') " +
                    " create index i_" + lst_bh_jg[i] + " on fiGLAccDocAssistance" + beginyear + "(AccDocID,accdocentryid," + lst_bh_jg[i] + " )";
                ExecuteNoQuery(sql);

                // LendingDirection 1 fills the jf columns and 2 fills the df columns, and any
                // other value leaves both at 0. An assistance row with Amount 50 and direction 2
                // gives jffse 0 and dffse 50. Periods run from beginmonth to endmonth inclusive.
                sql = " if exists(select AccDocID from  fiGLAccDocAssistance" + beginyear + " where isnull(rtrim(" + lst_bh_jg[i] + ") ,'')>'') "
                    + "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,hbzl,hl,sm,kmbh,hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc,hsxmxh,"
                    + "jffse,jffse_f,jfsl,jfdj,dffse,dffse_f ,dfsl,dfdj) "
                    + "SELECT 1,1,a.year,a.AccPeriodCode,a.AccDocCode,c.Name_CHS,b.AccEntryCode,d.Name_CHS,b.ExchangeRate,"
                    + "b.Abstract,b.AccTitleCode,f.name_chs,f.name_chs,ee.cusitemcode,ee.cusitemname_chs,e.id,"
                    + "  case when e.LendingDirection=1 then e.Amount else 0 end,"
                    + "case when e.LendingDirection=1 then e.ForeignCurrency else 0 end,"
                    + "case when e.LendingDirection=1 then e.Quantity else 0 end,"
                    + "case when e.LendingDirection=1 then e.UnitPrice else 0 end, "
                    + "case when e.LendingDirection=2 then e.Amount else 0 end,"
                    + "case when e.LendingDirection=2 then e.ForeignCurrency else 0 end,"
                    + "case when e.LendingDirection=2 then e.Quantity else 0 end,"
                    + "case when e.LendingDirection=2 then e.UnitPrice else 0 end   "
                    + "from fiGLAccountingDocument" + beginyear + " a,fiGLAccDocEntry" + beginyear + " b,FIGLAccDocType" + beginyear
                    + " c,bfCurrency d,fiGLAccDocAssistance" + beginyear + " e,BFCustomItem" + beginyear + " ee,BFCustomItemCategory" + beginyear + " f "
                    + " where a.ID=b.AccDocID and a.AccDocTypeID=c.ID and b.CurrencyID=d.ID and a.ID=e.AccDocID and b.id=e.accdocentryid " +
                    "and ee.cusitemcategory=f.id and e." + lst_bh_jg[i] + "=ee.id  and a.AccPeriodCode between " + beginmonth + " and " + endmonth + " ";
                ExecuteNoQuery(sql);

                sql = "drop index  fiGLAccDocAssistance" + beginyear + ". i_" + lst_bh_jg[i];
                ExecuteNoQuery(sql);
            }

            // Creates an index named id on the id column of each dictionary entity table before
            // the joins below; these indexes are not dropped in this method.
            for (int i = 0; i < lst_hscol.Count; i++)
            {
                sql = "create index id on   " + lst_tablename[i] + " (id) ";
                ExecuteNoQuery(sql);
            }

            // Opening balances per dictionary entity: the balance column 'bizdict'+code is joined
            // to the entity table on its id field, and the entity's code and name fields supply
            // hsxmbh and hsxmmc.
            for (int i = 0; i < lst_hscol.Count; i++)
            {
                sql = "if exists(select accperiodcode from FIGLAssBalance" + beginyear + " where isnull(rtrim(" + lst_hscol_jg[i] + ") ,'')>'') create index i_" + lst_hscol_jg[i] + " on FIGLAssBalance" + beginyear + "(accperiodcode," + lst_hscol_jg[i] + " )";
                ExecuteNoQuery(sql);

                // Unlike the category insert, this one has no blank-value test in its WHERE
                // clause; it depends on the equality join against the entity id field to drop rows
                // with no matching entity.
                sql = "if exists(select accperiodcode from FIGLAssBalance" + beginyear + " where isnull(rtrim(" + lst_hscol_jg[i] + ") ,'')>'')  " +
                    "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,hsxmmc,jdfx,ws_qcs,ws_qcs_sl) " +
                    "select 1,1,a.acctitlecode, '" + lst_hscol[i] + "',b." + lst_EntityCodeProp[i] + ",b." + lst_EntityNameProp[i] + " " +
                    ",'借',sum(a.beginbalanceamt),sum(a.beginbalanceqty) from FIGLAssBalance" + beginyear + " a," + lst_tablename[i] +
                    " b where  a." + lst_hscol_jg[i] + "=b." + lst_EntityIDProp[i] + "   and a.accperiodcode=" + beginmonth +
                    " group by a.acctitlecode,b." + lst_EntityCodeProp[i] + ",b." + lst_EntityNameProp[i] + " ";
                ExecuteNoQuery(sql);

                sql = "drop index FIGLAssBalance" + beginyear + ". i_" + lst_hscol_jg[i];
                ExecuteNoQuery(sql);

            }

            // Voucher detail per dictionary entity uses the 'bizdictcateid'+code column, indexed
            // for the duration of the insert and then dropped.
            for (int i = 0; i < lst_hscol.Count; i++)
            {
                sql = "if exists(select AccDocID from  fiGLAccDocAssistance" + beginyear + " where isnull(rtrim(" + lst_hsmxcol[i] + ") ,'')>'') " +
                    "  create index i_" + lst_hsmxcol[i] + " on fiGLAccDocAssistance" + beginyear + "(AccDocID,accdocentryid," + lst_hsmxcol[i] + " )";
                ExecuteNoQuery(sql);

                // Same debit and credit split on LendingDirection as the category detail, but
                // hsxmlxbh is the dictionary code and hsxmlxmc is not filled.
                sql = "if exists(select AccDocID from  fiGLAccDocAssistance" + beginyear + " where isnull(rtrim(" + lst_hsmxcol[i] + ") ,'')>'')  "
                    + "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,hbzl,hl,sm,kmbh,hsxmlxbh,hsxmbh,hsxmmc,hsxmxh,jffse,"
                    + "jffse_f,jfsl,jfdj,dffse,dffse_f ,dfsl,dfdj) "
                    + "SELECT 1,1,a.year,a.AccPeriodCode,a.AccDocCode,c.Name_CHS,b.AccEntryCode,d.Name_CHS,b.ExchangeRate,"
                    + "b.Abstract,b.AccTitleCode, '" + lst_hscol[i] + "',f." + lst_EntityCodeProp[i] + " ,f." + lst_EntityNameProp[i] + ",e.id," +
                    "  case when e.LendingDirection=1 then e.Amount else 0 end,"
                    + "case when e.LendingDirection=1 then e.ForeignCurrency else 0 end,"
                    + "case when e.LendingDirection=1 then e.Quantity else 0 end,"
                    + "case when e.LendingDirection=1 then e.UnitPrice else 0 end, "
                    + "case when e.LendingDirection=2 then e.Amount else 0 end,"
                    + "case when e.LendingDirection=2 then e.ForeignCurrency else 0 end,"
                    + "case when e.LendingDirection=2 then e.Quantity else 0 end,"
                    + "case when e.LendingDirection=2 then e.UnitPrice else 0 end   "
                    + "from fiGLAccountingDocument" + beginyear + " a,fiGLAccDocEntry" + beginyear + " b,FIGLAccDocType" + beginyear + " c,bfCurrency d,"
                    + "fiGLAccDocAssistance" + beginyear + " e, " + lst_tablename[i] + " f  where a.ID=b.AccDocID and a.AccDocTypeID=c.ID and b.CurrencyID=d.ID"
                    + " and a.ID=e.AccDocID and b.id=e.accdocentryid and e." + lst_hsmxcol[i] + "=f." + lst_EntityIDProp[i] + "  and a.AccPeriodCode between " + beginmonth + " and " + endmonth + " ";
                ExecuteNoQuery(sql);

                sql = "drop index  fiGLAccDocAssistance" + beginyear + ". i_" + lst_hsmxcol[i];
                ExecuteNoQuery(sql);
            }

        }
        /// <summary>
        /// For each item category this adds a per-category column to the year's balance and detail
        /// tables and cuts that category's item code out of the combined xmbh field. It then writes
        /// opening balances, foreign-currency balances and voucher detail. sfsh controls whether
        /// only rows with a non-empty zwpzk_fhr are taken.
        /// </summary>
        void of_lcmygseries_oracle_hsxm(string zth, string beginyear, string beginmonth, string endmonth, string sfsh)
        {
            var lst_xmbh = new System.Collections.Generic.List<string>();
            var lst_xmlbbh = new System.Collections.Generic.List<string>();
            string sql = "";

            if (is_softtype == "浪潮myGS GSeries")
            {
                // lst_xmbh receives the integer lsxmlb_lbxh, which gives the slice position, and
                // lst_xmlbbh receives the category code lsxmlb_lbbh; both table names carry the
                // year through the :beginyear placeholder given to f_replace.
                sql = "select distinct convert(integer,b.lsxmlb_lbxh),b.lsxmlb_lbbh " +
                    "from lshsxm:beginyear a,lsxmlb:beginyear b where  a.lshsxm_lbbh=b.lsxmlb_lbbh";
                sql = f_replace(sql, ":beginyear", beginyear);
                foreach (DataRow dr in GetTable(sql).Rows)
                {
                    lst_xmbh.Add(dr[0].ToString());
                    lst_xmlbbh.Add(dr[1].ToString());
                }
            }

            for (int i = 0; i < lst_xmlbbh.Count; i++)
            {
                // The new column is named after the category code, so category 02 adds xmbh02 to
                // zwfzye<year> and zwfzys<year>.
                sql = "alter table zwfzye" + beginyear + " add xmbh" + lst_xmlbbh[i] + " varchar(20)";
                ExecuteNoQuery(sql);
                sql = "create index i_zwfzyexmbh" + lst_xmlbbh[i] + " on zwfzye" + beginyear + "(xmbh" + lst_xmlbbh[i] + ",zwfzye_kjqj,zwfzye_kjnd)";
                ExecuteNoQuery(sql);
                sql = "alter table zwfzys" + beginyear + " add xmbh" + lst_xmlbbh[i] + " varchar(20)";
                ExecuteNoQuery(sql);
                sql = "create index i_zwfzysxmbh" + lst_xmlbbh[i] + " on zwfzys" + beginyear + "(zwfzys_pznm,zwfzys_flnm,xmbh" + lst_xmlbbh[i] + ")";
                ExecuteNoQuery(sql);

                // Slice width is taken as the length of one item code in the category, so all item
                // codes in a category are assumed to share that length.
                sql = "select top 1 len(lshsxm_xmbh) from lshsxm" + beginyear + " where lshsxm_lbbh='" + lst_xmlbbh[i] + "'";
                string xmlen = Fetch(sql);
                // The start position is built as the text "(n-1)*len+n" and evaluated by the
                // database. With n=2 and len=4 this gives 1*4+2=6, so characters 6 to 9 are taken;
                // with n=1 it gives 1 to 4, leaving one character between consecutive slices.
                sql = "update zwfzye" + beginyear + " set xmbh" + lst_xmlbbh[i] + "=substr(zwfzye_xmbh," + stringf(integer(lst_xmbh[i]) - 1, "") + "*" + xmlen + "+" + lst_xmbh[i] + "," + xmlen + ")  where len(zwfzye_xmbh)>'0'";
                ExecuteNoQuery(sql);

                // Opening balances are summed from zwfzye_ncye and zwfzye_slncye for the single
                // period beginmonth of year beginyear, grouped per account, category and item.
                sql = "insert into c_hsxm_zz (dwid,ndid,hsxmlxbh,kmbh,hsxmbh,ws_qcs,ws_qcs_sl,jdfx) " +
                    "select 1,1,b.lshsxm_lbbh,a.zwfzye_kmbh,b.lshsxm_xmbh,sum(a.zwfzye_ncye) as qcs,sum(a.zwfzye_slncye),'借' from zwfzye" +
                    beginyear + " a,lshsxm" + beginyear + " b  where a.xmbh" + lst_xmlbbh[i] + "=lshsxm_xmbh and zwfzye_kjqj='" + beginmonth +
                    "' and zwfzye_kjnd ='" + beginyear + "'  and b.lshsxm_lbbh='" + lst_xmlbbh[i] + "' group by a.zwfzye_kmbh ,b.lshsxm_lbbh,b.lshsxm_xmbh ";
                ExecuteNoQuery(sql);

                // Foreign-currency balances are restricted to unit zth and to currencies whose
                // name is not the literal '人民币'; the item code is lower-cased here.
                sql = "insert into c_wb_hsxm_zz (dwid,ndid,hsxmlxbh,kmbh,hsxmbh,wbzl,ws_qcs,ws_qcs_f,jdfx) " +
                    "select 1,1,b.lshsxm_lbbh,a.zwfzye_kmbh,lower(b.lshsxm_xmbh),c.lswbzd_bzmc,sum(a.zwfzye_ncye) as qcs," +
                    "sum(case when c.lswbzd_bzmc<>'人民币' then (a.zwfzye_wbncye) else 0 end),'借' from zwfzye" + beginyear +
                    " a, lshsxm" + beginyear + " b,lswbzd c where  zwfzye_kjqj='" + beginmonth + "' and zwfzye_kjnd ='" + beginyear + "' and zwfzye_dwbh='" + zth +
                    "' and  a.xmbh" + lst_xmlbbh[i] + "=lshsxm_xmbh and b.lshsxm_lbbh='" + lst_xmlbbh[i] + "' and  a.zwfzye_wbbh=c.lswbzd_bzbh and c.lswbzd_bzmc<>'人民币'  group by a.zwfzye_kmbh ,b.lshsxm_lbbh,b.lshsxm_xmbh,c.lswbzd_bzmc ";
                ExecuteNoQuery(sql);

                // The zwfzye index is dropped once the two balance inserts have used it, while the
                // zwfzys index stays until the detail inserts finish.
                sql = " drop index  zwfzye" + beginyear + ".i_zwfzyexmbh" + lst_xmlbbh[i];
                ExecuteNoQuery(sql);

                // Same slice as for zwfzye, applied to the detail rows so that c.xmbh<code> can be
                // joined to lshsxm below.
                sql = "update zwfzys" + beginyear + " set xmbh" + lst_xmlbbh[i] + "=substr(zwfzys_xmbh," + stringf(integer(lst_xmbh[i]) - 1, "") + "*" + xmlen + "+" + lst_xmbh[i] + "," + xmlen + ")  where len(zwfzys_xmbh)>0";
                ExecuteNoQuery(sql);

                // Credit lines (zwfzys_jzfx='2') write 0 to the four jf columns and quantity,
                // price, amount and foreign amount to the df columns. Only vouchers with
                // zwpzk_zff='0' are taken, and when sfsh is 0 the zwpzk_fhr test is bypassed. hbzl
                // is blanked for currency '01', and exchange rates above 9999999.00 become 0.
                sql = "insert into t_hsmx (dwid,ndid,pzzl,pzbh,bh,kjyear,kjmonth,sm,kmbh,hsxmlxbh,hsxmbh,hbzl,hl,jfsl,jfdj,jffse,jffse_f,dfsl,dfdj,dffse,dffse_f,ywh,pjh,hsxmxh) " +
                    "select 1,1,a.zwpzk_lxbh,a.zwpzk_pzbh,case when isnumeric(b.zwpzfl_flnm)=0  then b.zwpzfl_flbh else b.zwpzfl_flnm end," +
                    "a.zwpzk_kjnd,a.zwpzk_kjqj,left(b.zwpzfl_zy,100),b.zwpzfl_kmbh,d.lshsxm_lbbh,lower(d.lshsxm_xmbh),case when c.zwfzys_wbbh='01' then '' else c.zwfzys_wbbh end," +
                    "case when c.zwfzys_hl>9999999.00 then 0 else c.zwfzys_hl end,0,0,0,0,c.zwfzys_sl,c.zwfzys_dj,c.zwfzys_je,case when b.zwpzfl_wbbh<>'01' then c.zwfzys_wb else 0 end,c.zwfzys_ywh,left(c.zwfzys_pjh,40),c.zwfzys_ysbh " +
                    "from zwpzk" + beginyear + " a,zwpzfl" + beginyear + " b,zwfzys" + beginyear + " c,lshsxm" + beginyear + " d where a.zwpzk_pznm=b.zwpzfl_pznm and b.zwpzfl_pznm=c.zwfzys_pznm and b.zwpzfl_flnm=c.zwfzys_flnm and a.zwpzk_zff='0' and (len(a.zwpzk_fhr)>0 or " + sfsh + " =0)  and c.xmbh" + lst_xmlbbh[i] + "=d.lshsxm_xmbh and a.zwpzk_kjnd='" + beginyear + "'  and a.zwpzk_kjqj>='" + beginmonth +
                    "' and a.zwpzk_kjqj<='" + endmonth + "' and d.lshsxm_lbbh='" + lst_xmlbbh[i] + "' and c.zwfzys_jzfx='2'";
                ExecuteNoQuery(sql);

                // Debit lines (zwfzys_jzfx='1') mirror the previous insert: the values land in the
                // jf columns and the df columns get 0.
                sql = "insert into t_hsmx (dwid,ndid,pzzl,pzbh,bh,kjyear,kjmonth,sm,kmbh,hsxmlxbh,hsxmbh,hbzl,hl,jfsl,jfdj,jffse," +
                    "jffse_f,dfsl,dfdj,dffse,dffse_f,ywh,pjh,hsxmxh) " +
                    "select 1,1,a.zwpzk_lxbh,a.zwpzk_pzbh,case when isnumeric(b.zwpzfl_flnm)=0  then b.zwpzfl_flbh else b.zwpzfl_flnm end,a.zwpzk_kjnd,a.zwpzk_kjqj,left(b.zwpzfl_zy,100),b.zwpzfl_kmbh,d.lshsxm_lbbh,lower(d.lshsxm_xmbh),case when c.zwfzys_wbbh='01' then '' else c.zwfzys_wbbh end,case when c.zwfzys_hl>9999999.00 then 0 else c.zwfzys_hl end,c.zwfzys_sl,c.zwfzys_dj,c.zwfzys_je,case when b.zwpzfl_wbbh<>'01' then c.zwfzys_wb else 0 end,0,0,0,0,c.zwfzys_ywh,left(c.zwfzys_pjh,40),c.zwfzys_ysbh " +
                    "from zwpzk" + beginyear + " a,zwpzfl" + beginyear + " b,zwfzys" + beginyear + " c,lshsxm" + beginyear + " d where a.zwpzk_pznm=b.zwpzfl_pznm and " +
                    "b.zwpzfl_pznm=c.zwfzys_pznm and b.zwpzfl_flnm=c.zwfzys_flnm and a.zwpzk_zff='0' and (len(a.zwpzk_fhr)>0 or " + sfsh +
                    " =0)  and c.xmbh" + lst_xmlbbh[i] + "=d.lshsxm_xmbh and a.zwpzk_kjnd='" + beginyear + "' and a.zwpzk_kjqj>='" + beginmonth + "' and a.zwpzk_kjqj<='" + endmonth + "' and d.lshsxm_lbbh='" + lst_xmlbbh[i] + "' and c.zwfzys_jzfx='1' ";
                ExecuteNoQuery(sql);

                sql = "drop index  zwfzys" + beginyear + ".i_zwfzysxmbh" + lst_xmlbbh[i] + " ";
                ExecuteNoQuery(sql);
            }

        }
        /// <summary>
        /// Same per-category slicing and loading as the year-suffixed variant, but on tables
        /// without a year suffix and with filtering on zwfzye_kjnd and zwpzk_kjnd instead; the
        /// indexes created here are not dropped in this method.
        /// </summary>
        void of_lcqyglrj70_oracle_hsxm(string zth, string beginyear, string beginmonth, string endmonth, string sfsh)
        {
            var lst_xmbh = new System.Collections.Generic.List<string>();
            var lst_xmlbbh = new System.Collections.Generic.List<string>();
            string sql = "";

            if (is_softtype == "浪潮企业管理软件7.0")
            {
                // Here both lists come from lsxmlb_lbbh, so the slice position n equals the
                // numeric value of the category code itself, e.g. code "03" gives n=3.
                sql = "select convert(integer,lsxmlb_lbbh),lsxmlb_lbbh from lsxmlb";
                foreach (DataRow dr in GetTable(sql).Rows)
                {
                    lst_xmbh.Add(dr[0].ToString());
                    lst_xmlbbh.Add(dr[1].ToString());
                }
            }

            for (int i = 0; i < lst_xmlbbh.Count; i++)
            {
                // Columns are varchar(100) and each index covers only the new column.
                sql = "alter table zwfzye add xmbh" + lst_xmlbbh[i] + " varchar(100)";
                ExecuteNoQuery(sql);
                sql = "create index i_zwfzyexmbh" + lst_xmlbbh[i] + " on zwfzye(xmbh" + lst_xmlbbh[i] + ")";
                ExecuteNoQuery(sql);
                sql = "alter table zwfzys add xmbh" + lst_xmlbbh[i] + " varchar(100)";
                ExecuteNoQuery(sql);
                sql = "create index i_zwfzysxmbh" + lst_xmlbbh[i] + " on zwfzys(xmbh" + lst_xmlbbh[i] + ")";
                ExecuteNoQuery(sql);

                sql = "select top 1 len(lshsxm_xmbh) from lshsxm where lshsxm_lbbh='" + lst_xmlbbh[i] + "'";
                string xmlen = Fetch(sql);
                sql = "update zwfzye set xmbh" + lst_xmlbbh[i] + "=substr(zwfzye_xmbh," + stringf(integer(lst_xmbh[i]) - 1, "") + "*" + xmlen + "+" + lst_xmbh[i] + "," + xmlen + ")  where len(zwfzye_xmbh)>0";
                ExecuteNoQuery(sql);

                sql = "insert into c_hsxm_zz (dwid,ndid,hsxmlxbh,kmbh,hsxmbh,ws_qcs,ws_qcs_sl,jdfx) " +
                    "select 1,1,b.lshsxm_lbbh,a.zwfzye_kmbh,b.lshsxm_xmbh,sum(a.zwfzye_ncye) as qcs,sum(a.zwfzye_slncye),'借' from zwfzye a,lshsxm b  where a.xmbh" + lst_xmlbbh[i] +
                    "=lshsxm_xmbh and zwfzye_kjqj='" + beginmonth + "' and zwfzye_kjnd ='" + beginyear + "' and b.lshsxm_lbbh='" + lst_xmlbbh[i] + "' group by a.zwfzye_kmbh ,b.lshsxm_lbbh,b.lshsxm_xmbh ";
                ExecuteNoQuery(sql);

                // Foreign balances are selected by currency code not equal to '01', and the code
                // itself is stored in wbzl with no unit filter.
                sql = "insert into c_wb_hsxm_zz (dwid,ndid,hsxmlxbh,kmbh,hsxmbh,wbzl,ws_qcs,ws_qcs_f,jdfx) " +
                    "select 1,1,b.lshsxm_lbbh,a.zwfzye_kmbh,b.lshsxm_xmbh,a.zwfzye_wbbh,sum(a.zwfzye_ncye) as qcs,sum(a.zwfzye_wbncye),'借' from zwfzye a, lshsxm  b where  zwfzye_kjqj='" + beginmonth + "' and zwfzye_kjnd ='" + beginyear + "' and  a.xmbh" + lst_xmlbbh[i] + "=lshsxm_xmbh and b.lshsxm_lbbh='" + lst_xmlbbh[i] + "'  and a.zwfzye_wbbh<>'01'  group by a.zwfzye_kmbh ,b.lshsxm_lbbh,b.lshsxm_xmbh,a.zwfzye_wbbh ";
                ExecuteNoQuery(sql);

                sql = "update zwfzys set xmbh" + lst_xmlbbh[i] + "=substr(zwfzys_xmbh," + stringf(integer(lst_xmbh[i]) - 1, "") + "*" + xmlen + "+" + lst_xmbh[i] + "," + xmlen + ")  where len(zwfzys_xmbh)>0";
                ExecuteNoQuery(sql);

                // Credit lines list only the df columns, so the jf columns take whatever the
                // t_hsmx defaults are; bh is zwpzfl_flnm as it stands and hbzl is the raw currency
                // code.
                sql = "insert into t_hsmx (dwid,ndid,pzzl,pzbh,bh,kjyear,kjmonth,sm,kmbh,hsxmlxbh,hsxmbh,hbzl,hl,dfsl,dfdj,dffse,dffse_f,ywh,pjh,hsxmxh) " +
                    "select 1,1,a.zwpzk_lxbh,a.zwpzk_pzbh,b.zwpzfl_flnm,a.zwpzk_kjnd,a.zwpzk_kjqj,left(b.zwpzfl_zy,100),b.zwpzfl_kmbh,d.lshsxm_lbbh,d.lshsxm_xmbh,c.zwfzys_wbbh,case when c.zwfzys_hl>9999999.00 then 0 else c.zwfzys_hl end,c.zwfzys_sl,c.zwfzys_dj,c.zwfzys_je,case when b.zwpzfl_wbbh<>'01' then c.zwfzys_wb else 0 end,c.zwfzys_ywh,left(c.zwfzys_pjh,40),c.zwfzys_ysbh " +
                    "from zwpzk a,zwpzfl b,zwfzys c,lshsxm d where a.zwpzk_pznm=b.zwpzfl_pznm and b.zwpzfl_pznm=c.zwfzys_pznm and b.zwpzfl_flnm=c.zwfzys_flnm and a.zwpzk_zff='0' and (len(a.zwpzk_fhr)>0 or " + sfsh + " =0)  and c.xmbh" + lst_xmlbbh[i] + "=d.lshsxm_xmbh and a.zwpzk_kjnd='" + beginyear + "'  and a.zwpzk_kjqj>='" + beginmonth + "' and a.zwpzk_kjqj<='" + endmonth + "' and d.lshsxm_lbbh='" + lst_xmlbbh[i] + "' and c.zwfzys_jzfx='2'";
                ExecuteNoQuery(sql);
                // Debit lines list only the jf columns and fill them from the same source fields.
                sql = "insert into t_hsmx (dwid,ndid,pzzl,pzbh,bh,kjyear,kjmonth,sm,kmbh,hsxmlxbh,hsxmbh,hbzl,hl,jfsl,jfdj,jffse,jffse_f,ywh,pjh,hsxmxh) " +
                    "select 1,1,a.zwpzk_lxbh,a.zwpzk_pzbh,b.zwpzfl_flnm,a.zwpzk_kjnd,a.zwpzk_kjqj,left(b.zwpzfl_zy,100),b.zwpzfl_kmbh,d.lshsxm_lbbh,d.lshsxm_xmbh,c.zwfzys_wbbh,case when c.zwfzys_hl>9999999.00 then 0 else c.zwfzys_hl end,c.zwfzys_sl,c.zwfzys_dj,c.zwfzys_je,case when b.zwpzfl_wbbh<>'01' then c.zwfzys_wb else 0 end,c.zwfzys_ywh,left(c.zwfzys_pjh,40),c.zwfzys_ysbh from zwpzk a,zwpzfl b,zwfzys c,lshsxm d where a.zwpzk_pznm=b.zwpzfl_pznm and b.zwpzfl_pznm=c.zwfzys_pznm and b.zwpzfl_flnm=c.zwfzys_flnm and a.zwpzk_zff='0' and (len(a.zwpzk_fhr)>0 or " + sfsh + " =0)  and c.xmbh" + lst_xmlbbh[i] + "=d.lshsxm_xmbh and a.zwpzk_kjnd='" + beginyear + "' and a.zwpzk_kjqj>='" + beginmonth + "' and a.zwpzk_kjqj<='" + endmonth + "' and d.lshsxm_lbbh='" + lst_xmlbbh[i] + "' and c.zwfzys_jzfx='1' ";
                ExecuteNoQuery(sql);
            }
        }

        /// <summary>
        /// Parameter order is endmonth, beginmonth, beginyear, zth. This method loads accounts and
        /// opening balances and then voucher lines from tables whose names are assembled from zth,
        /// module and table codes, the year and the month.
        /// </summary>
        void of_lms_db_info(string endmonth, string beginmonth, string beginyear, string zth)
        {
            var lst_tablename = new System.Collections.Generic.List<string>();
            var lst_kjnd = new System.Collections.Generic.List<string>();
            string sql = "";
            string mk = "";
            string db = "";

            if (is_softtype == "林木森")
            {
                // The module code mk comes from table zth, and the book code db from table
                // zth_mk_year; both feed the table names used below.
                sql = "select a1 from :zth where A14='财务管理'";
                sql = f_replace(sql, ":zth", zth);
                mk = Fetch(sql);
                sql = "select a1 from :zth_:mkh_:nd where A14 like '%账簿%' ";
                sql = f_replace(sql, ":zth", zth);
                sql = f_replace(sql, ":nd", beginyear);
                sql = f_replace(sql, ":mkh", mk);
                db = Fetch(sql);
                // Rows with a9='7' and a16='####' give a per-month table prefix in a1 and a label
                // in a14, which is stored as pzzl.
                sql = "select a1,a14 from :zth_:mkh_:nd where a9='7' and a16='####'";
                sql = f_replace(sql, ":zth", zth);
                sql = f_replace(sql, ":nd", beginyear);
                sql = f_replace(sql, ":mkh", mk);
                foreach (DataRow dr in GetTable(sql).Rows)
                {
                    lst_tablename.Add(dr[0].ToString());
                    lst_kjnd.Add(dr[1].ToString());
                }
            }
            // This insert and the following update run whatever is_softtype holds, using the mk
            // and db values gathered above; len(a1)>1 skips one-character account codes.
            sql = "insert into c_cwkmk(dwid,ndid,kmbh,kmmc,kmlb,kmjc,sfmx,jdfx,ws_qcs,ws_qcs_sl)" +
                "select 1,1,A1 AS kmbh,A11 AS kmmc,0 as kmlb,0,b20 as sfmx,trim(a18) as jdfx,A43 as ws_qcs,A44 as ws_qcs_sl " +
            " from " + zth + "_" + mk + "_" + db + "_" + beginyear +
                " where a2='" + beginyear + "' and a3='" + beginmonth + "' and len(a1)>1";
            ExecuteNoQuery(sql);

            // Negates the opening amount and quantity when a47 differs from the direction in a18
            // and is not the literal '平'. With a18 and a47 unequal and A43 = 100, ws_qcs becomes
            // -100.
            sql = "update c_cwkmk a set a.ws_qcs=-1*(A43),a.ws_qcs_sl=-1*(A44) " +
            " from " + zth + "_" + mk + "_" + db + "_" + beginyear +
                " where a2='" + beginyear + "' and a3='" + beginmonth + "' and a1=a.kmbh " +
                "and trim(a47)<>trim(a18) and trim(a47)<>'平'";
            ExecuteNoQuery(sql);

            for (int i = 0; i < lst_tablename.Count; i++)
            {
                // beginmonth and endmonth must parse as integers, or int.Parse throws; months 1 to
                // 3 give three inserts per table prefix.
                for (int j = int.Parse(beginmonth); j <= int.Parse(endmonth); j++)
                {
                    // The source table ends with the month formatted through stringf(j, "00").
                    // Rows with an empty or null a5 are skipped, the currency is fixed to '人民币'
                    // with rate 0, and kjmonth comes from month(a2) rather than j.
                    sql = "insert into c_cwpz(dwid,ndid,kjyear,kjmonth,jzsj,pzbh,pzzl,bh,hbzl,hl,sm,kmbh,jffse,dffse)" +
                    "select 1,1," + beginyear + " as kjyear,month(a2) as kjmonth,a2 as jzsj,a5 as pzbh,'" + lst_kjnd[i] +
                    "' as pzzl,a1 as bh, '人民币' as hbzl,0 as hl,a29 as sm,a11 as kmbh,A14 as jffse,A15 as dffse " +
                    "from " + zth + "_" + mk + "_" + lst_tablename[i] + "_" + beginyear + "_" + stringf(j, "00") + " where a5<>'' and a5 is not null";
                    ExecuteNoQuery(sql);
                }
            }
        }

    }
}
