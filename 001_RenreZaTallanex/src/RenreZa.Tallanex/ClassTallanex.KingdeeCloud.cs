/*
 * Loads auxiliary-accounting data from three source ledger schemas into the same staging tables,
 * with one method per group of exact is_softtype strings. For any other value the property lists
 * stay empty and the per-property loops do nothing. Each method first reads the auxiliary
 * properties, with their lookup table and column names, into parallel lists. It then builds the
 * code dictionary c_hsxm_zdb, whose other1 column keeps the source's internal id so that balances
 * (c_hsxm_zz, c_wb_hsxm_zz) and voucher lines (t_hsmx) can be joined back to codes. Codes that
 * repeat within a type are made unique by appending the internal id.
 */
using System.Collections.Generic;
using System.Data;

namespace RenreZa.Tallanex;

public partial class ClassTallanex
{
    /// <summary>
    /// Builds the code dictionary for the book recorded in c_zdb from assistant data and base-data
    /// lookup tables, then loads opening balances and voucher lines keyed by those codes. Every
    /// dictionary lookup is limited to detail ids listed in temp_hsid, which must already exist
    /// because an index is created on it first.
    /// </summary>
    private void of_jdk3cloud_sql_hsxm(string beginyear, string beginmonth, string endmonth, string zth)
    {
        // The lists are parallel and indexed by property: js1 is the id, js4 the display name, js2
        // the localized lookup table, js3 the lookup table, js5 the property's column in
        // T_BD_FLEXITEMDETAILV, and js6 the lookup's key field.
        var hslx_js1 = new List<string>();
        var hslx_js2 = new List<string>();
        var hslx_js3 = new List<string>();
        var hslx_js4 = new List<string>();
        var hslx_js5 = new List<string>();
        var hslx_js6 = new List<string>();

        string sql;
        string l_locald = "";
        string l_orgid = "";

        if (this.is_softtype == "金蝶K3 Cloud 3.0.353.10" || this.is_softtype == "金蝶K3 Cloud 5.0_425.0.1.0")
        {
            // Reads the locale of the book's localized row whose name starts with c_zdb.ztname,
            // ordered by flocaleid descending. l_locald widens the property query beyond locale
            // 2052 and restricts several fallback inserts below.
            sql = "select flocaleid from T_BD_ACCOUNTBOOK_L,c_zdb where   fbookid=zth and rtrim(fname) like rtrim(ztname)+'%'order by flocaleid desc ";
            l_locald = this.Fetch(sql);

            sql = "select fuseorgid from T_BD_ACCOUNTBOOK,c_zdb where   fbookid=zth";
            l_orgid = this.Fetch(sql);

            // The left join to T_META_LOOKUPCLASS keeps properties that have no lookup class. For
            // those, the table and key columns read back as empty strings.
            sql = "select distinct b.fid as hslx,b.fname as hsmc,c.FTABLENAME+'_L' as tltable,c.FTABLENAME as ttable,a.fflexnumber as hscol1,c.FPKFIELDNAME as hscol2 from t_bd_flexitemproperty_l b,t_bd_flexitemproperty a left join T_META_LOOKUPCLASS c on a.fvaluesource=c.FFORMID where a.fid=b.fid and ( b.flocaleid='2052' or b.flocaleid='" + of_sqlstr(l_locald) + "')";
            foreach (DataRow dr_hs in this.GetTable(sql).Rows)
            {
                hslx_js1.Add(dr_hs[0].ToString());
                hslx_js4.Add(dr_hs[1].ToString());
                hslx_js2.Add(dr_hs[2].ToString());
                hslx_js3.Add(dr_hs[3].ToString());
                hslx_js5.Add(dr_hs[4].ToString());
                hslx_js6.Add(dr_hs[5].ToString());
            }
        }

        // Every c_hsxm_zdb1 lookup below filters T_BD_FLEXITEMDETAILV on the fdetailid values in
        // temp_hsid.
        sql = "create index i_temp_hsid on temp_hsid(fdetailid)";
        this.ExecuteNoQuery(sql);

        for (var i = 0; i < hslx_js1.Count; i++)
        {
            // The index name depends only on the key field, and the same name is created on both
            // the localized table and the base table.
            sql = "create index i_" + hslx_js6[i] + " on " + hslx_js2[i] + "(" + hslx_js6[i] + ")";
            this.ExecuteNoQuery(sql);

            sql = "create index i_" + hslx_js6[i] + " on  " + hslx_js3[i] + "(" + hslx_js6[i] + ")";
            this.ExecuteNoQuery(sql);
        }

        for (var i = 0; i < hslx_js1.Count; i++)
        {
            // Assistant data entries whose id appears in this property's column of the temp_hsid
            // detail rows are loaded in every locale the book has. The next insert adds l_locald
            // rows whose type and id pair is not yet stored.
            sql = "insert into c_hsxm_zdb1(hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc,other1) select distinct b.fid,b.fname,c.fnumber,d.FDATAVALUE,c.FENTRYID from T_BD_FLEXITEMPROPERTY a,T_BD_FLEXITEMPROPERTY_L b,T_BAS_ASSISTANTDATAENTRY c,T_BAS_ASSISTANTDATAENTRY_L d,T_BD_ACCOUNTBOOK_L f where b.fid='" + of_sqlstr(hslx_js1[i]) + "' and a.fid=b.fid and a.FVALUETYPE=1 and c.FENTRYID=d.FENTRYID and a.fvaluesource=c.FID and f.FBOOKID='" + of_sqlstr(zth) + "' and f.flocaleid=b.flocaleid and f.flocaleid=d.flocaleid   and c.FENTRYID in (SELECT " + hslx_js5[i] + " FROM T_BD_FLEXITEMDETAILV a,temp_hsid b where b.fdetailid=a.fid and  " + hslx_js5[i] + ">'0')";
            this.ExecuteNoQuery(sql);

            sql = "insert into c_hsxm_zdb1(hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc,other1) select distinct b.fid,b.fname,c.fnumber,d.FDATAVALUE,c.FENTRYID from T_BD_FLEXITEMPROPERTY a,T_BD_FLEXITEMPROPERTY_L b,T_BAS_ASSISTANTDATAENTRY c,T_BAS_ASSISTANTDATAENTRY_L d,T_BD_ACCOUNTBOOK_L f where b.fid='" + of_sqlstr(hslx_js1[i]) + "' and a.fid=b.fid and a.FVALUETYPE=1 and c.FENTRYID=d.FENTRYID and a.fvaluesource=c.FID and f.FBOOKID='" + of_sqlstr(zth) + "' and f.flocaleid=b.flocaleid and  b.flocaleid='" + of_sqlstr(l_locald) + "' and f.flocaleid=d.flocaleid   and c.FENTRYID in (SELECT " + hslx_js5[i] + " FROM T_BD_FLEXITEMDETAILV a,temp_hsid b where b.fdetailid=a.fid and  " + hslx_js5[i] + ">'0') and not exists(select 1 from c_hsxm_zdb1 z where z.hsxmlxbh=b.fid and z.other1=c.FENTRYID)";
            this.ExecuteNoQuery(sql);

            // Base data comes from the lookup tables, joined on the key field, with the code from
            // fnumber and the name from fname. This insert takes every locale. The next two add
            // only l_locald rows and rows whose FUSEORGID is the book's organization, and each
            // skips ids already stored for the type.
            sql = "insert into c_hsxm_zdb1(hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc,other1) select distinct '" + of_sqlstr(hslx_js1[i]) + "','" + of_sqlstr(hslx_js4[i]) + "',fnumber,fname, a." + hslx_js6[i] + " from " + hslx_js2[i] + " a," + hslx_js3[i] + " b   where a." + hslx_js6[i] + "=b." + hslx_js6[i] + "  and b." + hslx_js6[i] + " in (SELECT " + hslx_js5[i] + " FROM T_BD_FLEXITEMDETAILV a,temp_hsid b where b.fdetailid=a.fid and len( " + hslx_js5[i] + ")>0)";
            this.ExecuteNoQuery(sql);

            sql = "insert into c_hsxm_zdb1(hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc,other1) select distinct '" + of_sqlstr(hslx_js1[i]) + "','" + of_sqlstr(hslx_js4[i]) + "',fnumber,fname, a." + hslx_js6[i] + " from " + hslx_js2[i] + " a," + hslx_js3[i] + " b   where a." + hslx_js6[i] + "=b." + hslx_js6[i] + "  and a.flocaleid='" + of_sqlstr(l_locald) + "' and b." + hslx_js6[i] + " in (SELECT " + hslx_js5[i] + " FROM T_BD_FLEXITEMDETAILV a,temp_hsid b where b.fdetailid=a.fid and len( " + hslx_js5[i] + ")>0) and not exists(select 1 from c_hsxm_zdb1 z where z.hsxmlxbh='" + of_sqlstr(hslx_js1[i]) + "' and z.other1=a." + hslx_js6[i] + ")";
            this.ExecuteNoQuery(sql);

            sql = "insert into c_hsxm_zdb1(hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc,other1) select distinct '" + of_sqlstr(hslx_js1[i]) + "','" + of_sqlstr(hslx_js4[i]) + "',fnumber,fname, a." + hslx_js6[i] + " from " + hslx_js2[i] + " a," + hslx_js3[i] + " b   where a." + hslx_js6[i] + "=b." + hslx_js6[i] + " and b.FUSEORGID='" + of_sqlstr(l_orgid) + "'     and b." + hslx_js6[i] + " in (SELECT " + hslx_js5[i] + " FROM T_BD_FLEXITEMDETAILV a,temp_hsid b where b.fdetailid=a.fid and len( " + hslx_js5[i] + ")>0) and not exists(select 1 from c_hsxm_zdb1 z where z.hsxmlxbh='" + of_sqlstr(hslx_js1[i]) + "' and z.other1=a." + hslx_js6[i] + ")";
            this.ExecuteNoQuery(sql);
        }

        // Type and code pairs are split into those seen once (c_hsxm_zdb2) and those seen more
        // than once (c_hsxm_zdb3). The final copy keeps plain codes where they are unique and
        // suffixes the rest.
        sql = "select hsxmlxbh,hsxmbh  into   c_hsxm_zdb2  from  c_hsxm_zdb1 group by hsxmlxbh,hsxmbh having count(hsxmbh)=1 ";
        this.ExecuteNoQuery(sql);

        sql = "select hsxmlxbh,hsxmbh  into   c_hsxm_zdb3  from  c_hsxm_zdb1 group by hsxmlxbh,hsxmbh having count(hsxmbh)>1 ";
        this.ExecuteNoQuery(sql);

        // select into has just created the tables, so the indexes can only be added now, before
        // the joins below use them.
        sql = "create index  c_hsxm_zdb1  on c_hsxm_zdb1(hsxmlxbh(10),hsxmbh(30))";
        this.ExecuteNoQuery(sql);

        sql = "create index  c_hsxm_zdb2  on c_hsxm_zdb2(hsxmlxbh(10),hsxmbh(30))";
        this.ExecuteNoQuery(sql);

        sql = "create index  c_hsxm_zdb3  on c_hsxm_zdb3(hsxmlxbh(10),hsxmbh(30)) ";
        this.ExecuteNoQuery(sql);

        sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc,other1)  select 1,1, a.hsxmlxbh,a.hsxmlxmc,a.hsxmbh,a.hsxmmc,a.other1 from  c_hsxm_zdb1 a left join  c_hsxm_zdb2  b on a.hsxmlxbh=b.hsxmlxbh and a.hsxmbh=b.hsxmbh  where b.hsxmbh is not null ";
        this.ExecuteNoQuery(sql);

        // Repeated codes get '_' and the internal id appended. For example, code '001' held by ids
        // 100 and 200 becomes '001_100' and '001_200'.
        sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc,other1)  select 1,1, a.hsxmlxbh,a.hsxmlxmc,a.hsxmbh+'_'+a.other1,a.hsxmmc,a.other1 from  c_hsxm_zdb1 a left join  c_hsxm_zdb3  b on a.hsxmlxbh=b.hsxmlxbh and a.hsxmbh=b.hsxmbh  where b.hsxmbh is not null ";
        this.ExecuteNoQuery(sql);

        // Opening balances in fcurrencyid 0 for beginyear and beginmonth are summed per account
        // number and code. t_gl_balanceadjust and t_gl_balance are summed separately, so each adds
        // its own rows. The detail column is converted to varchar(50) so it can match other1. jdfx
        // stays empty and the quantity is 0.
        for (var i = 0; i < hslx_js1.Count; i++)
        {
            sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_sl) select 1,1,c.fnumber as kmbh,'" + of_sqlstr(hslx_js1[i]) + "',e.hsxmbh,sum(a.fbeginbalance) as qcs,'',0 from t_gl_balanceadjust a,t_bd_account c,t_bd_flexitemdetailv d,c_hsxm_zdb e where a.faccountid=c.facctid and a.fcurrencyid=0  and d.fid=a.fdetailid   and convert(varchar(50),d." + hslx_js5[i] + ")=e.other1 and len(d." + hslx_js5[i] + ")>0 and  e.hsxmlxbh='" + of_sqlstr(hslx_js1[i]) + "' and a.faccountbookid='" + of_sqlstr(zth) + "' and a.fyear='" + of_sqlstr(beginyear) + "' and a.fperiod='" + of_sqlstr(beginmonth) + "' and a.fdetailid<>0  group by  c.fnumber,e.hsxmbh";
            this.ExecuteNoQuery(sql);

            sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_sl) select 1,1,c.fnumber as kmbh,'" + of_sqlstr(hslx_js1[i]) + "',e.hsxmbh,sum(a.fbeginbalance) as qcs,'',0 from t_gl_balance a,t_bd_account c,t_bd_flexitemdetailv d,c_hsxm_zdb e where a.faccountid=c.facctid and a.fcurrencyid=0  and d.fid=a.fdetailid   and convert(varchar(50),d." + hslx_js5[i] + ")=e.other1 and len(d." + hslx_js5[i] + ")>0 and  e.hsxmlxbh='" + of_sqlstr(hslx_js1[i]) + "' and a.faccountbookid='" + of_sqlstr(zth) + "' and a.fyear='" + of_sqlstr(beginyear) + "' and a.fperiod='" + of_sqlstr(beginmonth) + "' and a.fdetailid<>0  group by  c.fnumber,e.hsxmbh";
            this.ExecuteNoQuery(sql);
        }

        // Foreign-currency opening balances take fcurrencyid above 0. The currency name in locale
        // 2052 becomes wbzl, and fbeginbalancefor goes into ws_qcs_f.
        for (var i = 0; i < hslx_js1.Count; i++)
        {
            sql = "insert into  c_wb_hsxm_zz(dwid,ndid,kmbh,wbzl,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_f) select 1,1,c.fnumber as kmbh,b.fname,'" + of_sqlstr(hslx_js1[i]) + "',e.hsxmbh,sum(a.fbeginbalance) as qcs,'',sum(a.fbeginbalancefor) from t_gl_balanceadjust a,t_bd_currency_l  b,t_bd_account c,t_bd_flexitemdetailv d,c_hsxm_zdb e where a.faccountid=c.facctid and a.fcurrencyid>0 and a.fcurrencyid=b.fcurrencyid   and d.fid=a.fdetailid   and convert(varchar(50),d." + hslx_js5[i] + ")=e.other1 and len(d." + hslx_js5[i] + ")>0 and  e.hsxmlxbh='" + of_sqlstr(hslx_js1[i]) + "' and a.faccountbookid='" + of_sqlstr(zth) + "' and a.fyear='" + of_sqlstr(beginyear) + "' and a.fperiod='" + of_sqlstr(beginmonth) + "' and b.flocaleid='2052'  and a.fdetailid<>0  group by  b.fname,c.fnumber,e.hsxmbh";
            this.ExecuteNoQuery(sql);

            sql = "insert into  c_wb_hsxm_zz(dwid,ndid,kmbh,wbzl,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_f) select 1,1,c.fnumber as kmbh,b.fname,'" + of_sqlstr(hslx_js1[i]) + "',e.hsxmbh,sum(a.fbeginbalance) as qcs,'',sum(a.fbeginbalancefor) from t_gl_balance a,t_bd_currency_l  b,t_bd_account c,t_bd_flexitemdetailv d,c_hsxm_zdb e where a.faccountid=c.facctid and a.fcurrencyid>0 and a.fcurrencyid=b.fcurrencyid   and d.fid=a.fdetailid   and convert(varchar(50),d." + hslx_js5[i] + ")=e.other1 and len(d." + hslx_js5[i] + ")>0 and  e.hsxmlxbh='" + of_sqlstr(hslx_js1[i]) + "' and a.faccountbookid='" + of_sqlstr(zth) + "' and a.fyear='" + of_sqlstr(beginyear) + "' and a.fperiod='" + of_sqlstr(beginmonth) + "' and b.flocaleid='2052'   and a.fdetailid<>0    group by  b.fname,c.fnumber,e.hsxmbh";
            this.ExecuteNoQuery(sql);
        }

        for (var i = 0; i < hslx_js1.Count; i++)
        {
            // Voucher entries of the book in periods beginmonth through endmonth of beginyear,
            // from vouchers with finvalid 0. fdc 1 fills the debit columns and -1 fills the credit
            // ones; for example, fdc -1 with famount 50 gives jffse 0 and dffse 50. The
            // explanation is cut to 150 characters and fentryid is kept as hsxmxh.
            sql = "insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,hsxmxh,jffse,jffse_f,jfsl,jfdj,dffse,dffse_f,dfsl,dfdj) select 1,1,a.fyear,a.fperiod,a.fvouchergroupno,c.fname,b.fentryseq,left(b.fexplanation,150),e.fname,b.fexchangerate,d.fnumber,'" + of_sqlstr(hslx_js1[i]) + "',g.hsxmbh,b.fentryid as hsxmxh, case when b.fdc=1 then b.famount else 0 end,case when b.fdc=1 then b.famountfor else 0 end,case when b.fdc=1 then b.fquantity else 0 end,case when b.fdc=1 then b.funitprice else 0 end,case when b.fdc=-1 then b.famount else 0 end, case when b.fdc=-1 then b.famountfor else 0 end,case when b.fdc=-1 then b.fquantity else 0 end,case when b.fdc=-1 then b.funitprice else 0 end from t_gl_voucher a,t_gl_voucherentry b,t_bd_vouchergroup_l c,t_bd_account d,t_bd_currency_l e,t_bd_flexitemdetailv f,c_hsxm_zdb g where a.fvoucherid=b.fvoucherid and a.fvouchergroupid=c.fvchgroupid and b.faccountid=d.facctid and b.fcurrencyid=e.fcurrencyid and f.fid=b.fdetailid and b.fdetailid<>0 and convert(varchar(50), f." + hslx_js5[i] + ")=g.other1 and len(f. " + hslx_js5[i] + ")>0 and a.faccountbookid='" + of_sqlstr(zth) + "'  and g.hsxmlxbh='" + of_sqlstr(hslx_js1[i]) + "' and a.fyear='" + of_sqlstr(beginyear) + "' and a.fperiod>='" + of_sqlstr(beginmonth) + "' and a.fperiod<='" + of_sqlstr(endmonth) + "' and c.flocaleid=e.flocaleid and e.flocaleid='2052' and a.finvalid=0";
            this.ExecuteNoQuery(sql);
        }
    }

    /// <summary>
    /// Loads a schema where balances and voucher entries reference assistant groups in
    /// T_GL_ASSIST_BD, whose fvalue is a base-data id and whose fflexfield names the property.
    /// Period ids are read as text, with year and month at one of two offsets. Each offset gets its
    /// own statement, guarded by an exists check on the year at that offset.
    /// </summary>
    private void of_jdycq_sql_hsxm(string beginyear, string beginmonth, string endmonth, string zth)
    {
        // Per property: js7 is the flex field, js2 and js5 the display name, js1 the base table,
        // js4 the localized table, js3 the code column and js6 the name column.
        var hslx_js1 = new List<string>();
        var hslx_js2 = new List<string>();
        var hslx_js3 = new List<string>();
        var hslx_js4 = new List<string>();
        var hslx_js5 = new List<string>();
        var hslx_js6 = new List<string>();
        var hslx_js7 = new List<string>();

        string sql;
        string l_locald = "";
        string l_orgid = "";

        if (this.is_softtype == "金蝶云苍穹" || this.is_softtype == "金蝶云星瀚-全库特殊处理版")
        {
            sql = "select flocaleid from T_BD_ACCOUNTBOOKS_L,c_zdb where fid=zth and rtrim(fname) like rtrim(ztname)+'%'";
            l_locald = this.Fetch(sql);

            sql = "select forgid from T_BD_ACCOUNTBOOKS,c_zdb where fid=zth";
            l_orgid = this.Fetch(sql);

            // Only properties that some balance row actually uses are read. 'fnumber' is fixed as
            // the code column, and t_sec_user takes its names from ftruename instead of fname.
            sql = "select distinct a.fflexfield,c.fname,c.fname,b.ftablename,b.ftablename||'_l','fnumber',case when b.ftablename='t_sec_user' then 'ftruename' else 'fname' end  from t_bas_flex_property a,t_bas_flex_property_l c,t_meta_mainentityinfo b ,t_gl_balance d,T_GL_ASSIST_BD e where c.fentryid=a.fentryid and a.fvaluesource=b.fid and c.flocaleid='zh_CN' and d.fassgrpid =e.fid and e.fflexfield =a.fflexfield ";
            foreach (DataRow dr_hs in this.GetTable(sql).Rows)
            {
                hslx_js7.Add(dr_hs[0].ToString());
                hslx_js2.Add(dr_hs[1].ToString());
                hslx_js5.Add(dr_hs[2].ToString());
                hslx_js1.Add(dr_hs[3].ToString());
                hslx_js4.Add(dr_hs[4].ToString());
                hslx_js3.Add(dr_hs[5].ToString());
                hslx_js6.Add(dr_hs[6].ToString());
            }
        }

        for (var i = 0; i < hslx_js2.Count; i++)
        {
            // Indexes each localized table on fid, using the same index name i_fnumber on every
            // table.
            sql = "create index i_fnumber on  " + hslx_js4[i] + "(fid)";
            this.ExecuteNoQuery(sql);
        }

        for (var i = 0; i < hslx_js2.Count; i++)
        {
            // row_number per code, ordered by fid, keeps the first id's code unchanged and
            // suffixes later ones with '-Id' plus the last ten characters of fid, so codes stay
            // unique. other1 stores fid and other3 stores the flex field, and this pair is matched
            // against T_GL_ASSIST_BD later. Only ids referenced by that flex field are loaded.
            sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc,other1,other3) select 1,1,'" + of_sqlstr(hslx_js2[i]) + "','" + of_sqlstr(hslx_js5[i]) + "',case when a.rn = 1 then a." + hslx_js3[i] + " else a." + hslx_js3[i] + "||'-Id'||right(a.fid,10) end,b." + hslx_js6[i] + ",a.fid,'" + of_sqlstr(hslx_js7[i]) + "' from (select fid ," + hslx_js3[i] + ",row_number()over(partition by " + hslx_js3[i] + " order by fid) rn from   " + hslx_js1[i] + " )a," + hslx_js4[i] + " b where a.fid=a.fid and a.fid=b.fid and b.flocaleid='zh_CN' and a.fid in  (select fvalue from T_GL_ASSIST_BD where fflexfield='" + of_sqlstr(hslx_js7[i]) + "')";
            this.ExecuteNoQuery(sql);
        }

        for (var i = 0; i < hslx_js2.Count; i++)
        {
            // The period key is beginyear + '0' + beginmonth; for example, beginmonth '5' gives
            // YYYY05, where YYYY is beginyear. A row counts if its range starts at or before the
            // key and its end period lies after it. It uses fbeginlocal when the row starts
            // exactly at the key and fendlocal otherwise. This statement reads the year from
            // character 2 and the next from character 3.
            sql = "if exists(select distinct fperiodid from t_gl_balance a where substring(cast(a.fperiodid as varchar),2,4)='" + of_sqlstr(beginyear) + "') insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_sl) select 1,1,c.fnumber as kmbh,'" + of_sqlstr(hslx_js2[i]) + "',e.hsxmbh,sum(CASE WHEN substring(cast(a.fperiodid as varchar),2,7)='" + of_sqlstr(beginyear) + "'+'0'+'" + of_sqlstr(beginmonth) + "' THEN a.fbeginlocal ELSE a.fendlocal END) as qcs,'',0 from t_gl_balance a,t_bd_account c,T_GL_ASSIST_BD d,c_hsxm_zdb e where a.faccountid=c.fid and a.fcurrencyid>=1  and d.fid=a.fassgrpid   and d.fvalue =e.other1 and d.fflexfield=e.other3 and e.hsxmlxbh='" + of_sqlstr(hslx_js2[i]) + "'   and substring(cast(a.fperiodid as varchar),2,7)<='" + of_sqlstr(beginyear) + "'+'0'+'" + of_sqlstr(beginmonth) + "' and substring(cast(a.fendperiodid as varchar),2,7)>'" + of_sqlstr(beginyear) + "'+'0'+'" + of_sqlstr(beginmonth) + "' and a.fassgrpid<>0 and a.forgid='" + of_sqlstr(l_orgid) + "'  group by  c.fnumber,e.hsxmbh";
            this.ExecuteNoQuery(sql);

            sql = "if exists(select distinct fperiodid from t_gl_balance a where substring(cast(a.fperiodid as varchar),3,4)='" + of_sqlstr(beginyear) + "') insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_sl) select 1,1,c.fnumber as kmbh,'" + of_sqlstr(hslx_js2[i]) + "',e.hsxmbh,sum(CASE WHEN substring(cast(a.fperiodid as varchar),3,7)='" + of_sqlstr(beginyear) + "'+'0'+'" + of_sqlstr(beginmonth) + "' THEN a.fbeginlocal ELSE a.fendlocal END) as qcs,'',0 from t_gl_balance a,t_bd_account c,T_GL_ASSIST_BD d,c_hsxm_zdb e where a.faccountid=c.fid and a.fcurrencyid>=1  and d.fid=a.fassgrpid   and d.fvalue =e.other1 and d.fflexfield=e.other3 and e.hsxmlxbh='" + of_sqlstr(hslx_js2[i]) + "'   and substring(cast(a.fperiodid as varchar),3,7)<='" + of_sqlstr(beginyear) + "'+'0'+'" + of_sqlstr(beginmonth) + "' and substring(cast(a.fendperiodid as varchar),3,7)>'" + of_sqlstr(beginyear) + "'+'0'+'" + of_sqlstr(beginmonth) + "' and a.fassgrpid<>0 and a.forgid='" + of_sqlstr(l_orgid) + "'  group by  c.fnumber,e.hsxmbh";
            this.ExecuteNoQuery(sql);
        }

        for (var i = 0; i < hslx_js2.Count; i++)
        {
            // Foreign balances take fcurrencyid above 1 and match the period exactly on the year
            // and two-digit month text at fixed offsets. The currency id is stored as wbzl.
            sql = "if exists(select distinct fperiodid from t_gl_balance a where substring(cast(a.fperiodid as varchar),2,4)='" + of_sqlstr(beginyear) + "') insert into c_wb_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_f,wbzl) select 1,1,c.fnumber as kmbh,'" + of_sqlstr(hslx_js2[i]) + "',e.hsxmbh,sum(a.fbeginlocal) as qcs,sum(a.fbeginfor) as ws_qcs_f,a.fcurrencyid from t_gl_balance a,t_bd_account c,T_GL_ASSIST_BD d,c_hsxm_zdb e where a.faccountid=c.fid and a.fcurrencyid>1  and d.fid=a.fassgrpid   and d.fvalue =e.other1 and d.fflexfield=e.other3 and e.hsxmlxbh='" + of_sqlstr(hslx_js2[i]) + "' and substring(cast(a.fperiodid as varchar),2,4)='" + of_sqlstr(beginyear) + "' and substring(cast(a.fperiodid as varchar),7,2)='" + of_sqlstr(beginmonth) + "' and a.fassgrpid<>0 and a.forgid='" + of_sqlstr(l_orgid) + "'  group by  c.fnumber,e.hsxmbh,a.fcurrencyid";
            this.ExecuteNoQuery(sql);

            sql = "if exists(select distinct fperiodid from t_gl_balance a where substring(cast(a.fperiodid as varchar),3,4)='" + of_sqlstr(beginyear) + "') insert into c_wb_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_f,wbzl) select 1,1,c.fnumber as kmbh,'" + of_sqlstr(hslx_js2[i]) + "',e.hsxmbh,sum(a.fbeginlocal) as qcs,sum(a.fbeginfor) as ws_qcs_f,a.fcurrencyid from t_gl_balance a,t_bd_account c,T_GL_ASSIST_BD d,c_hsxm_zdb e where a.faccountid=c.fid and a.fcurrencyid>1  and d.fid=a.fassgrpid   and d.fvalue =e.other1 and d.fflexfield=e.other3 and e.hsxmlxbh='" + of_sqlstr(hslx_js2[i]) + "' and substring(cast(a.fperiodid as varchar),3,4)='" + of_sqlstr(beginyear) + "' and substring(cast(a.fperiodid as varchar),8,2)='" + of_sqlstr(beginmonth) + "' and a.fassgrpid<>0 and a.forgid='" + of_sqlstr(l_orgid) + "'  group by  c.fnumber,e.hsxmbh,a.fcurrencyid";
            this.ExecuteNoQuery(sql);
        }

        // Three voucher-line statements cover different period encodings. This one uses
        // t_bd_period's year and period number, and the next two slice fperiodid. Only vouchers
        // with fbillstatus 'C' of the book's organization in locale l_locald are taken. Quantities
        // and prices go to the debit side when fentrydc is '1' and to the credit side when it is
        // '-1'.
        sql = "if exists(select distinct fnumber from t_bd_period a where left(a.fnumber,4)='" + of_sqlstr(beginyear) + "') insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,jfdj,dffse,dffse_f,dfsl,dfdj)  select distinct 1,1,left(p.fnumber,4),right(p.fnumber,2),a.fnumber,c.fname,b.fseq,left(b.fdescription,120),e.fname,b.flocalexchangerate,d.fnumber,g.hsxmlxbh,g.hsxmbh,flocaldebit,foriginaldebit,case when b.fentrydc='1' then b.fquantity else 0 end,case when b.fentrydc='1' then b.fprice else 0 end,flocalcredit,foriginalcredit,case when b.fentrydc='-1' then b.fquantity else 0 end,case when b.fentrydc='-1' then b.fprice else 0 end    from t_gl_voucher a,t_gl_voucherentry b,t_gl_vouchertype_l c,t_bd_account d,t_bd_currency_l e,T_GL_ASSIST_BD f,c_hsxm_zdb g,t_bd_period p  where    a.fid=b.fid and a.ftypeid =c.fid and b.faccountid=d.fid and c.flocaleid=e.flocaleid  and b.fcurrencyid=e.fid and a.fperiodid=p.fid  and b.fassgrpid=f.fid and f.fvalue =g.other1 and f.fflexfield=g.other3   and p.fperiodyear='" + of_sqlstr(beginyear) + "' and p.fperiodnumber between '" + of_sqlstr(beginmonth) + "' and '" + of_sqlstr(endmonth) + "' and a.fbillstatus='C' and a.forgid='" + of_sqlstr(l_orgid) + "' and c.flocaleid='" + of_sqlstr(l_locald) + "'";
        this.ExecuteNoQuery(sql);

        sql = "if exists(select distinct fperiodid from t_gl_voucher a where substring(cast(a.fperiodid as varchar),2,4)='" + of_sqlstr(beginyear) + "') insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,jfdj,dffse,dffse_f,dfsl,dfdj)  select distinct 1,1,substring(cast(a.fperiodid as varchar),2,4),substring(cast(a.fperiodid as varchar),7,2),a.fnumber,c.fname,b.fseq,left(b.fdescription,120),e.fname,b.flocalexchangerate,d.fnumber,g.hsxmlxbh,g.hsxmbh,flocaldebit,foriginaldebit,case when b.fentrydc='1' then b.fquantity else 0 end,case when b.fentrydc='1' then b.fprice else 0 end,flocalcredit,foriginalcredit,case when b.fentrydc='-1' then b.fquantity else 0 end,case when b.fentrydc='-1' then b.fprice else 0 end    from t_gl_voucher a,t_gl_voucherentry b,t_gl_vouchertype_l c,t_bd_account d,t_bd_currency_l e,T_GL_ASSIST_BD f,c_hsxm_zdb g  where    a.fid=b.fid and a.ftypeid =c.fid and b.faccountid=d.fid and c.flocaleid=e.flocaleid  and b.fcurrencyid=e.fid  and b.fassgrpid=f.fid and f.fvalue =g.other1 and f.fflexfield=g.other3  and a.forgid=b.forgid and substring(cast(a.fperiodid as varchar),2,4)='" + of_sqlstr(beginyear) + "' and substring(cast(a.fperiodid as varchar),7,2)>='" + of_sqlstr(beginmonth) + "' and substring(cast(a.fperiodid as varchar),7,2)<='" + of_sqlstr(endmonth) + "' and a.fbillstatus='C' and a.forgid='" + of_sqlstr(l_orgid) + "' and c.flocaleid='" + of_sqlstr(l_locald) + "'";
        this.ExecuteNoQuery(sql);

        sql = "if exists(select distinct fperiodid from t_gl_voucher a where substring(cast(a.fperiodid as varchar),3,4)='" + of_sqlstr(beginyear) + "') insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,jfdj,dffse,dffse_f,dfsl,dfdj)  select distinct 1,1,substring(cast(a.fperiodid as varchar),3,4),substring(cast(a.fperiodid as varchar),8,2),a.fnumber,c.fname,b.fseq,left(b.fdescription,120),e.fname,b.flocalexchangerate,d.fnumber,g.hsxmlxbh,g.hsxmbh,flocaldebit,foriginaldebit,case when b.fentrydc='1' then b.fquantity else 0 end,case when b.fentrydc='1' then b.fprice else 0 end,flocalcredit,foriginalcredit,case when b.fentrydc='-1' then b.fquantity else 0 end,case when b.fentrydc='-1' then b.fprice else 0 end    from t_gl_voucher a,t_gl_voucherentry b,t_gl_vouchertype_l c,t_bd_account d,t_bd_currency_l e,T_GL_ASSIST_BD f,c_hsxm_zdb g  where    a.fid=b.fid and a.ftypeid =c.fid and b.faccountid=d.fid and c.flocaleid=e.flocaleid  and b.fcurrencyid=e.fid  and b.fassgrpid=f.fid and f.fvalue =g.other1 and f.fflexfield=g.other3  and a.forgid=b.forgid and substring(cast(a.fperiodid as varchar),3,4)='" + of_sqlstr(beginyear) + "' and substring(cast(a.fperiodid as varchar),8,2)>='" + of_sqlstr(beginmonth) + "' and substring(cast(a.fperiodid as varchar),8,2)<='" + of_sqlstr(endmonth) + "' and a.fbillstatus='C' and a.forgid='" + of_sqlstr(l_orgid) + "' and c.flocaleid='" + of_sqlstr(l_locald) + "'";
        this.ExecuteNoQuery(sql);
    }

    /// <summary>
    /// Builds only the c_hsxm_zdb dictionary for one product version. It reads properties the same
    /// way as of_jdycq_sql_hsxm and indexes both the base and localized tables.
    /// </summary>
    private void of_jdyxh_sql_hsxm(string beginyear, string beginmonth, string endmonth, string zth)
    {
        var hslx_js1 = new List<string>();
        var hslx_js2 = new List<string>();
        var hslx_js3 = new List<string>();
        var hslx_js4 = new List<string>();
        var hslx_js5 = new List<string>();
        var hslx_js6 = new List<string>();
        var hslx_js7 = new List<string>();

        string sql;

        if (this.is_softtype == "金蝶云星瀚6.0.14")
        {
            sql = "select distinct a.fflexfield,c.fname,c.fname,b.ftablename,b.ftablename||'_l','fnumber',case when b.ftablename='t_sec_user' then 'ftruename' else 'fname' end  from t_bas_flex_property a,t_bas_flex_property_l c,t_meta_mainentityinfo b ,t_gl_balance d,T_GL_ASSIST_BD e where c.fentryid=a.fentryid and a.fvaluesource=b.fid and c.flocaleid='zh_CN' and d.fassgrpid =e.fid and e.fflexfield =a.fflexfield ";
            foreach (DataRow dr_hs in this.GetTable(sql).Rows)
            {
                hslx_js7.Add(dr_hs[0].ToString());
                hslx_js2.Add(dr_hs[1].ToString());
                hslx_js5.Add(dr_hs[2].ToString());
                hslx_js1.Add(dr_hs[3].ToString());
                hslx_js4.Add(dr_hs[4].ToString());
                hslx_js3.Add(dr_hs[5].ToString());
                hslx_js6.Add(dr_hs[6].ToString());
            }
        }

        for (var i = 0; i < hslx_js2.Count; i++)
        {
            sql = "create index i_fnumber on " + hslx_js1[i] + "(fid)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_fnumber on  " + hslx_js4[i] + "(fid)";
            this.ExecuteNoQuery(sql);
        }

        for (var i = 0; i < hslx_js2.Count; i++)
        {
            // Assistant data entries are keyed by fentryid rather than fid, so they get their own
            // statement. Both branches group the zh_CN rows to one per id before numbering
            // repeated codes, and both take names from the localized table.
            if (hslx_js4[i] == "t_bas_assistantdataentry_l")
            {
                sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc,other1,other3) select 1,1,'" + of_sqlstr(hslx_js2[i]) + "','" + of_sqlstr(hslx_js5[i]) + "',case when a.rn = 1 then a." + hslx_js3[i] + " else a." + hslx_js3[i] + "||'-Id'||right(a.fentryid,10) end,a." + hslx_js6[i] + ",a.fentryid,'" + of_sqlstr(hslx_js7[i]) + "' from (select fentryid ," + hslx_js3[i] + "," + hslx_js6[i] + ",row_number()over(partition by " + hslx_js3[i] + " order by fentryid) rn from   " + hslx_js4[i] + "  where flocaleid='zh_CN' group by fentryid ," + hslx_js3[i] + "," + hslx_js6[i] + ")a  where   a.fentryid in  (select fvalue from T_GL_ASSIST_BD where fflexfield='" + of_sqlstr(hslx_js7[i]) + "')";
            }
            else
            {
                sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc,other1,other3) select 1,1,'" + of_sqlstr(hslx_js2[i]) + "','" + of_sqlstr(hslx_js5[i]) + "',case when a.rn = 1 then a." + hslx_js3[i] + " else a." + hslx_js3[i] + "||'-Id'||right(a.fid,10) end,a." + hslx_js6[i] + ",a.fid,'" + of_sqlstr(hslx_js7[i]) + "' from (select fid ," + hslx_js3[i] + "," + hslx_js6[i] + ",row_number()over(partition by " + hslx_js3[i] + " order by fid) rn from   " + hslx_js4[i] + "  where flocaleid='zh_CN' group by fid ," + hslx_js3[i] + "," + hslx_js6[i] + ")a  where   a.fid in  (select fvalue from T_GL_ASSIST_BD where fflexfield='" + of_sqlstr(hslx_js7[i]) + "')";
            }

            this.ExecuteNoQuery(sql);
        }
    }

    /// <summary>
    /// Doubles single quotes so the value can sit inside a quoted SQL literal, and turns null into
    /// an empty string. For example, it's becomes it''s.
    /// </summary>
    private static string of_sqlstr(string value)
    {
        return value == null ? "" : value.Replace("'", "''");
    }
}
