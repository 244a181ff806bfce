/*
 * Copies auxiliary-accounting data (item types, item lists, opening balances and voucher detail
 * lines) from the source ledger tables into the c_hsxm_lx, c_hsxm_zdb, c_hsxm_zz, c_wb_hsxm_zz and
 * t_hsmx target tables. It does this by building SQL strings and running them through GetTable and
 * ExecuteNoQuery. The instance fields carry the year, the month range, and the software and
 * database type strings. get_kmqybb reads those fields to pick an account-chart identifier. Each
 * import method first reads the list of auxiliary types from a configuration table into parallel
 * lists. It then loops over that list once per target table, so types are written before balances
 * and balances before detail lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace RenreZa.Tallanex
{
    public partial class ClassTallanex
    {
        /// <summary>
        /// Reader handed in by the constructor; readonly, so it is fixed for the life of the
        /// object.
        /// </summary>
        internal readonly SqlAnywhereReader Db;
        /// <summary>
        /// Accounting year; get_kmqybb pads it to four digits with D4 when it builds the period
        /// keys it matches against.
        /// </summary>
        internal int ii_kjyear;
        /// <summary>
        /// First month of the range; get_kmqybb pads it with D2, so month 3 becomes "03" in a key
        /// such as "{year}-03-01".
        /// </summary>
        internal int ii_beginmonth;
        internal int ii_endmonth;

        /// <summary>
        /// A non-empty option set here wins over every detection branch in get_kmqybb.
        /// </summary>
        public void SetOption(string option) { is_option = option; }
        /// <summary>
        /// Compared by exact string equality in get_kmqybb and of_c5qszhgcptv10_hsxm, so any
        /// spelling difference falls through to the default branch.
        /// </summary>
        internal string is_softtype = "";
        /// <summary>
        /// Lower-case database type; get_kmqybb pairs it with is_softtype, and an unlisted value
        /// ends in the empty result.
        /// </summary>
        internal string is_dbtype = "";
        internal string is_ztdm = "";
        internal string is_zbdm = "";
        internal string is_fnsoft = "";
        internal string is_hbzl = "(综合本位币)";
        internal string kmd = "";
        internal string kmj_flag = "";
        internal string ls_ktop = "";
        internal string ls_xmfbh = "";
        internal string ls_gdch = "";
        /// <summary>
        /// Empty means auto-detect in get_kmqybb; any other value is returned as is.
        /// </summary>
        internal string is_option = "";
        /// <summary>
        /// Only stores the reader; the type strings start empty, so get_kmqybb returns "" until
        /// callers fill them in.
        /// </summary>
        public ClassTallanex(SqlAnywhereReader db)
        {
            Db = db;
        }
        /// <summary>
        /// Passes the year straight to of_zh and returns its result; the default of 0 is forwarded
        /// unchanged.
        /// </summary>
        public bool Decode(int iYear = 0)
        {
            return of_zh(iYear);
        }
        /// <summary>
        /// Checks run in a fixed order and the first match returns; a software type that no branch
        /// matches, or an unlisted database type, gives "".
        /// </summary>
        string get_kmqybb()
        {
            if (!string.IsNullOrEmpty(is_option))
            {
                return is_option;
            }
            if (is_softtype == "用友NC 6.X财务软件")
            {
                // Only these six database types run the query; any other type skips to the later
                // checks, none of which match this software type.
                if (is_dbtype == "oracle" || is_dbtype == "sqlserver" || is_dbtype == "postgresql" || is_dbtype == "dm7" || is_dbtype == "mysql" || is_dbtype == "kingbase")
                {
                    // Reads the first column of every joined row, turning null or non-string
                    // values into "" so the later string tests cannot throw.
                    var ss = GetTable("select c.beginperiod from ( select beginperiod from org_accountingbook a , c_zdb c , bd_accchart b where a.pk_accountingbook =c.zbh and a.pk_curraccchart =b.originalchart ) c").Rows.Cast<DataRow>().Select(o => o[0] as string ?? "").ToList();

                    // Tries the candidates from most to least specific: first an exact
                    // "{year:D4}-{beginmonth:D2}-01" start, then any value starting with the year,
                    // then any value other than the all-zero date, then the first row. An empty
                    // table gives "".
                    return ss.FirstOrDefault(o => o == $"{ii_kjyear:D4}-{ii_beginmonth:D2}-01") ?? ss.FirstOrDefault(o => o.StartsWith($"{ii_kjyear:D4}")) ?? ss.FirstOrDefault(o => o != "0000-00-00") ?? ss.FirstOrDefault() ?? "";
                }
            }

            if (is_softtype == "甲骨文 EBS R12(有科目级次)" && is_dbtype == "oracle")
            {
                // Returns a column expression text rather than a value read from the database.
                return "jh.doc_sequence_value";
            }

            if (is_softtype == "金蝶EASV8.2.0" && is_dbtype == "sqlserver")
            {
                // No ORDER BY, so when several chart names match, which one comes back depends on
                // the database.
                var rtn = GetTable("select fname_l2 from T_BD_AccountTable where fid in ( select distinct b.faccounttableid from c_zdb , t_bd_accountview b where zth =b.fcompanyid ) ");
                // No chart found gives "", the same as an unmatched software type.
                if (rtn.Rows.Count <= 0) { return ""; }
                return rtn.Rows[0][0] as string ?? "";
            }

            if (is_softtype == "正航系列-T8 v8.0.8014.830" && is_dbtype == "sqlserver")
            {
                var t = GetTable("select acctlistname from comAcctList");
                if (t.Rows.Count <= 0) { return ""; }
                return t.Rows[0][0] as string ?? "";
            }

            if (is_softtype == "SAP S/4HANA(支持1610以上版本)" && is_dbtype == "hana")
            {
                // DISTINCT without ORDER BY; only the first ledger value returned is used.
                var t = GetTable("select DISTINCT rldnr from FAGLFLEXT ");
                if (t.Rows.Count <= 0) { return ""; }
                return t.Rows[0][0] as string ?? "";
            }

            if (is_softtype == "金蝶KIS云(审计数据导出AIS文件)" && is_dbtype == "access")
            {
                // Fixed sign-convention string; no query is run for this type.
                return "借正贷负";
            }
            return "";
        }

        /// <summary>
        /// Imports auxiliary data where each auxiliary type lives in its own table named by
        /// GL_AuxAccountingSetSeq.auxiliarykey. The loops fill types, opening balances, detail
        /// lines from two voucher-detail table pairs, and finally zero-balance rows.
        /// </summary>
        void of_bkyigo30_hsxm(string zth, string beginyear, string beginmonth, string endmonth, string sfsh)
        {
            // The three lists are parallel: index i in every loop below refers to the same
            // auxiliary type row.
            List<string> ls_lx = new();
            List<string> ls_key = new();
            List<string> ls_fzkey = new();
            
            string ls_sql = "";
            
            //-- 获取辅助核算项目类型
            ls_sql = "SELECT right('0'+cast(ROW_NUMBER() OVER(ORDER BY oid) as varchar(2)),2) AS xh,auxiliarykey,'fzkey'+right('0'+cast(ROW_NUMBER() OVER(ORDER BY oid) as varchar(2)),2)  FROM GL_AuxAccountingSetSeq ";
            // Numbers the rows by oid and pads the number to two digits. Row 7 gives xh "07" and
            // key column "fzkey07"; row 12 gives "12" and "fzkey12".
            foreach (var item in GetTable(ls_sql).Rows.Cast<DataRow>())
            {
                ls_lx.Add(item[0].ToString());
                ls_key.Add(item[1].ToString());
                ls_fzkey.Add(item[2].ToString());
            }
            
            for (int i = 0; i < ls_key.Count; i++)
            {
                // Each type table gets an oid index under the same name i_id, which speeds the
                // d.oid and f.oid joins below.
                ls_sql = "create index i_id on " + ls_key[i] + "(oid)";
                ExecuteNoQuery(ls_sql);
            }
            //-- 赋值 辅助核算类型 C_HSXM_LX
            for (int i = 0; i < ls_key.Count; i++)
            {
                // Picks the type name column by number: for xh "07" it reads fzname07 from the
                // header row whose fzkey07 holds this type's table name.
                ls_sql = "insert into c_hsxm_lx(dwid,ndid,hsxmlxbh,hsxmlxmc) select 1,1,'" + ls_lx[i] + "',fzname" + ls_lx[i] + " from GL_AuxiliaryAccountingSetHead where " + ls_fzkey[i] + "='" + ls_key[i] + "'";
                ExecuteNoQuery(ls_sql);
            }
            
            //-- 赋值 账户核算项目余额 C_HSXM_ZZ
            for (int i = 0; i < ls_key.Count; i++)
            {
                // Opening balance for the single period beginyear+beginmonth, so "2021" and "01"
                // give '202101'. When the balance direction differs from the account direction the
                // amount is negated, which expresses it on the account's own side. Direction '1'
                // maps to 借 and anything else to 贷.
                ls_sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,jdfx,ws_qcs,c01)"
                + " SELECT 1,1,a.UseCode,'" + ls_lx[i] + "',d.usecode, case a.direction when '1' then '借' else '贷' end ,sum(case when a.direction=b.direction then money_begin else -money_begin end) as qcs"
                + ", c. " + ls_fzkey[i] + " "
                + " FROM GL_Account a, GL_VoucherBalance b,GL_AuxiliarySplit c," + ls_key[i] + " d"
                + " where a.oid=b.accountid and b.AuxiliaryString=c.AuxiliaryString  and c. " + ls_fzkey[i] + "=d.oid and b.period='" + beginyear + beginmonth + "'" + " and c. " + ls_fzkey[i] + " >-1"
                + " group by a.UseCode,d.usecode, a.direction,c. " + ls_fzkey[i];
                ExecuteNoQuery(ls_sql);
            }

            //-- 赋值 核算明细 T_HSMX
            for (int i = 0; i < ls_key.Count; i++)
            {
                // Detail lines for periods beginyear+beginmonth through beginyear+endmonth, both
                // ends in the same year. Direction '1' fills the debit columns, '-1' fills the
                // credit columns, and any other value leaves both zero. Money goes to jffse/dffse
                // and LocalMoney to the _f columns.
                ls_sql = "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,hsxmxh,c01,jffse,dffse,jffse_f,dffse_f)select 1,1,left(a.period,4) as kjyear,right(a.period,2) as kjmonth,a.no as pzbh,d.name as pzzl, b.SEQUENCE as bh,b.ItemTexts as sm,(select name from CURRENCY bz where bz.oid=b.currencyid) as hbzl,b.exchangerate as hl,c.UseCode  as kmbh,'" + ls_lx[i] + "',f.usecode,e.oid,e.auxiliaryvalue, (case b.direction  when '1' then b.Money  else 0 end) as jffse,(case b.direction  when '-1' then b.Money else 0 end) as dffse "
                  + ", (case b.direction  when '1' then b.LocalMoney  else 0 end) as jffse_f,(case b.direction  when '-1' then b.LocalMoney  else 0 end) as dffse_f "
                  + " from GL_FIVoucherHead a inner join GL_FIVoucherDetail b on b.SOID=a.OID  inner join GL_ACCOUNT c on b.accountid=c.OID,GL_VoucherType d ,GL_FIVoucherSubDetail e, " + ls_key[i] + " f "
                  + " where a.vouchertypeid=d.OID    and a.oid=e.soid and b.oid=e.poid and e.auxiliarykey='" + ls_key[i] + "' and e.auxiliaryvalue=f.oid "
                  + " and a.period between " + beginyear + beginmonth + " and " + beginyear + endmonth + "\t";
                ExecuteNoQuery(ls_sql);
            }

            for (int i = 0; i < ls_key.Count; i++)
            {
                // Same insert as above but read from GL_FICBVoucherDetail and
                // GL_FICBVoucherSubDetail.
                ls_sql = "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,hsxmxh,c01,jffse,dffse,jffse_f,dffse_f)select 1,1,left(a.period,4) as kjyear,right(a.period,2) as kjmonth,a.no as pzbh,d.name as pzzl, b.SEQUENCE as bh,b.ItemTexts as sm,(select name from CURRENCY bz where bz.oid=b.currencyid) as hbzl,b.exchangerate as hl,c.UseCode  as kmbh,'" + ls_lx[i] + "',f.usecode,e.oid,e.auxiliaryvalue, (case b.direction  when '1' then b.Money  else 0 end) as jffse,(case b.direction  when '-1' then b.Money else 0 end) as dffse "
                  + ", (case b.direction  when '1' then b.LocalMoney  else 0 end) as jffse_f,(case b.direction  when '-1' then b.LocalMoney  else 0 end) as dffse_f "
                  + " from GL_FIVoucherHead a inner join GL_FICBVoucherDetail b on b.SOID=a.OID  inner join GL_ACCOUNT c on b.accountid=c.OID,GL_VoucherType d ,GL_FICBVoucherSubDetail e, " + ls_key[i] + " f "
                  + " where a.vouchertypeid=d.OID    and a.oid=e.soid and b.oid=e.poid and e.auxiliarykey='" + ls_key[i] + "' and e.auxiliaryvalue=f.oid "
                  + " and a.period between " + beginyear + beginmonth + " and " + beginyear + endmonth + "\t";
                ExecuteNoQuery(ls_sql);//财务期初凭证
            }

            for (int i = 0; i < ls_key.Count; i++)
            {
                // Anti-join through the LEFT JOIN and IS NULL: each kmbh/type/item/c01 combination
                // found in t_hsmx without a c_hsxm_zz row gets one with a zero opening balance and
                // the direction from c_cwkmk. It must run after both detail inserts.
                ls_sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,jdfx,ws_qcs,c01) "
                  + "select 1,1,a.kmbh,a.hsxmlxbh,a.hsxmbh,c.jdfx,0,a.c01 "
                  + " from  c_cwkmk c, (select kmbh,hsxmbh,hsxmlxbh,c01 from t_hsmx group by kmbh,hsxmbh,hsxmlxbh,c01  ) a "
                  + " left join  c_hsxm_zz b on a.kmbh=b.kmbh and a.hsxmlxbh=b.hsxmlxbh and a.hsxmbh=b.hsxmbh and a.c01=b.c01 where c.kmbh=a.kmbh "
                  + " and b.kmbh is null ";
                ExecuteNoQuery(ls_sql);
            }
        }

        /// <summary>
        /// Imports auxiliary data for the sources listed in cp_FinanceAnaSet. Each enabled type
        /// names an item table ('CP_' + key) and a relation column that appears in GL_VOUCHERDTL
        /// and GL_BALASSPROPERTY.
        /// </summary>
        private void of_bkyigov60_sql_hsxm(string beginyear, string endyear, string beginmonth, string endmonth, string zth, string sfsh)
        {
            List<string> ls_ctypename = new();
            List<string> ls_vname = new();
            List<string> ls_fname = new();
            
            string ls_sql = "";
            
            //-- 辅助核算类型
            ls_sql = "select 'CP_'+FINANCEANAITEMKEY,FINANCEANANAME,RELATIONFIELD from cp_FinanceAnaSet where ISUSED=1";
            // Only rows with ISUSED=1 are loaded; column 0 is the item table name, column 1 the
            // display name, and column 2 the relation column.
            foreach (var item in GetTable(ls_sql).Rows.Cast<DataRow>())
            {
                ls_ctypename.Add(item[0].ToString());
                ls_vname.Add(item[1].ToString());
                ls_fname.Add(item[2].ToString());
            }

            //--原有字段及辅助项目，加上了索引，临时表字段无需加索引
            for (int i = 0; i < ls_vname.Count; i++)
            {
                // Indexes the relation column in both voucher tables and id in the item table;
                // these columns drive every join below.
                ls_sql = "create index i_GL_VO" + ls_fname[i] + " on GL_VOUCHERDTL(" + ls_fname[i] + ")";
                ExecuteNoQuery(ls_sql);
                ls_sql = "create index i_GL_BALASS" + ls_fname[i] + " on GL_BALASSPROPERTY(" + ls_fname[i] + ")";
                ExecuteNoQuery(ls_sql);
                ls_sql = "create index i_" + ls_ctypename[i] + " on " + ls_ctypename[i] + "(id)";
                ExecuteNoQuery(ls_sql);
            }
            
            //-- 赋值 辅助核算类型 C_HSXM_LX
            for (int i = 0; i < ls_vname.Count; i++)
            {
                // The relation column name doubles as the type code, so the later inserts for this
                // type reuse ls_fname[i] as hsxmlxbh.
                ls_sql = "insert into c_hsxm_lx(dwid,ndid,hsxmlxbh,hsxmlxmc) select 1,1,'" + ls_fname[i] + "','" + ls_vname[i] + "'";
                ExecuteNoQuery(ls_sql);
            }
            
            //-- 赋值 辅助核算项目 C_HSXM_ZDB
            for (int i = 0; i < ls_vname.Count; i++)
            {
                // Copies code, name and level for every item, keeping the source id in other1.
                ls_sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc,hsxmjc,other1) "
                  + " select 1,1,'" + ls_fname[i] + "','" + ls_vname[i] + "',code,name,level,id from " + ls_ctypename[i];
                ExecuteNoQuery(ls_sql);
            }
            //-- 赋值 账户核算项目余额 C_HSXM_ZZ
            for (int i = 0; i < ls_vname.Count; i++)
            {
                // Opening balance for period beginyear+beginmonth within company zth, where zth is
                // spliced unquoted as a number. A 借 account keeps the summed amount and any other
                // direction negates it, so a sum of 500 on a credit account is stored as -500.
                ls_sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx)"
                + "select 1,1,c.kmbh,'" + ls_fname[i] + "',d.code,case when c.jdfx='借' then SUM(a.nativemoney_c) else -1*sum(a.nativemoney_c) end,c.jdfx "
                + " from GL_voucherBALANCE a,GL_BALASSPROPERTY b,c_cwkmk c," + ls_ctypename[i] + " d"
                + " where a.accountid=c.other1 and a.assproperty=b.assproperty and d.id=b." + ls_fname[i] + " "
                + " and d.id>-1 and a.periodid='" + beginyear + beginmonth + "'"
                + " and  a.corpid = " + zth
                + " group by c.kmbh,d.code,c.jdfx";
                ExecuteNoQuery(ls_sql);
            }

            //-- 赋值 外币账户核算项目余额 C_WB_HSXM_ZZ
            for (int i = 0; i < ls_vname.Count; i++)
            {
                // Same as the home-currency balance but split by currency, skipping rows whose
                // currency name equals the literal '人民币'. The foreign amount goes to ws_qcs_f with
                // the same sign rule.
                ls_sql = "insert into c_wb_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_f,jdfx,wbzl)"
                + "select 1,1,c.kmbh,'" + ls_fname[i] + "',d.code,case when c.jdfx='借' then SUM(a.nativemoney_c) else -1*sum(a.nativemoney_c) end,case when c.jdfx='借' then SUM(a.foreignmoney_c)"
                + "else -1*SUM(a.foreignmoney_c) end,c.jdfx,e.name "
                + " from GL_voucherBALANCE a,GL_BALASSPROPERTY b,c_cwkmk c," + ls_ctypename[i] + " d,GP_currency e "
                + " where a.accountid=c.other1 and a.assproperty=b.assproperty and d.id=b." + ls_fname[i] + "  and e.id=a.currencyid"
                + " and e.name<>'人民币'  and d.id>-1 and  a.periodid='" + beginyear + beginmonth + "'"
                + " and  a.corpid= " + zth
                + " group by c.kmbh,d.code,c.jdfx,e.name";
                ExecuteNoQuery(ls_sql);
            }
            
            //-- 赋值 核算明细 T_HSMX
            for (int i = 0; i < ls_vname.Count; i++)
            {
                // periodid is cast to char(6) and split, so 202103 gives year "2021" and month
                // "03". The range runs from beginyear+beginmonth to endyear+endmonth and can span
                // years. sfsh is spliced as a literal: "0" makes the audit test true for every
                // row, and any other number keeps only vouchers with auditorid>0.
                ls_sql = "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,hsxmxh,jffse,dffse "
                  + ",jffse_f,dffse_f)"
                  + "select 1,1,left(convert(char(6),a.periodid),4) as kjyear,substring(convert(char(6),a.periodid),5,6) as kjmonth,a.serialno as pzbh,"
                  + "(select name from CP_VOUCHERTYPE where id=a.vouchertypeid and status=1) as pzzl,b.rowno as bh,b.resume as sm,"
                  + "(select name from GP_CURRENCY bz where bz.id=b.currencyid) as hbzl,b.exchangerate as hl,c.UseCode as kmbh,'" + ls_fname[i] + "',d.code,b.billdtlid as hsxmxh,"
                  + "(case b.vdirection  when '1' then b.nativemoney else 0 end) as jffse,(case b.vdirection when '-1' then b.nativemoney else 0 end) as dffse,(case b.vdirection when '1' then b.foreignmoney else 0 end) as jffse_f"
                  + ",(case b.vdirection when '-1' then b.foreignmoney else 0 end) as dffse_f "
                  + " from GL_VOUCHERHEAD a inner join GL_VOUCHERDTL b on a.BillID =b.BillID  inner join CP_ACCOUNT_H c on b.accountid=c.id inner join  " + ls_ctypename[i] + " d"
                  + " on d.id=b." + ls_fname[i] + " "
                  + " where a.CORPID =" + zth
                  + " and a.periodid between " + beginyear + beginmonth + " and " + endyear + endmonth + " and b." + ls_fname[i] + ">-1 and (auditorid>0 or " + sfsh + "=0) ";
                ExecuteNoQuery(ls_sql);
            }
        }


        /// <summary>
        /// Parameters arrive in the order endmonth, beginmonth, beginyear. The type list is loaded
        /// only for one exact is_softtype value; for any other type the lists stay empty and no
        /// statement is run.
        /// </summary>
        void of_c5qszhgcptv10_hsxm(string endmonth, string beginmonth, string beginyear)
        {
            #region 1、赋值 账户核算项目余额 C_HSXM_ZZ、 C_WB_HSXM_ZZ

            // Parallel lists filled from temp_hszdb; ls_bh, ls_mc, ls_hscol and ls_id hold column
            // names that are spliced into SQL unquoted.
            List<string> ls_ybefile = new();
            List<string> ls_lxbh = new();
            List<string> ls_ybefilename = new();
            List<string> ls_bh = new();
            List<string> ls_mc = new();
            List<string> ls_hsxm = new();
            List<string> ls_hscol = new();
            List<string> ls_id = new();
            string ls_sql = "";
            
            if (is_softtype == "C5全数字化工厂平台V1.0")
            {
                //-- 获取辅助核算项目类型
                ls_sql = "SELECT hslx,hslx,tbname,code,name,hscol,id FROM temp_hszdb ";
                foreach (var item in GetTable(ls_sql).Rows.Cast<DataRow>())
                {
                    ls_lxbh.Add(item[0].ToString());
                    ls_hsxm.Add(item[1].ToString());
                    ls_ybefile.Add(item[2].ToString());
                    ls_bh.Add(item[3].ToString());
                    ls_mc.Add(item[4].ToString());
                    ls_hscol.Add(item[5].ToString());
                    ls_id.Add(item[6].ToString());
                }
            }
            
            //-- 赋值 核算项目
            for (int i = 0; i < ls_ybefile.Count; i++)
            {
                // The shared lookup table holds many value sets, so its rows are limited to
                // LOOKUP_SET_CODE 'TradeAttri'.
                if (ls_ybefile[i] == "SYS_LOOKUP_VALUES")
                {
                    ls_sql = "insert into c_hsxm_zdb (dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc) select distinct 1,1,'" + ls_lxbh[i] + "'," + ls_bh[i] + "," + ls_mc[i] + " "
                      + " from " + ls_ybefile[i] + " where  LOOKUP_SET_CODE='TradeAttri' ";
                }
                else
                {
                    ls_sql = "insert into c_hsxm_zdb (dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc) select distinct 1,1,'" + ls_lxbh[i] + "'," + ls_bh[i] + "," + ls_mc[i] + " "
                      + " from " + ls_ybefile[i] + " ";
                }

                ExecuteNoQuery(ls_sql);
            }

            for (int i = 0; i < ls_ybefile.Count; i++)
            {
                // Opening balance for fiscal year beginyear and period Seq beginmonth. For a 贷
                // account the result is Cr−Dr and otherwise Dr−Cr, so Dr 100 and Cr 30 give -70 on
                // a credit account and 70 on a debit account. Quantities follow the same rule.
                ls_sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmlxmc,hsxmbh,jdfx,ws_qcs, ws_qcs_sl) "
                  + "select 1,1,a.kmbh,'" + ls_lxbh[i] + "','" + ls_hsxm[i] + "',b." + ls_bh[i] + ",a.jdfx,case when a.jdfx='贷' then  sum(c.BeginBalanceCrBEQ-c.BeginBalanceDrBEQ)"
                  + " else  sum(c.BeginBalanceDrBEQ-c.BeginBalanceCrBEQ) end As Ncye, "
                  + " case when a.jdfx='贷' then  sum(c.BeginBalanceCrQuantity-c.BeginBalanceDrQuantity) else  sum(c.BeginBalanceDrQuantity-c.BeginBalanceCrQuantity) "
                  + " end As Ncsl"
                  + " from c_cwkmk a," + ls_ybefile[i] + " b,FI_BalanceAssistants c"
                  + " Left Join FI_BookPeriods p On (c.PeriodId=p.PeriodId) where a.other6=c.AccountId and c." + ls_hscol[i] + "=b." + ls_id[i]
                  + " and p.PeriodYear=" + beginyear + " and p.Seq=" + beginmonth + " "
                  + " group by a.kmbh,b." + ls_bh[i] + ",a.jdfx";
                ExecuteNoQuery(ls_sql);
            }
            #endregion

            #region 2、赋值 核算明细 T_HSMX
            for (int i = 0; i < ls_ybefile.Count; i++)
            {
                // A line with isred=1 has every amount negated. Quantity and unit price go to the
                // debit columns only when CurrencyDr is non-zero and to the credit columns only
                // when CurrencyCr is non-zero. Only Status=6 vouchers with Seq between beginmonth
                // and endmonth of beginyear are read.
                ls_sql = "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmlxmc,hsxmbh,jffse,jffse_f,jfsl,jfdj"
                  + ",dffse,dffse_f,dfsl,dfdj) "
                  + " select 1,1,C.PeriodYear,C.Seq As KjQj,A.VcherNumRuleCode As Pzh,D.VoucherCategoryWord As Pzlx,B.Seq As Flxh,B.SummaryDesc As Zy,"
                  + " B.CurrencyCode As Wbdm,B.ExchangeRate As Hl,(select kmbh from c_cwkmk where B.AccountId=other6) As Km_Id,'" + ls_lxbh[i] + "','" + ls_hsxm[i] + "',t." + ls_bh[i] + ","
                  + " (case when b.isred=1 then -1 else 1 end)*B.CurrencyDr As JfJe, (case when b.isred=1 then -1 else 1 end)*B.EnterDr As Jfwb,"
                  + "(case when b.isred=1 then -1 else 1 end)*case when B.CurrencyDr <>0 then isnull(B.Quantity,0) else 0 end,"
                  + "(case when b.isred=1 then -1 else 1 end)*case when B.CurrencyDr <>0 then isnull(B.unitprice,0) else 0 end,"
                  + "(case when b.isred=1 then -1 else 1 end)*B.CurrencyCr As DfJe, (case when b.isred=1 then -1 else 1 end)*B.EnterCr As Dfwb,"
                  + "(case when b.isred=1 then -1 else 1 end)*case when B.CurrencyCr <>0 then isnull(B.Quantity,0) else 0 end,"
                  + "(case when b.isred=1 then -1 else 1 end)*case when B.CurrencyCr <>0 then isnull(B.unitprice,0) else 0 end "
                  + " From " + ls_ybefile[i] + " t, FI_AccVcherMaintnce A  Left Join FI_AccVcherLines B On (A.AccVcherMaintnceId=B.AccVcherMaintnceId)"
                  + " Left Join FI_BookPeriods C On (A.PeriodId=C.PeriodId) "
                  + " Left Join FI_VoucherCategories D On (A.VoucherCategoryId=D.VoucherCategoryId)"
                  + " Where B." + ls_hscol[i] + "=t." + ls_id[i]
                  + " and C.PeriodYear=" + beginyear + "  And A.Status=6 and C.Seq between " + beginmonth + " and " + endmonth + " ";
                ExecuteNoQuery(ls_sql);
            }
            #endregion

            #region 3、赋值 外币账户核算项目余额 C_WB_HSXM_ZZ
            for (int i = 0; i < ls_ybefile.Count; i++)
            { 
                // Grouped by currency code with no currency filter, so every currency gets its own
                // row. BEQ amounts go to ws_qcs and the plain amounts to ws_qcs_f, using the same
                // 贷/借 sign rule as the home-currency balance.
                ls_sql = "insert into  c_wb_hsxm_zz(dwid,ndid,kmbh,wbzl,hsxmlxbh,hsxmlxmc,hsxmbh,jdfx,ws_qcs, ws_qcs_f)"
                + "select 1,1,a.kmbh,c.CurrencyCode As Wbdm,'" + ls_lxbh[i] + "','" + ls_hsxm[i] + "',b." + ls_bh[i] + ",a.jdfx,case when a.jdfx='贷' then  sum(c.BeginBalanceCrBEQ-c.BeginBalanceDrBEQ)"
                + " else  sum(c.BeginBalanceDrBEQ-c.BeginBalanceCrBEQ) end As Ncye,case when a.jdfx='贷' then  sum(c.BeginBalanceCr-c.BeginBalanceDr)"
                + " else  sum(c.BeginBalanceDr-c.BeginBalanceCr) end"
                + " from c_cwkmk a," + ls_ybefile[i] + " b,FI_BalanceAssistants c"
                + " Left Join FI_BookPeriods p On (c.PeriodId=p.PeriodId) where a.other6=c.AccountId and c." + ls_hscol[i] + "=b." + ls_id[i]
                + " and p.PeriodYear=" + beginyear + " and p.Seq=" + beginmonth + "  group by a.kmbh,b." + ls_bh[i] + ",a.jdfx,c.CurrencyCode";
                ExecuteNoQuery(ls_sql);
            }
            #endregion
        }
    }
}
