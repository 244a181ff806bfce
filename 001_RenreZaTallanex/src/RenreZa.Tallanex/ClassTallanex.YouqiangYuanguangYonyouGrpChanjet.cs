/*
 * Copies auxiliary-item accounting data from several source bookkeeping databases into the staging
 * tables c_hsxm_zdb, c_hsxm_zz, c_wb_hsxm_zz and t_hsmx. The data covers item code lists, opening
 * balances per account and item, foreign-currency balances and posted voucher lines per item. Each
 * private method compares the class-level is_softtype string with one or more fixed values and
 * only does work on a match. One branch copies the twelve monthly voucher tables into ls_cwpz.
 * Every other branch first reads its list of auxiliary dimensions with GetTable, then builds one
 * concatenated SQL statement per dimension and runs it with ExecuteNoQuery, so an empty list
 * inserts nothing. Inserts into the four staging tables all set dwid and ndid to 1.
 */
using System.Data;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Data.Common;
using System.Runtime.InteropServices;


namespace RenreZa.Tallanex
{
    public partial class ClassTallanex
    {
        //3.0 获取会计辅助项目对应关系
        private void of_yqcw_cwpz(string yqyear, string beginmonth, string endmonth, string ztdm)
        {
            string ls_sql = "";
            // The arrays are sized 13 so that indices 1 to 12 map directly to months; index 0 is
            // never set.
            string[] yqchar_v = new string[13];
            string[] yqchar_m = new string[13];
            List<string> dsname = new List<string>();

            // The three branches are chosen by exact string match. If none matches, the method
            // does nothing. This first branch rebuilds ls_cwpz and returns without touching the
            // staging tables.
            if (is_softtype == "友强财务管理专家系统V9.X")
            {
                // The drop comes before the create so that an ls_cwpz left by an earlier run does
                // not block the CREATE TABLE below.
                ls_sql = "drop table ls_cwpz";
                ExecuteNoQuery(ls_sql);
                // The three tallanex_* marker columns default to 0, and the inserts below also
                // write '0' into them explicitly.
                ls_sql = "CREATE TABLE ls_cwpz(vo_no char(12)  NULL,vo_date datetime  NULL,item_cd char(22)  NULL,vo_c_d char(2)  NULL,vo_sum decimal(24, 4)  NULL,vo_note varchar(100) NULL,akey varchar(120)  NULL,asign char(2)  NULL,jsign char(8) NULL,curr char(8) NULL,c_name char(16)  NULL,w_name char(16)  NULL,exsum decimal(24, 4) NULL,rate decimal(24, 4) NULL,amount decimal(24,4) NULL,unit varchar(12) NULL,contno varchar(48) NULL,invno varchar(32) NULL,outno varchar(32) NULL,inno varchar(32) NULL,pterm varchar(6) NULL,gsign char(2)  NULL,ssign char(2)  NULL,price decimal(24, 4) NULL,dexsum decimal(24, 4) NULL,housenm varchar(120) NULL,billno varchar(32) NULL,sedate datetime NULL,dcode char(8)  NULL,editsign char(2) NULL,item_nm varchar(40) NULL,damount decimal(24,4) NULL,ochar1 varchar(40) NULL,ochar2 varchar(80) NULL,project varchar(60) NULL,odate1 datetime NULL,odate2 datetime NULL,ywno varchar(48) NULL,ywsign char(4) NULL, tallanex_bj varchar(3) default 0,tallanex_khhsbj varchar(3) default 0,tallanex_sphsbj varchar(3) default 0) ";
                ExecuteNoQuery(ls_sql);
                for (int i = 1; i <= 12; i++)
                {
                    // The monthly table names are a letter, the year string and a two-digit month.
                    // For month 7 and year string yy they are "v"+yy+"07" and "m"+yy+"07".
                    yqchar_v[i] = "v" + yqyear + i.ToString("D2");
                    yqchar_m[i] = "m" + yqyear + i.ToString("D2");
                    // All twelve monthly v tables are appended to ls_cwpz. This branch ignores
                    // beginmonth, endmonth and ztdm.
                    ls_sql = "insert into ls_cwpz(vo_date,vo_no,billno,item_nm,curr,rate,vo_note,item_cd,vo_c_d,vo_sum,exsum,amount,price,w_name,c_name,akey,asign,tallanex_bj,tallanex_khhsbj,tallanex_sphsbj) select vo_date,vo_no,billno,item_nm,curr,rate,vo_note,item_cd,vo_c_d,vo_sum,exsum,amount,price,w_name,c_name,akey,asign,'0','0','0' from " + yqchar_v[i];
                    ExecuteNoQuery(ls_sql);
                    // Marker columns are added to each monthly m table. The m tables are only
                    // altered here, never read.
                    ls_sql = "alter table " + yqchar_m[i] + " add tallanex_bj varchar(5) DEFAULT 0";
                    ExecuteNoQuery(ls_sql);
                    ls_sql = "alter table " + yqchar_m[i] + " add tallanex_hsbj varchar(5) DEFAULT 0";
                    ExecuteNoQuery(ls_sql);
                    ls_sql = "alter table " + yqchar_m[i] + " add tallanex_sphsbj varchar(5) DEFAULT 0";
                    ExecuteNoQuery(ls_sql);
                }
                return;
            }

            if (is_softtype == "远方V6 1.2.28")
            {
                // Each FINANCE_SIACTYPE row for the year gives one auxiliary type code. The code
                // is used both as the quoted hsxmlxbh value and as the suffix of a SIACOBJ_CODE_
                // column on the detail table.
                ls_sql = "select SIACTYPE_CODE from FINANCE_SIACTYPE where BUSINESS_YEAR='" + yqyear + "'";
                DataTable aa = GetTable(ls_sql);
                for (int i = 0; i < aa.Rows.Count; i++)
                {
                    DataRow row = aa.Rows[i];
                    dsname.Add(row[0].ToString());
                }
                for (int i = 0; i < dsname.Count; i++)
                {
                    // One insert runs per type code. Headers are joined to details on BILLID and
                    // limited to the year and the month range. Only lines whose
                    // SIACOBJ_CODE_<code> column is not empty are kept. For code X, the item code
                    // comes from SIACOBJ_CODE_X, and the unit prices jfdj and dfdj are written as
                    // 0.
                    ls_sql = "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,hbzl,hl,sm,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,jfdj,dffse,dffse_f,dfsl,dfdj,jldw) select 1,1,a.BUSINESS_YEAR,a.BUSINESS_MONTH,a.VOU_CODE,a.VOUTYPE_NAME,b.ITEMNO,b.CURRENCY_NAME,b.AMT_RATE_FC,b.VOU_EXP,b.AC_CODE,'" + dsname[i] + "',SIACOBJ_CODE_" + dsname[i] + ",b.DEAMT,b.DEAMT_FC,b.DEQUAN,0,b.CRAMT,b.CRAMT_FC,b.CRQUAN,0,b.QUAN_UNIT from FINANCE_VOUINFO a,FINANCE_VOUDETAIL b where a.BILLID=b.BILLID and a.BUSINESS_YEAR='" + yqyear + "' and a.BUSINESS_MONTH>='" + beginmonth + "'  and a.BUSINESS_MONTH<='" + endmonth + "' and SIACOBJ_CODE_" + dsname[i] + "<>''";
                    ExecuteNoQuery(ls_sql);
                }
                return;
            }
            if (is_softtype == "99CD/AC990会计核算软件网络版V8.3 B0024")
            {
                // ztdm is the table-name prefix in this branch, so the category codes come from
                // that ledger's own _FZLB table.
                ls_sql = "select lbbm from " + ztdm + "_FZLB";
                DataTable aa = GetTable(ls_sql);
                for (int i = 0; i < aa.Rows.Count; i++)
                {
                    DataRow row = aa.Rows[i];
                    dsname.Add(row[0].ToString());
                }

                for (int i = 0; i < dsname.Count; i++)
                {
                    // Opening balances are taken for the month equal to beginmonth, grouped by
                    // account, item and direction. The category code is spliced in unquoted as
                    // hsxmlxbh, and the item value is read from column F<code>. jdfx 0 becomes the
                    // debit label '借' and any other value the credit label '贷'. nc_j and nc_s are
                    // summed into amount and quantity.
                    ls_sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,jdfx,ws_qcs,ws_qcs_sl)select 1,1,a.kmdm," + dsname[i] + " as hsxmlxbh,F" + dsname[i] + " as hsxmbh,(case jdfx when 0 then '借' else '贷' end),sum(nc_j),sum(nc_s) from " + ztdm + "_fzye a," + ztdm + "_fzxmdetail b where a.fdetailid=b.fdetailid and F" + dsname[i] + "<>'' and kjy=" + beginmonth + " group by a.kmdm,F" + dsname[i] + ",jdfx";
                    ExecuteNoQuery(ls_sql);
                }
                for (int i = 0; i < dsname.Count; i++)
                {
                    // Voucher lines for the year and month range are inserted, one pass per
                    // category. jdbz '0' fills the debit columns and jdbz '1' the credit columns,
                    // with 0 on the other side, so any other jdbz value leaves both sides 0. bh
                    // joins pzfyh and pzfyxh with '-' (3 and 2 give "3-2"). A null pzlx becomes
                    // '', and other values are cut to 20 characters.
                    ls_sql = "insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,bh,pzzl,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,jfdj,dffse,dffse_f,dfsl,dfdj)select 1,1,a.kjn,a.kjy,a.pzh,convert(varchar(30),b.pzfyh)+'-'+convert(varchar(30),b.pzfyxh),case when a.pzlx is null then '' else left(a.pzlx,20) end,b.zy,'',b.hl,b.kmdm," + dsname[i] + " as hsxmlxbh,F" + dsname[i] + " as hsxmbh,(case jdbz when '0' then je else 0 end) as jffse,(case jdbz when '0' then wbje else 0 end) as jffse_f,(case jdbz when '0' then sl else 0 end) as jfsl,(case jdbz when '0' then dj else 0 end) as jfdj,(case jdbz when '1' then je else 0 end) as dffse,(case jdbz when '1' then wbje else 0 end) as dffse_f,(case jdbz when '1' then sl else 0 end) as dfsl,(case jdbz when '1' then dj else 0 end) as dfdj from " + ztdm + "_pzgl_m a," + ztdm + "_pzgl_d b," + ztdm + "_fzxmdetail c where a.kjn = b.kjn and a.kjy = b.kjy and a.pzh = b.pzh and b.fdetailid=c.fdetailid and F" + dsname[i] + "<>'' and a.kjn =" + yqyear + " and a.kjy>=" + beginmonth + " and a.kjy<=" + endmonth + "";
                    ExecuteNoQuery(ls_sql);

                }

            }

        }
        //3.0 获取会计辅助项目对应关系
        private void of_yuanguang3_hsxm(string endmonth, string beginmonth, string beginyear, string zth)
        {
            List<string> dsname = new List<string>();
            string ls_sql = "";

            // dsname stays empty unless this type matches, and then every loop below runs zero
            // times.
            if (is_softtype == "远光3.X")
            {
                // The select returns one object-table name per auxiliary type. The :ygzt and :ygnd
                // markers in the table name are passed to f_replace with zth and beginyear before
                // GetTable runs.
                ls_sql = "select Objecttablename from tf:ygzt:ygnd_zxhstype";
                ls_sql = f_replace(ls_sql, ":ygzt", zth);
                ls_sql = f_replace(ls_sql, ":ygnd", beginyear);
                DataTable dt = GetTable(ls_sql);
                foreach (DataRow row in dt.Rows)
                {
                    dsname.Add(row[0].ToString());
                }
            }
            //获取辅助项目代码表
            for (int i = 0; i < dsname.Count; i++)
            {
                // The first pass inserts objects that have a class row, at a level one above the
                // class FLevel. hsxmbh joins objectid and objectcode with '_', so id 15 with code
                // A01 gives "15_A01". other1 keeps the bare objectid for the balance join further
                // down.
                ls_sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc,other1,hsxmjc)  select 1,1,ltrim(rtrim(b.zxhslxbm)),b.zxhsmc,convert(varchar,a.objectid)+'_'+ltrim(rtrim(a.objectcode)),a.objectname,a.objectid,c.FLevel+1 from " + dsname[i] + " a,tf:ygzt:ygnd_zxhstype b,tf:ygzt:ygnd_zxhsclass c where b.Objecttablename='" + dsname[i] + "' and a.ClassId=c.ClassId";
                ls_sql = f_replace(ls_sql, ":ygzt", zth);
                ls_sql = f_replace(ls_sql, ":ygnd", beginyear);
                ExecuteNoQuery(ls_sql);
            }
            for (int i = 0; i < dsname.Count; i++)
            {
                // The second pass inserts at level 1 the objects whose type code plus hsxmbh is
                // not yet in c_hsxm_zdb. It must run after the first pass: objects without a class
                // row land here, and objects already inserted are skipped by the concatenated-key
                // check.
                ls_sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc,other1,hsxmjc)  select 1,1,ltrim(rtrim(b.zxhslxbm)),b.zxhsmc,convert(varchar,a.objectid)+'_'+ltrim(rtrim(a.objectcode)),a.objectname,a.objectid,1 from " + dsname[i] + " a,tf:ygzt:ygnd_zxhstype b where b.Objecttablename='" + dsname[i] + "' and convert(varchar,ltrim(rtrim(b.zxhslxbm)))+''+convert(varchar,convert(varchar,a.objectid)+'_'+ltrim(rtrim(a.objectcode))) not in(select hsxmlxbh+''+hsxmbh from c_hsxm_zdb)";
                ls_sql = f_replace(ls_sql, ":ygzt", zth);
                ls_sql = f_replace(ls_sql, ":ygnd", beginyear);
                ExecuteNoQuery(ls_sql);
            }

            //获取科目期初
            for (int i = 1; i <= dsname.Count; i++)
            {
                // Opening balances (fmonth '0') are summed per account and item. A row is kept
                // only where the type column is neither -1 nor empty and the pair matches a
                // c_hsxm_zdb row by type code and other1. This is why this loop must follow the
                // code-table loops.
                ls_sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs)select 1,1,ltrim(rtrim(a.kmdm)),ltrim(rtrim(a.zxhslxbm" + stringf(i, "") + ")),ltrim(rtrim(a.objectid" + stringf(i, "") + ")), sum(a.qcye) from tf:ygzt:ygnd_zxhsbwgather a,c_hsxm_zdb b where a.zxhslxbm" + stringf(i, "") + "<>-1 and convert(varchar,a.zxhslxbm" + stringf(i, "") + ")=b.hsxmlxbh and a.objectid" + stringf(i, "") + "=b.other1 and a.zxhslxbm" + stringf(i, "") + "<>'' and a.fmonth='0' group by a.kmdm,a.zxhslxbm" + stringf(i, "") + ",a.objectid" + stringf(i, "") + "";
                ls_sql = f_replace(ls_sql, ":ygzt", zth);
                ls_sql = f_replace(ls_sql, ":ygnd", beginyear);
                ExecuteNoQuery(ls_sql);
            }
            //获取账页明细
            for (int i = 1; i <= 3; i++)
            {
                // Voucher lines are selected by the month of pzrq. jdfx 0 fills jffse and jfsl,
                // and jdfx 1 fills dffse and dfsl. The other side is null because these CASEs have
                // no ELSE, and foreign amounts are fixed at 0. :ygnd also serves, unquoted, as the
                // kjyear value, and hsxmxh takes the first five characters of zxfldm.
                ls_sql = "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,hsxmxh,sm,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,dffse,dfsl,dffse_f)select 1,1,:ygnd as kjyear,month(a.pzrq) as kjmonth,pzbh as pzbh,a.pzlxdm as pzzl,b.flxh as bh,left(c.zxfldm,5) as hsxmxh, b.flzy as sm,ltrim(rtrim(b.kmdm)) as kmbh,ltrim(rtrim(c.fllxid" + stringf(i, "") + ")) as hsxmlxbh,ltrim(rtrim(c.fldxid" + stringf(i, "") + ")) as hsxmbh,(case b.jdfx when 0 then c.FLJE end) as jffse,0 as jffse_f,(case b.jdfx when 0 then c.flsl end)  as jfsl,(case b.jdfx when 1 then c.FLJE end) as dffse,(case b.jdfx when 1 then c.flsl end)  as dfsl,0 as dffse_f from tf:ygzt:ygnd_Voucher a ,tf:ygzt:ygnd_VoucherNote b,tf:ygzt:ygnd_VoucherSpec c where a.pzdm=b.pzdm and b.pzfldm =c.pzfldm and month(a.pzrq)>=:beginmonth and month(a.pzrq)<=:endmonth and c.fllxid" + stringf(i, "") + "<>-1 and c.fldxid" + stringf(i, "") + "<>-1";
                ls_sql = f_replace(ls_sql, ":ygzt", zth);
                ls_sql = f_replace(ls_sql, ":ygnd", beginyear);
                ls_sql = f_replace(ls_sql, ":endmonth", endmonth);
                ls_sql = f_replace(ls_sql, ":beginmonth", beginmonth);
                ExecuteNoQuery(ls_sql);
            }
        }
        //2.0 获取会计辅助项目对应关系
        private void of_yuanguang_hsxm(string endmonth, string beginmonth, string beginyear, string zth)
        {
            List<string> dsname = new List<string>();
            string ls_sql = "";
            if (is_softtype == "远光2.X")
            {
                // Each z_tabzxhstype row for account set zth names one object table.
                ls_sql = "select typetablename from z_tabzxhstype a where a.sszt = " + zth;
                DataTable dt = GetTable(ls_sql);
                foreach (DataRow row in dt.Rows)
                {
                    dsname.Add(row[0].ToString());
                }
            }
            //获取辅助项目代码表
            for (int i = 0; i < dsname.Count; i++)
            {
                // Each object table is copied whole into the code table, with ObjectID kept in
                // other1.
                ls_sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc,other1)" +
                    "select 1,1,a.typeid,a.objectcode,a.objectname,ObjectID from " + dsname[i] + " a";
                ExecuteNoQuery(ls_sql);
            }
            //获取科目期初
            for (int i = 0; i < dsname.Count; i++)
            {
                // Opening balances come from z_tabzxhsobjectqc, joined to each object table on
                // type id and object id. Every row is labelled debit '借', and hsxmbh here holds
                // the object id.
                ls_sql = "insert into c_hsxm_zz (dwid,ndid,kmbh,hsxmlxbh,hsxmbh,jdfx,ws_qcs)" +
                    "select 1,1,a.kmdm,a.typeid,b.objectid,'借',a.qcye from z_tabzxhsobjectqc a," + dsname[i] + " b " +
                    " where  a.typeid=b.typeid and a.objectid=b.objectid and a.sszt='" + zth + "'";
                ExecuteNoQuery(ls_sql);
            }
            //获取账页明细
            for (int i = 1; i <= 6; i++)
            {
                // jdfx 0 sends flje to jffse and jdfx 1 sends it to dffse, with 0 on the other
                // side. pzzl is the trimmed short name lxjc of the voucher type in z_tabpzlx for
                // the same account set.
                ls_sql = "insert into t_hsmx(dwid,ndid,pzzl,pzbh,bh,hsxmxh,kjyear,kjmonth,kmbh,hsxmlxbh,hsxmbh,jffse,dffse)" +
                    "select 1,1,ltrim(rtrim(b.lxjc)),a.pzdm,a.flxh,a.id,a.pzrqn,a.pzrqy,a.kmdm,a.typeid" + stringf(i, "") + ",a.objectid" + stringf(i, "") + ",(case a.jdfx when 0 then a.flje else 0 end),(case a.jdfx when 1 then a.flje else 0 end)" +
                    " from z_tablnzxhspz a inner join (select lxjc,lxdm from z_tabpzlx where sszt = '" + zth + "') b on b.lxdm =a.pzlx" +
                    " where a.sszt = '" + zth + "' and a.pzrqy>='" + beginmonth + "' and a.pzrqy<='" + endmonth + "' and a.pzrqn = '" + beginyear + "' and len(a.typeid" + stringf(i, "") + ") <> 0";
                ExecuteNoQuery(ls_sql);
            }
            // This is the same six-pass unpivot, reading z_tabzxhspz instead of z_tablnzxhspz.
            // Rows from both sources are appended to t_hsmx.
            for (int i = 1; i <= 6; i++)
            {
                ls_sql = "insert into t_hsmx(dwid,ndid,pzzl,pzbh,bh,hsxmxh,kjyear,kjmonth,kmbh,hsxmlxbh,hsxmbh,jffse,dffse)" +
                    "select 1,1,ltrim(rtrim(b.lxjc)),a.pzdm,a.flxh,a.id,a.pzrqn,a.pzrqy,a.kmdm,a.typeid" + stringf(i, "") + ",a.objectid" + stringf(i, "") + ",(case a.jdfx when 0 then a.flje else 0 end),(case a.jdfx when 1 then a.flje else 0 end)" +
                    " from z_tabzxhspz a inner join (select lxjc,lxdm from z_tabpzlx where sszt = '" + zth + "') b on b.lxdm =a.pzlx" +
                    " where a.sszt = '" + zth + "' and a.pzrqy>='" + beginmonth + "' and a.pzrqy<='" + endmonth + "' and a.pzrqn = '" + beginyear + "' and len(a.typeid" + stringf(i, "") + ") <> 0";
                ExecuteNoQuery(ls_sql);
            }
        }
        //4.0 根据被查单位的表结构获取辅项-用友zwzhclxt
        private void of_yyazwzhclxt(string beginyear, string beginmonth, string endyear, string endmonth, string zth)
        {
            List<string> otherxmjbid = new List<string>();
            string ls_sql = "";
            if (is_softtype == "用友A++政务综合处理系统")
            {
                // This selects the distinct item codes company zth uses from beginyear through
                // endyear. Each code is also a column name on gl_bal and gl_vou_detail_ass.
                ls_sql = "select distinct acc_item_code from gl_acc_item where co_code='" + zth + "' and fiscal between '" + beginyear + "' and '" + endyear + "'";
                DataTable dt = GetTable(ls_sql);
                foreach (DataRow row in dt.Rows)
                {
                    otherxmjbid.Add(row[0].ToString());
                }
            }

            for (int i = 0; i < otherxmjbid.Count; i++)
            {
                // An index is created on each item column of gl_bal, then of gl_vou_detail_ass,
                // before the grouped queries. Each index name carries its code.
                ls_sql = "create index i_gl_bal" + otherxmjbid[i] + " on gl_bal (" + otherxmjbid[i] + ")";
                ExecuteNoQuery(ls_sql);
            }
            for (int i = 0; i < otherxmjbid.Count; i++)
            {
                ls_sql = "create index i_gl_vou_detail_ass" + otherxmjbid[i] + " on gl_vou_detail_ass (" + otherxmjbid[i] + ")";
                ExecuteNoQuery(ls_sql);
            }
            for (int i = 0; i < otherxmjbid.Count; i++)
            {
                // Opening balances for period '0' of beginyear are debit minus credit, for both
                // amount and quantity, excluding rows with '*' in the item column. For example, dr
                // 500 and cr 200 give ws_qcs 300. The code goes in quoted as hsxmlxbh and unquoted
                // as the column whose value becomes hsxmbh. jdfx is left empty.
                ls_sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_sl)select 1,1,acc_code,'" + otherxmjbid[i] + "'," + otherxmjbid[i] + ",(sum(dr_amt)-sum(cr_amt)),'',(sum(qtydr_amt)-sum(qtycr_amt)) from gl_bal where fiscal='" + beginyear + "' and co_code='" + zth + "'  and " + otherxmjbid[i] + "<>'*' and fis_perd='0' group by acc_code,'" + otherxmjbid[i] + "'," + otherxmjbid[i] + "";
                ExecuteNoQuery(ls_sql);
            }
            for (int i = 0; i < otherxmjbid.Count; i++)
            {
                // This uses the same grouping, split by cur_code for currencies other than 'RMB'.
                // The foreign-currency difference goes into ws_qcs_f.
                ls_sql = "insert into c_wb_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_f,wbzl)select 1,1,acc_code,'" + otherxmjbid[i] + "'," + otherxmjbid[i] + ",(sum(dr_amt)-sum(cr_amt)),(sum(curdr_amt)-sum(curcr_amt)),cur_code as wb from gl_bal where fiscal='" + beginyear + "' and co_code='" + zth + "'  and " + otherxmjbid[i] + "<>'*' and fis_perd='0' and cur_code<>'RMB'group by acc_code,'" + otherxmjbid[i] + "'," + otherxmjbid[i] + ",cur_code";
                ExecuteNoQuery(ls_sql);
            }
            for (int i = 0; i < otherxmjbid.Count; i++)
            {
                // Voucher lines are taken from periods other than 0 of beginyear whose voucher
                // month is in range. dr_cr 1 puts stad_amt and curr_amt on the debit side and -1
                // on the credit side; any other value gives 0 on both. Quantities are written as
                // 0. Header, detail and assist rows are matched on voucher number, sequence,
                // account, company and fiscal year.
                ls_sql = "insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,hsxmxh,jfsl,jffse,dfsl,dffse,jffse_f,dffse_f)select 1,1,b.fiscal,month(b.vou_date),b.vou_no,b.vou_type_code,a.vou_seq,a.descpt,c.cur_code,c.ex_rate,a.acc_code,'" + otherxmjbid[i] + "',c." + otherxmjbid[i] + ",c.vou_detail_seq,0,case when c.dr_cr=1 then c.stad_amt else 0 end,0,case when c.dr_cr=-1 then c.stad_amt else 0 end,CASE WHEN c.dr_cr=1 THEN c.curr_amt ELSE 0 END,CASE WHEN c.dr_cr=-1 THEN c.curr_amt ELSE 0 END from gl_vou_detail a,gl_vou_head b ,gl_vou_detail_ass c  where a.vou_no=b.vou_no and a.vou_no=c.vou_no and a.vou_seq=c.vou_seq and a.account_id=b.account_id and a.account_id=c.account_id and a.co_code=b.co_code and a.co_code=c.co_code and b.co_code='" + zth + "' and a.fiscal='" + beginyear + "' and a.fiscal =b.fiscal and a.fiscal=c.fiscal and c." + otherxmjbid[i] + "<>'*' and b.fis_perd<>0 and month(b.vou_date)>='" + beginmonth + "' and month(b.vou_date)<='" + endmonth + "'";
                ExecuteNoQuery(ls_sql);
            }
        }
        //1.4 根据被查单位的表结构获取辅项
        #region 获取科目辅助项目
        private void of_yycjtt_hsxm(string beginyear, string beginmonth, string endmonth)
        {
            List<string> xmid = new List<string>();
            List<string> xmcode = new List<string>();
            List<string> InId = new List<string>();
            string ls_sql = "";


            // For either matching type, each row gives an item id, its source table and the ledger
            // column pointing into that table.
            if (is_softtype == "畅捷通T+标准版" || is_softtype == "畅捷通T+ CLOUD专属云18.0")
            {
                // A dtoname starting with UserDefineArticleDTO gets the prefix 'eap_'. Any other
                // dtoname has 'DTO' removed and 'aa_' added, so CustomerDTO becomes aa_Customer.
                // The third column is 'id' plus Name.
                ls_sql = "select id,case when dtoname like 'UserDefineArticleDTO%' then 'eap_'+dtoname else  'aa_'+replace(dtoname,'DTO','') end,'id'+Name from Eap_AuxiliaryAccounting where name>''";
            }
            DataTable dt = GetTable(ls_sql);
            // The three lists stay index-aligned: position i in xmid, xmcode and InId describes
            // the same item.
            foreach (DataRow row in dt.Rows)
            {
                xmid.Add(row[0].ToString());
                xmcode.Add(row[1].ToString());
                InId.Add(row[2].ToString());
            }
            //用友单位辅助项目
            //最好是辅助项目单位层次使用，以防止层次增加。任何一个层次里面编码是并列的，不能够出现同一编码（在一个层次内）

            for (int i = 0; i < xmcode.Count; i++)
            {
                // Each source table gets an index on id, the key the later joins use to reach it.
                ls_sql = "create index  i_" + xmcode[i] + " on " + xmcode[i] + "(id)";
                ExecuteNoQuery(ls_sql);
                // Codes are checked for duplicates within each table. If all codes are unique,
                // rows go in with the plain code. Otherwise unique codes keep the plain code and
                // repeated ones become code, '_' and id, so code 01 with ids 5 and 9 gives 01_5
                // and 01_9.
                ls_sql = "if not exists (select code from  " + xmcode[i] + " group by  code having count(code)>1)insert into c_hsxm_zdb (dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc) select distinct 1,1,'" + xmid[i] + "',code,name from " + xmcode[i] + "";
                ExecuteNoQuery(ls_sql);
                // For a given table, either the previous statement or this pair inserts, never
                // both, depending on whether any code repeats.
                ls_sql = "if  exists (select code from  " + xmcode[i] + " group by  code having count(code)>1)insert into c_hsxm_zdb (dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc) select distinct 1,1,'" + xmid[i] + "',code,name from " + xmcode[i] + " where code in (select code from  " + xmcode[i] + " group by code having count(code)=1)";
                ExecuteNoQuery(ls_sql);
                ls_sql = "if  exists (select code from  " + xmcode[i] + " group by  code having count(code)>1)insert into c_hsxm_zdb (dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc) select distinct 1,1,'" + xmid[i] + "',code+'_'+cast(id as varchar(10)),name from " + xmcode[i] + " where code in (select code from  " + xmcode[i] + " group by code having count(code)>1)";
                ExecuteNoQuery(ls_sql);
            }


            //科目辅助期初数
            //用友单位
            for (int i = 0; i < xmcode.Count; i++)
            {
                // Opening balances for accountingyear beginyear link detail rows to the account
                // and to the item row through the InId column, and nulls are summed as 0. This
                // statement covers unique codes. The next covers repeated codes in the code_id
                // form, grouped also by c.id so each duplicate stays separate and matches the code
                // table.
                ls_sql = "insert into c_hsxm_zz (dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_sl) select 1,1,b.code,'" + xmid[i] + "',c.code,sum(isnull(a.periodbeginbalanceamount,0)),sum(isnull(a.periodbeginbalancequantity,0))  from gl_accountperiodbegin gg,gl_accountperiodbegindetail a,aa_account b," + xmcode[i] + " c where gg.accountingyear=" + beginyear + " and gg.id=a.idaccountperiodbegindto and a.idaccountdto=b.id and a." + InId[i] + "=c.id and c.code in  (select code from " + xmcode[i] + " group by code having count(code)=1) group by b.code,c.code";
                ExecuteNoQuery(ls_sql);
                ls_sql = "insert into c_hsxm_zz (dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_sl) select 1,1,b.code,'" + xmid[i] + "',c.code+'_'+cast(c.id as varchar(10)),sum(isnull(a.periodbeginbalanceamount,0)),sum(isnull(a.periodbeginbalancequantity,0))  from gl_accountperiodbegin gg,gl_accountperiodbegindetail a,aa_account b," + xmcode[i] + " c where gg.accountingyear=" + beginyear + " and gg.id=a.idaccountperiodbegindto and a.idaccountdto=b.id and a." + InId[i] + "=c.id and c.code in  (select code from  " + xmcode[i] + " group by code having count(code)>1) group by b.code,c.code,c.id";
                ExecuteNoQuery(ls_sql);
            }

            //辅助项目外币
            for (int i = 0; i < xmcode.Count; i++)
            {
                // This is the same unique/repeated split for foreign currency, grouped
                // additionally by a.currency, with the original-currency amount in ws_qcs_f.
                ls_sql = "insert into c_wb_hsxm_zz(dwid,ndid,kmbh,wbzl,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_f)  select 1,1,b.code,a.currency,'" + xmid[i] + "',c.code,sum(isnull(a.periodbeginbalanceamount,0)),sum(isnull(a.periodbeginbalanceorigamount,0))  from gl_accountperiodbegin gg,gl_accountperiodbegindetail a,aa_account b," + xmcode[i] + " c where gg.accountingyear=" + beginyear + " and gg.id=a.idaccountperiodbegindto and a.idaccountdto=b.id and a." + InId[i] + "=c.id and c.code in  (select code from  " + xmcode[i] + " group by code having count(code)=1) group by b.code,c.code,a.currency";
                ExecuteNoQuery(ls_sql);
                ls_sql = "insert into c_wb_hsxm_zz(dwid,ndid,kmbh,wbzl,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_f)  select 1,1,b.code,a.currency,'" + xmid[i] + "',c.code+'_'+cast(c.id as varchar(10)),sum(isnull(a.periodbeginbalanceamount,0)),sum(isnull(a.periodbeginbalanceorigamount,0))  from gl_accountperiodbegin gg,gl_accountperiodbegindetail a,aa_account b," + xmcode[i] + " c where gg.accountingyear=" + beginyear + " and gg.id=a.idaccountperiodbegindto and a.idaccountdto=b.id and a." + InId[i] + "=c.id and c.code in  (select code from  " + xmcode[i] + " group by code having count(code)>1) group by b.code,c.code,a.currency,c.id";
                ExecuteNoQuery(ls_sql);
            }


            //明细
            for (int i = 0; i < xmcode.Count; i++)
            {
                // Journal rows for the year and period range that are not opening entries are
                // inserted. Debit and credit amounts, foreign amounts and quantities are copied as
                // stored, the summary is cut to 200 characters, and hsxmxh keeps the journal id.
                // The next statement handles repeated codes.
                ls_sql = "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,dffse,dffse_f,dfsl,hsxmxh) select 1,1,a.year,a.currentperiod,a.docno,b.name,a.rowno,left(a.summary,200),c.name,a.exchangerate,d.code,'" + xmid[i] + "',e.code,a.amountdr,a.origamountdr,a.quantitydr,a.amountcr,a.origamountcr,a.quantitycr,a.id   from  gl_journal a,aa_doctype b,aa_currency c, aa_account d," + xmcode[i] + " e where a.year=" + beginyear + "  and a.currentperiod>=" + beginmonth + "  and a.currentperiod<=" + endmonth + "  and a.iddoctype=b.id and a.idcurrency=c.id and a.idaccount =d.id and a." + InId[i] + " = e.id   and a.isperiodbegin=0 and e.code in  (select code from " + xmcode[i] + " group by code having count(code)=1)";
                ExecuteNoQuery(ls_sql);
                ls_sql = "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,dffse,dffse_f,dfsl,hsxmxh) select 1,1,a.year,a.currentperiod,a.docno,b.name,a.rowno,left(a.summary,200),c.name,a.exchangerate,d.code,'" + xmid[i] + "',e.code+'_'+cast(e.id as varchar(10)),a.amountdr,a.origamountdr,a.quantitydr,a.amountcr,a.origamountcr,a.quantitycr,a.id   from  gl_journal a,aa_doctype b,aa_currency c, aa_account d," + xmcode[i] + " e where a.year=" + beginyear + "  and a.currentperiod>=" + beginmonth + "  and a.currentperiod<=" + endmonth + "  and a.iddoctype=b.id and a.idcurrency=c.id and a.idaccount =d.id and a." + InId[i] + " = e.id   and a.isperiodbegin=0  and e.code in  (select code from  " + xmcode[i] + " group by code having count(code)>1)";
                ExecuteNoQuery(ls_sql);
            }
        }
        #endregion
        //用友GRP-A 



        private void  of_yygrpa(string beginyear, string beginmonth, string endmonth, string zth, string zbh)
        {
            List<string> otherxmjbid = new List<string>();
            string ls_sql = "";
            if (is_softtype == "用友GRP-A++")
            {
                // Item codes come from ma_acc_item with no company or year filter. Each serves as
                // a column name on gl_bal and gl_vou_detail_ass.
                ls_sql = "select distinct acc_item_code from ma_acc_item";
                DataTable dt = GetTable(ls_sql);
                foreach (DataRow row in dt.Rows)
                {
                    otherxmjbid.Add(row[0].ToString());
                }
            }

            for (int i = 0; i < otherxmjbid.Count; i++)
            {
                ls_sql = "create index i_gl_bal" + otherxmjbid[i] + " on gl_bal (" + otherxmjbid[i] + ")";
                ExecuteNoQuery(ls_sql);
            }
            for (int i = 0; i < otherxmjbid.Count; i++)
            {
                ls_sql = "create index i_gl_vou_detail_ass" + otherxmjbid[i] + " on gl_vou_detail_ass (" + otherxmjbid[i] + ")";
                ExecuteNoQuery(ls_sql);
            }
            for (int i = 0; i < otherxmjbid.Count; i++)
            {
                // Besides the company and year, every query in this method filters on account_id =
                // zbh. The item code is written lower-cased as hsxmlxbh, while grouping still uses
                // the code as given.
                ls_sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_sl)select 1,1,acc_code,lower('" + otherxmjbid[i] + "')," + otherxmjbid[i] + ",(sum(dr_amt)-sum(cr_amt)),'',(sum(qtydr_amt)-sum(qtycr_amt)) from gl_bal where fiscal='" + beginyear + "' and co_code='" + zth + "' and account_id='" + zbh + "' and " + otherxmjbid[i] + "<>'*' and fis_perd='0' group by acc_code,'" + otherxmjbid[i] + "'," + otherxmjbid[i] + "";
                ExecuteNoQuery(ls_sql);
            }
            for (int i = 0; i < otherxmjbid.Count; i++)
            {
                // Only non-'RMB' currencies are kept, and the foreign-currency difference goes
                // into ws_qcs_f.
                ls_sql = "insert into c_wb_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_f,wbzl)select 1,1,acc_code,lower('" + otherxmjbid[i] + "')," + otherxmjbid[i] + ",(sum(dr_amt)-sum(cr_amt)),(sum(curdr_amt)-sum(curcr_amt)),cur_code as wb from gl_bal where fiscal='" + beginyear + "' and co_code='" + zth + "' and account_id='" + zbh + "' and " + otherxmjbid[i] + "<>'*' and fis_perd='0' and cur_code<>'RMB'group by acc_code,'" + otherxmjbid[i] + "'," + otherxmjbid[i] + ",cur_code";
                ExecuteNoQuery(ls_sql);
            }
            for (int i = 0; i < otherxmjbid.Count; i++)
            {
                // Both the header and the assist rows must have fis_perd other than 0. Debit and
                // credit sides follow dr_cr 1 and -1, and quantities are written as 0.
                ls_sql = "insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,hsxmxh,jfsl,jffse,dfsl,dffse,jffse_f,dffse_f)select 1,1,b.fiscal,month(b.vou_date),b.vou_no,b.vou_type_code,a.vou_seq,a.descpt,c.cur_code,c.ex_rate,a.acc_code,lower('" + otherxmjbid[i] + "'),c." + otherxmjbid[i] + ",c.vou_detail_seq,0,case when c.dr_cr=1 then c.stad_amt else 0 end,0,case when c.dr_cr=-1 then c.stad_amt else 0 end,CASE WHEN c.dr_cr=1 THEN c.curr_amt ELSE 0 END,CASE WHEN c.dr_cr=-1 THEN c.curr_amt ELSE 0 END from gl_vou_detail a,gl_vou_head b ,gl_vou_detail_ass c  where a.vou_no=b.vou_no and a.vou_no=c.vou_no and a.vou_seq=c.vou_seq and c.account_id='" + zbh + "' and a.account_id='" + zbh + "' and a.account_id=b.account_id and a.account_id=c.account_id and a.co_code=b.co_code and a.co_code=c.co_code and b.co_code='" + zth + "' and a.fiscal='" + beginyear + "' and a.fiscal =b.fiscal and a.fiscal=c.fiscal and c." + otherxmjbid[i] + "<>'*' and b.fis_perd<>0  and c.fis_perd<>0 and month(b.vou_date)>='" + beginmonth + "' and month(b.vou_date)<='" + endmonth + "'";
                ExecuteNoQuery(ls_sql);
            }
        }


    }
}
