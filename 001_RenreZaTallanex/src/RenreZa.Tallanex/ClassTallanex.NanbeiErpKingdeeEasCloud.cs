/*
 * Loads auxiliary-accounting (hsxm) opening balances and voucher detail from two source ledger
 * schemas into c_hsxm_zz, c_wb_hsxm_zz and t_hsmx, and for the second schema also fills the
 * mapping table c_hsxm_zdb. Each method first checks the is_softtype field. When it does not
 * match, the list of types stays empty, so the per-type loops insert nothing, but the second
 * method still runs its table, index and delete statements. All SQL is built by string
 * concatenation, with period and company arguments passed through of_sqlstr, and runs through
 * ExecuteNoQuery, GetTable and Fetch. In the second method the order matters: tamp_pz and the
 * c_hsxm_zdb mappings must exist before the balance and detail inserts that join on them, and
 * temp_hsqcs is filled only when no nonzero opening balance was found.
 */
using System.Collections.Generic;
using System.Globalization;

namespace RenreZa.Tallanex;

public partial class ClassTallanex
{
    /// <summary>
    /// Reads type codes from c_hsxm_lx and uses each code twice, as a stored value and as the name
    /// of the sna_ivou column that holds the item for that type. The &gt;'' test skips rows where
    /// that column is empty.
    /// </summary>
    private void of_nberpglxt90_hsxm(string endmonth, string beginmonth, string beginyear)
    {
        List<string> ls_hsxmlxbh = new List<string>();

        string ls_sql = "";

        // Only this exact software-type string loads codes; any other value leaves ls_hsxmlxbh
        // empty, and the method then does nothing.
        if (is_softtype == "南北ERP管理系统V9.0")
        {
            ls_sql = "select hsxmlxbh from c_hsxm_lx";

            foreach (System.Data.DataRow r in GetTable(ls_sql).Rows)
            {
                ls_hsxmlxbh.Add(r[0].ToString());
            }
        }


        for (int l_Idx = 0; l_Idx < ls_hsxmlxbh.Count; l_Idx++)
        {
            // Opening balances are month '0' rows. sum(vdc*scy) nets debits (vdc 1) against
            // credits (vdc -1): 100 debit and 30 credit give 70, stored with a fixed direction
            // value. The year filter uses the endmonth argument.
            ls_sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx)"
                + "select 1,1,acode,'" + ls_hsxmlxbh[l_Idx] + "'," + ls_hsxmlxbh[l_Idx] + ",sum(vdc*scy),'借' from sna_ivou where year='"
                + of_sqlstr(endmonth) + "'  and " + ls_hsxmlxbh[l_Idx] + ">'' and month='0' group by acode,'" + ls_hsxmlxbh[l_Idx]
                + "'," + ls_hsxmlxbh[l_Idx];
            ExecuteNoQuery(ls_sql);

        }



        for (int l_Idx = 0; l_Idx < ls_hsxmlxbh.Count; l_Idx++)
        {
            // Same as the loop above, but per currency: grouping adds fcode, and sum(vdc*fcy)
            // gives the foreign-currency total in ws_qcs_f next to the local total.
            ls_sql = "insert into c_wb_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_f,wbzl)"
                + "select 1,1,acode,'" + ls_hsxmlxbh[l_Idx] + "'," + ls_hsxmlxbh[l_Idx] + ",sum(vdc*scy),sum(vdc*fcy),'借' ,fcode from sna_ivou where year='"
                + of_sqlstr(endmonth) + "' and  " + ls_hsxmlxbh[l_Idx] + ">'' and month='0' group by acode,fcode,'" + ls_hsxmlxbh[l_Idx] + "'," + ls_hsxmlxbh[l_Idx];
            ExecuteNoQuery(ls_sql);
        }

        for (int l_Idx = 0; l_Idx < ls_hsxmlxbh.Count; l_Idx++)
        {
            // Splits each line by vdc into debit (jffse, jfsl, jfdj) and credit (dffse, dfsl,
            // dfdj) columns and puts zero on the other side, so vdc 1 with scy 50 gives jffse 50
            // and dffse 0. The join to sna_hvou on vid, month and vtype copies only lines that
            // have a matching header. month>0 leaves out the opening rows. The month range is
            // bounded by beginmonth and beginyear as passed.
            ls_sql = "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,kmbh,hsxmlxbh,hsxmbh,hsxmxh,hbzl,jffse,jfsl,jfdj,dffse,dfsl,dfdj)  "
                + "select 1,1,a.year,a.month,a.vno,a.vtype,a.idx,left(a.expl,40),a.acode,'" + ls_hsxmlxbh[l_Idx] + "'," + ls_hsxmlxbh[l_Idx] + ",a.vid,a.fcode, "
                + "case when a.vdc =1 then a.scy else 0 end,case when a.vdc =1 then a.qty else 0 end, case when a.vdc =1 then a.upric else 0 end, "
                + "case when a.vdc =-1 then a.scy else 0 end,case when a.vdc =-1 then a.qty else 0 end,case when a.vdc =-1 then a.upric else 0 end "
                + " from sna_ivou a,sna_hvou b where a.vid=b.vid and a.month=b.month and a.vtype=b.vtype and a.month>0 and  " + ls_hsxmlxbh[l_Idx]
                + ">'' and a.month between  '" + of_sqlstr(beginmonth) + "' and '" + of_sqlstr(beginyear) + "'  ";

            ExecuteNoQuery(ls_sql);
        }
    }

    /// <summary>
    /// Fills opening balances, per-currency balances and voucher detail for each assist type,
    /// working through the staging table tamp_pz and the mapping table c_hsxm_zdb. beginyear and
    /// beginmonth pick the opening period and endmonth closes the voucher range. zth is the company
    /// id, hbzl a currency name for the fallback balances, and sfsh decides whether unposted
    /// vouchers count.
    /// </summary>
    private void of_oraclejdeascloud_hsxm(string endmonth, string beginmonth, string beginyear, string zth, string hbzl, string sfsh)
    {
        List<string> ls_table = new List<string>();

        List<string> ls_table_src = new List<string>();

        string ls_sql = "";

        if (is_softtype == "金蝶EAS CLOUD")
        {
            // Each row pairs a table of item records with the t_bd_assistanthg column that points
            // into it. The two lists stay index-aligned and drive every later loop.
            ls_sql = "select distinct FRealtionDataObject,fmappingfieldname from t_bd_asstacttype order by FRealtionDataObject";

            foreach (System.Data.DataRow r in GetTable(ls_sql).Rows)
            {
                ls_table.Add(r[0].ToString());
                ls_table_src.Add(r[1].ToString());
            }
        }

        // temp_hsqcs is created here but filled only in the fallback branch near the end.
        ls_sql = "create table temp_hsqcs(fnumber varchar(50),hsxmlxbh varchar(50),hsxmbh varchar(100),qc decimal(20,4),qc_sl decimal(20,4))";
        ExecuteNoQuery(ls_sql);

        ls_sql = "create index i_temp_hsqcs on temp_hsqcs(fnumber,hsxmlxbh,hsxmbh)";
        ExecuteNoQuery(ls_sql);

        // These indexes support the joins on the source tables further down.
        ls_sql = "create index i_t_bd_asstacttype on t_bd_asstacttype(frealtiondataobject)";
        ExecuteNoQuery(ls_sql);

        ls_sql = "create index i_t_gl_assistbalance on t_gl_assistbalance(fassistgrpid,faccountid,fcurrencyid,fperiodid)";
        ExecuteNoQuery(ls_sql);

        ls_sql = "create index  i_T_BD_AccountView on  T_BD_AccountView(fid)";
        ExecuteNoQuery(ls_sql);

        ls_sql = "create index  i_t_bd_currency on  t_bd_currency(fid)";
        ExecuteNoQuery(ls_sql);

        ls_sql = "create index  i_t_bd_period on  t_bd_period(fid,fperiodyear)";
        ExecuteNoQuery(ls_sql);

        ls_sql = "create index  i_t_bd_vouchertypes on  t_bd_vouchertypes(fid)";
        ExecuteNoQuery(ls_sql);

        ls_sql = "create index i_c_hsxm_zdb9 on c_hsxm_zdb(other3)";
        ExecuteNoQuery(ls_sql);

        // tamp_pz is dropped and rebuilt so each run starts from an empty staging table;
        // key_column gives every copied row its own identity value.
        ls_sql = "drop table tamp_pz";
        ExecuteNoQuery(ls_sql);

        ls_sql = "create table tamp_pz(zbfid varchar(200),pzfcompanyid varchar(200),fvouchertypeid varchar(200),fcancellerid varchar(200),fbookeddate varchar(100),pzhfnumber varchar(350),fseq varchar(50),fdescription varchar(8000),flocalexchangerate decimal(22,10),fentrydc decimal(22,4),fbillid varchar(150),faccountid varchar(150),"
            + "fcurrencyid varchar(150),mxfid varchar(150),kmhfnumber varchar(350),kmfid varchar(150),kmfcompanyid varchar(150),fabstract  varchar(6000),jffse decimal(18,4),jfsl decimal(18,4),jffse_f decimal(18,4),jfdj  decimal(18,4),"
            + "dffse decimal(18,4),dfsl decimal(18,4),dffse_f decimal(18,4),dfdj  decimal(18,4),zdr varchar(100),zdrq varchar(100),shr varchar(100),shrq varchar(100),cnr varchar(100),cnrq varchar(100),jzr  varchar(100), key_column int identity not null, primary key(key_column))";
        ExecuteNoQuery(ls_sql);

        ls_sql = "create index  i_tamp_pz on  tamp_pz(zbfid,mxfid,kmfid,fbillid,faccountid)";
        ExecuteNoQuery(ls_sql);

        // Copies one row per voucher entry, with its voucher header and account attached.
        // fbookeddate is compared as text: for '2023-05-10', LEFT(...,4) gives '2023' and
        // SUBSTRING(...,6,2) gives '05', so beginmonth and endmonth must be two-digit strings to
        // compare correctly. Entries with fentrydc 1 fill the jf columns and 0 fill the df
        // columns. Vouchers must be uncancelled, belong to zth, and be posted unless sfsh is 0.
        ls_sql = "INSERT INTO tamp_pz(zbfid, pzfcompanyid, fvouchertypeid, fcancellerid, fbookeddate, pzhfnumber, fseq, fdescription, flocalexchangerate, fentrydc, fbillid, faccountid,fcurrencyid, mxfid, kmhfnumber, kmfid, kmfcompanyid,fabstract,jffse,jfsl,jffse_f,jfdj,dffse,dfsl,dffse_f,dfdj,zdr,zdrq,shr,shrq,cnr,cnrq,jzr) SELECT a.fid, a.fcompanyid, a.fvouchertypeid, a.fcancellerid, "
            + "a.fbookeddate, a.fnumber, b.fseq, b.fdescription, b.flocalexchangerate, b.fentrydc, b.fbillid,b.faccountid, b.fcurrencyid, b.fid AS EXPR1, c.fnumber AS EXPR2, c.fid AS EXPR3, c.fcompanyid AS EXPR4,a.fabstract,case b.fentrydc when 1 then b.flocalamount else 0 end,case b.fentrydc when 1 then b.fquantity else 0 end,case b.fentrydc when 1 then b.foriginalamount else 0 end,0,"
            + "case b.fentrydc when 0 then b.flocalamount else 0 end,case b.fentrydc when 0 then b.fquantity else 0 end,case b.fentrydc when 0 then b.foriginalamount else 0 end,0,a.fcreatorid as zdr,left(a.fcreatetime,10) as zdrq,a.fauditorid as shr,'',a.fcashierId as cnr,'',a.fposterId as jzr   FROM  "
            + "t_gl_voucher AS a INNER JOIN t_gl_voucherentry AS b ON a.fid = b.fbillid INNER JOIN "
            + " t_bd_accountview AS c ON b.faccountid = c.fid AND c.fcompanyid = a.fcompanyid WHERE "
            + " (LEFT(a.fbookeddate, 4) = '" + of_sqlstr(beginyear) + "') AND (SUBSTRING(a.fbookeddate, 6, 2) >= '" + of_sqlstr(beginmonth) + "') AND (SUBSTRING(a.fbookeddate, 6, 2) <= '" + of_sqlstr(endmonth) + "') "
            + " and (a.fposterid is not null or  '" + of_sqlstr(sfsh) + "'=0) AND (a.fcancellerid IS NULL)  AND (a.fcompanyid = '" + of_sqlstr(zth) + "')";
        ExecuteNoQuery(ls_sql);


        // These three deletes remove rows from the source voucher tables themselves: first other
        // companies' vouchers, then entries left without a voucher, then assist records left
        // without an entry. Each step relies on the one before it.
        ls_sql = "delete from t_gl_voucher where fcompanyid<>'" + of_sqlstr(zth) + "'";
        ExecuteNoQuery(ls_sql);


        ls_sql = "delete from t_gl_voucherentry where fbillid not in (select fid from t_gl_voucher )";
        ExecuteNoQuery(ls_sql);


        ls_sql = "delete from T_GL_VoucherAssistRecord where fentryid not in (select fid from t_gl_voucherentry )";
        ExecuteNoQuery(ls_sql);

        for (int l_Idx = 0; l_Idx < ls_table.Count; l_Idx++)
        {
            // Adds an identity column hsid to each item table; the second c_hsxm_zdb insert uses
            // it to build distinct fallback item numbers.
            ls_sql = "alter table " + ls_table[l_Idx] + " add hsid int identity";
            ExecuteNoQuery(ls_sql);
        }

        for (int l_Idx = 0; l_Idx < ls_table.Count; l_Idx++)
        {

            // The index on the mapping column serves the two inserts below and is dropped at the
            // end of the same iteration.
            ls_sql = "create index  i_assistanthg" + ls_table_src[l_Idx] + " on  t_bd_assistanthg(" + ls_table_src[l_Idx] + ")";
            ExecuteNoQuery(ls_sql);

            // Maps every item referenced from t_bd_assistanthg through this column. hsxmlxbh is
            // the type number, hsxmbh the item number, other1 the type fid and other3 the item
            // fid; later queries join other3 back to t_bd_assistanthg.
            ls_sql = "insert into c_hsxm_zdb (dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc,other1,other3)"
                + "select distinct 1,1,c.fnumber,b.fnumber,b.fname_l2,c.fid,b.fid from T_BD_ASSISTANTHG a," + ls_table[l_Idx]
                + " b,t_bd_asstacttype c where  a." + ls_table_src[l_Idx] + "=b.fid  and  c.frealtiondataobject='" + ls_table[l_Idx] + "'"
                + "  and c.fmappingfieldname='" + ls_table_src[l_Idx] + "'";

            ExecuteNoQuery(ls_sql);

            // Runs only for types whose fid is not yet in other1. The item number becomes fnumber
            // plus a fixed suffix plus hsid, cut to its last 30 characters, so 'A01' with hsid 7
            // gives 'A01_TALLANEX7'.
            ls_sql = "insert into c_hsxm_zdb (dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc,other1,other3)"
                            + "select distinct 1,1,c.fnumber,right(b.fnumber||'_TALLANEX'||b.hsid,30),b.fname_l2,c.fid,b.fid from T_BD_ASSISTANTHG a," + ls_table[l_Idx]
                            + " b,t_bd_asstacttype c where  a." + ls_table_src[l_Idx] + "=b.fid  and  c.frealtiondataobject='" + ls_table[l_Idx] + "'"
                            + "  and c.fmappingfieldname='" + ls_table_src[l_Idx] + "' and c.fid not in (select other1 from c_hsxm_zdb)";

            ExecuteNoQuery(ls_sql);

            ls_sql = "drop index  t_bd_assistanthg.i_assistanthg" + ls_table_src[l_Idx] + " ";
            ExecuteNoQuery(ls_sql);

        }






        for (int l_Idx = 0; l_Idx < ls_table.Count; l_Idx++)
        {
            // Index on (fid, mapping column) for the balance and detail joins of this iteration;
            // it is dropped only in the fallback branch below.
            ls_sql = "create index i_" + ls_table_src[l_Idx] + " on t_bd_assistanthg(fid," + ls_table_src[l_Idx] + " )";
            ExecuteNoQuery(ls_sql);

            // Opening balances from t_gl_assistbalance for the period of beginyear and beginmonth;
            // int.Parse turns '05' into 5 to match fperiodnumber. Only rows with a fixed currency
            // name and fbaltype '1' are summed per account, type and item. A non-numeric
            // beginmonth throws FormatException before any SQL runs.
            ls_sql = "insert into c_hsxm_zz (dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_sl,ws_fse_j,ws_fse_j_sl,ws_fse_d,ws_fse_d_sl) "
                + "select 1,1,d.fnumber,a.hsxmlxbh,a.hsxmbh,sum(c.fbeginbalancelocal),sum(c.fbeginqty),0,0,0,0 from c_hsxm_zdb a,t_bd_assistanthg b,t_gl_assistbalance c,t_bd_accountview d,"
                + "t_bd_currency e,t_bd_period f where a.other3=b." + ls_table_src[l_Idx] + " and b.fid=c.fassistgrpid and c.faccountid=d.fid and e.fid=c.fcurrencyid and e.fname_l2='(综合本位币)'  and f.fid=c.fperiodid "
                + "and  d.fcompanyid=c.forgunitid and  f.fperiodyear='" + of_sqlstr(beginyear) + "' and f.fperiodnumber=" + int.Parse(beginmonth, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) + " and c.fbaltype='1'  group by d.fnumber,a.hsxmlxbh,a.hsxmbh";
            ExecuteNoQuery(ls_sql);

            // Adds balances from t_gl_assistbalance_1l, whose fperiod is the year and month joined
            // as a number: '2023' and '05' give 202305, while a month of '5' would give 20235.
            ls_sql = "insert into c_hsxm_zz (dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_sl) "
                + "select 1,1,d.fnumber,a.hsxmlxbh,a.hsxmbh,sum(c.fbeginbalancelocal),sum(c.fbeginqty) from c_hsxm_zdb a,t_bd_assistanthg b,t_gl_assistbalance_1l c,t_bd_accountview d "
                + "where a.other3=b." + ls_table_src[l_Idx] + " and b.fid=c.fassistgrpid and c.faccountid=d.fid  and d.fcompanyid=c.forgunitid and c.fperiod=" + long.Parse(beginyear + beginmonth, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) + "   group by d.fnumber,a.hsxmlxbh,a.hsxmbh";
            ExecuteNoQuery(ls_sql);

            // Copies one detail row per assist record of the staged entries. kjmonth comes from
            // characters 6 and 7 of the date text: for '2023/05/01' there is no '/' and '05' is
            // used, but for '2023/5/1' the pair '5/' holds a '/' so only '5' is used. bh joins the
            // entry and assist-record sequence numbers, for example '3_1'.
            ls_sql = "if not EXISTS   (SELECT fname_l2 FROM T_ORG_Company where fname_l2 = '示例单位甲') insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,"
                + "kmbh,hsxmlxbh,hsxmbh,jffse,jfsl,jffse_f,dffse,dfsl,dffse_f,hsxmxh) select 1,1,left(convert(varchar(200),a.fbookeddate,112),4),CASE CHARINDEX('/', "
                + "SUBSTRING(CONVERT(varchar(200), a.fbookeddate,112), 6,2)) WHEN '0' THEN SUBSTRING(CONVERT(varchar(200),a.fbookeddate,112),6,2) ELSE "
                + "SUBSTRING(CONVERT(varchar(200), a.fbookeddate,112),6,1) END,a.pzhfnumber,left(d.fname_l2,30),a.fseq+'_'+cast(f.fseq as varchar(20)),left(f.fdescription,120),e.fname_l2,a.flocalexchangerate,"
                + "a.kmhfnumber,g.hsxmlxbh,g.hsxmbh,case a.fentrydc when 1 then f.flocalamount else 0 end,case a.fentrydc when 1 then f.fquantity else 0 end,"
                + "case when a.fentrydc=1 then f.foriginalamount else 0 end,case a.fentrydc when 0 then f.flocalamount else 0 end,case a.fentrydc when 0 then f.fquantity"
                + " else 0 end,case when a.fentrydc=0 then f.foriginalamount else 0 end,f.fid from tamp_pz a inner join t_bd_vouchertypes d on a.fvouchertypeid=d.fid inner join t_bd_currency e on "
                + "a.fcurrencyid=e.fid ,T_GL_VoucherAssistRecord f,c_hsxm_zdb g ,t_bd_assistanthg h where a.mxfid=f.fentryid and g.other3=h." + ls_table_src[l_Idx] + " and h.fid=f.fassgrpid";
            ExecuteNoQuery(ls_sql);


            // Runs instead of the previous statement when the company table holds a row with that
            // fixed name; the only difference is that sm takes the voucher abstract rather than
            // the assist-record description.
            ls_sql = "if EXISTS   (SELECT fname_l2 FROM T_ORG_Company where fname_l2 = '示例单位甲') insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,"
                + "kmbh,hsxmlxbh,hsxmbh,jffse,jfsl,jffse_f,dffse,dfsl,dffse_f,hsxmxh) select 1,1,left(convert(varchar(200),a.fbookeddate,112),4),CASE CHARINDEX('/', "
                + "SUBSTRING(CONVERT(varchar(200), a.fbookeddate,112), 6,2)) WHEN '0' THEN SUBSTRING(CONVERT(varchar(200),a.fbookeddate,112),6,2) ELSE "
                + "SUBSTRING(CONVERT(varchar(200), a.fbookeddate,112),6,1) END,a.pzhfnumber,left(d.fname_l2,30),a.fseq+'_'+cast(f.fseq as varchar(20)),left(a.fabstract,120),e.fname_l2,a.flocalexchangerate,"
                + "a.kmhfnumber,g.hsxmlxbh,g.hsxmbh,case a.fentrydc when 1 then f.flocalamount else 0 end,case a.fentrydc when 1 then f.fquantity else 0 end,"
                + "case when a.fentrydc=1  then f.foriginalamount else 0 end,case a.fentrydc when 0 then f.flocalamount else 0 end,case a.fentrydc when 0 then f.fquantity"
                + " else 0 end,case when a.fentrydc=0  then f.foriginalamount else 0 end,f.fid from tamp_pz a inner join t_bd_vouchertypes d on a.fvouchertypeid=d.fid inner join t_bd_currency e on "
                + "a.fcurrencyid=e.fid ,T_GL_VoucherAssistRecord f,c_hsxm_zdb g ,t_bd_assistanthg h where a.mxfid=f.fentryid and g.other3=h." + ls_table_src[l_Idx] + " and h.fid=f.fassgrpid";
            ExecuteNoQuery(ls_sql);

            // Foreign-currency opening balances per account, currency name, type and item, leaving
            // out two fixed currency names; ws_qcs_f sums fbeginbalancefor.
            ls_sql = "insert into c_wb_hsxm_zz (dwid,ndid,kmbh,wbzl,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_f) "
               + "select 1,1,d.fnumber,e.fname_l2,a.hsxmlxbh,a.hsxmbh,sum(c.fbeginbalancelocal),sum(c.fbeginbalancefor) from c_hsxm_zdb a,t_bd_assistanthg b,t_gl_assistbalance c,t_bd_accountview d,"
               + "t_bd_currency e,t_bd_period f where a.other3=b." + ls_table_src[l_Idx] + " and b.fid=c.fassistgrpid and c.faccountid=d.fid and e.fid=c.fcurrencyid and e.fname_l2 not in "
               + "('(综合本位币)','(综合报告币)')  and f.fid=c.fperiodid and  d.fcompanyid=c.forgunitid and  f.fperiodyear='" + of_sqlstr(beginyear) + "' and f.fperiodnumber=" + int.Parse(beginmonth, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) + " and c.fbaltype='1'  group by d.fnumber,e.fname_l2,a.hsxmlxbh,a.hsxmbh";
            ExecuteNoQuery(ls_sql);

            // Same as above for t_gl_assistbalance_1f, matched on the joined year-month period
            // like the _1l insert.
            ls_sql = "insert into c_wb_hsxm_zz (dwid,ndid,kmbh,wbzl,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_f) "
               + "select 1,1,d.fnumber,e.fname_l2,a.hsxmlxbh,a.hsxmbh,sum(c.fbeginbalancelocal),sum(c.fbeginbalancefor) from c_hsxm_zdb a,t_bd_assistanthg b,t_gl_assistbalance_1f c,t_bd_accountview d,"
               + "t_bd_currency e where a.other3=b." + ls_table_src[l_Idx] + " and b.fid=c.fassistgrpid and c.faccountid=d.fid and e.fid=c.fcurrencyid and d.fcompanyid=c.forgunitid and c.fperiod=" + long.Parse(beginyear + beginmonth, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)
               + " and e.fname_l2 not in ('(综合本位币)','(综合报告币)') group by d.fnumber,a.hsxmlxbh,a.hsxmbh,e.fname_l2 ";
            ExecuteNoQuery(ls_sql);
        }

        // When no nonzero opening balance was loaded, the prior year's closing balances are used
        // instead.
        ls_sql = "select count ( *) from c_hsxm_zz where ws_qcs <> 0  ";

        // int.Parse throws if the fetched count is not an integer string.
        if (int.Parse(Fetch(ls_sql)) == 0)
        {
            for (int l_Idx = 0; l_Idx < ls_table.Count; l_Idx++)
            {
                // Sums end balances at period 12 of the year computed as beginyear minus one,
                // limited to currency hbzl and company zth.
                ls_sql = "insert into temp_hsqcs (fnumber,hsxmlxbh,hsxmbh,qc,qc_sl)  "
                    + "select d.fnumber,a.hsxmlxbh,a.hsxmbh,sum(c.fendbalancelocal) as qc,sum(c.fendqty) as qc_sl"
                    + " from c_hsxm_zdb a,t_bd_assistanthg b,t_gl_assistbalance c,t_bd_accountview d,t_bd_currency e,t_bd_period f "
                    + "where a.other3=b." + ls_table_src[l_Idx] + " and b.fid=c.fassistgrpid and c.faccountid=d.fid and e.fid=c.fcurrencyid "
                    + "and e.fname_l2='" + of_sqlstr(hbzl) + "' and f.fid=c.fperiodid and c.forgunitid='" + of_sqlstr(zth) + "' and d.fcompanyid=c.forgunitid "
                    + "and f.fperiodyear=(" + stringf(integer(beginyear) - 1, "") + ") "
                    + "and f.fperiodnumber=12 and c.fbaltype='1' group by d.fnumber,a.hsxmlxbh,a.hsxmbh ";
                ExecuteNoQuery(ls_sql);
                // Drops the index created at the top of the balance loop; when this branch is
                // skipped, that index stays in place.
                ls_sql = "drop index t_bd_assistanthg. i_" + ls_table_src[l_Idx];
                ExecuteNoQuery(ls_sql);
            }
        }

        // Overwrites opening amount and quantity on rows whose account, type and item match
        // temp_hsqcs; other rows keep their values. When the fallback did not run, this call wrote
        // nothing to temp_hsqcs.
        ls_sql = "update c_hsxm_zz set ws_qcs=t.qc,ws_qcs_sl=t.qc_sl from  temp_hsqcs t where  t.fnumber=c_hsxm_zz.kmbh and t.hsxmlxbh=c_hsxm_zz.hsxmlxbh and t.hsxmbh=c_hsxm_zz.hsxmbh";
        ExecuteNoQuery(ls_sql);
    }
}
