/*
 * Copies auxiliary-dimension balances and voucher lines from a source accounting database into the
 * shared target tables c_hsxm_zdb, c_hsxm_zz, c_wb_hsxm_zz and t_hsmx. Each method first reads the
 * source's dimension metadata into index-aligned string lists, where entry i of every list
 * describes the same dimension. It then loops over those lists, building one SQL statement per
 * dimension per step by string concatenation and running it through ExecuteNoQuery. Methods gated
 * on is_softtype leave their lists empty when the value does not match, so their loops run zero
 * times. Some steps alter source tables first, and later steps read the columns or rows that those
 * earlier steps create.
 */
namespace RenreZa.Tallanex;

public partial class ClassTallanex
{
    /// <summary>
    /// Reads (related table, mapping column) pairs from t_bd_asstacttype into list and list2,
    /// ordered by table name. It adds hsid and indexes, builds the item table in two passes, and
    /// then fills opening balances, debit and credit lines, and foreign-currency balances. Every
    /// step joins T_BD_ASSISTANTHG on the mapping column named in list2.
    /// </summary>
    private void of_sqljdeas_hsxm(string endmonth, string beginmonth, string beginyear, string zth, string hbzl)
    {
        var list = new System.Collections.Generic.List<string>();
        var list2 = new System.Collections.Generic.List<string>();
        var text = "";
        // Only these two is_softtype values load metadata; any other value leaves both lists empty
        // and turns the method into a no-op.
        if (is_softtype == "金蝶EAS" || is_softtype == "金蝶EAS7.0") {
            text = "select distinct FRealtionDataObject,fmappingfieldname from t_bd_asstacttype  order by FRealtionDataObject";
            foreach (System.Data.DataRow row in GetTable(text).Rows) {
                list.Add(row[0].ToString());
                list2.Add(row[1].ToString());
            }
        }

        // Adds an identity column hsid to every referenced dimension table. The second item pass
        // below reads b.hsid, so this must run first.
        for (var j = 0; j < list.Count; j++) {
            text = "alter table " + list[j] + " add hsid int identity";
            ExecuteNoQuery(text);
        }

        for (var k = 0; k < list.Count; k++) {
            // The index name is the prefix plus the mapping column, so each mapping column gets
            // its own index over (fid, column) for the a.<column>=b.fid joins below.
            text = "create index i_t_bd_assistanthg" + list2[k] + " on t_bd_assistanthg(fid," + list2[k] + ")";
            ExecuteNoQuery(text);
        }

        for (var l = 0; l < list.Count; l++) {
            // other1 stores the type fid and other3 the item fid. Later steps join on other3 to
            // find an item and test other1 to see which types already have items.
            text = "insert into c_hsxm_zdb (dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc,other1,other3)select distinct 1,1,c.fnumber,b.fnumber,b.fname_l2,c.fid,b.fid from T_BD_ASSISTANTHG a," + list[l] +
                   " b,t_bd_asstacttype c where  a." + list2[l] + "=b.fid  and  c.frealtiondataobject='" + list[l] + "'  and c.fmappingfieldname='" + list2[l] + "'";
            ExecuteNoQuery(text);
        }

        for (var m = 0; m < list.Count; m++) {
            // Runs after the first pass has finished for every type, so it adds items only for
            // type fids with no row in c_hsxm_zdb. The item code is fnumber, '_TALLANEX' and hsid
            // joined, keeping the rightmost 30 characters; for example 'A01' with hsid 7 gives
            // 'A01_TALLANEX7'.
            text = "insert into c_hsxm_zdb (dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc,other1,other3)select distinct 1,1,c.fnumber,right(b.fnumber||'_TALLANEX'||b.hsid,30),b.fname_l2,c.fid,b.fid from T_BD_ASSISTANTHG a," +
                   list[m] + " b,t_bd_asstacttype c where  a." + list2[m] + "=b.fid  and  c.frealtiondataobject='" + list[m] + "'  and c.fmappingfieldname='" + list2[m] + "' and c.fid not in (select other1 from c_hsxm_zdb group by other1)";
            ExecuteNoQuery(text);
        }

        for (var n = 0; n < list.Count; n++) {
            // Opening balances per account, type and item, taken from balance type '1' rows for
            // currency name hbzl, org unit zth, year beginyear and period beginmonth. beginmonth
            // is concatenated unquoted, so it must be numeric text. The four movement columns are
            // written as 0.
            text = "insert into c_hsxm_zz (dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_sl,ws_fse_j,ws_fse_j_sl,ws_fse_d,ws_fse_d_sl) select 1,1,d.fnumber,a.hsxmlxbh,a.hsxmbh,sum(c.fbeginbalancelocal),sum(c.fbeginqty),0,0,0,0 from c_hsxm_zdb a,t_bd_assistanthg b,t_gl_assistbalance c,t_bd_accountview d,t_bd_currency e,t_bd_period f where a.other3=b." +
                   list2[n] + " and b.fid=c.fassistgrpid and c.faccountid=d.fid and e.fid=c.fcurrencyid and e.fname_l2='" + hbzl + "' and f.fid=c.fperiodid and c.forgunitid='" + zth +
                   "' and d.fcompanyid=c.forgunitid and f.fperiodyear='" + beginyear + "' and f.fperiodnumber=" + beginmonth +
                   " and c.fbaltype='1'  group by d.fnumber,a.hsxmlxbh,a.hsxmbh";
            ExecuteNoQuery(text);
        }

        for (var num = 0; num < list.Count; num++) {
            // Links c_cwpz rows to assist records through other1=fentryid. Rows with other2=1 fill
            // the jf (debit) amount, quantity and original-amount columns, and the record fid
            // becomes hsxmxh.
            text = "insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,jffse,jfsl,jffse_f,hsxmxh) select 1,1,a.kjyear,a.kjmonth,a.pzbh,a.pzzl,a.bh,a.sm,a.hbzl,a.hl,a.kmbh,g.hsxmlxbh,g.hsxmbh,f.flocalamount,f.fquantity,f.foriginalamount,f.fid  from c_cwpz a,T_GL_VoucherAssistRecord f,c_hsxm_zdb g,t_bd_assistanthg h where h.fid=f.fassgrpid and  g.other3=h." +
                   list2[num] + " and  a.other1=f.fentryid and a.other2=1";
            ExecuteNoQuery(text);
        }

        for (var num2 = 0; num2 < list.Count; num2++) {
            // Same join as the previous loop, but rows with other2=0 fill the df columns instead.
            text = "insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,dffse,dfsl,dffse_f,hsxmxh) select 1,1,a.kjyear,a.kjmonth,a.pzbh,a.pzzl,a.bh,a.sm,a.hbzl,a.hl,a.kmbh,g.hsxmlxbh,g.hsxmbh,f.flocalamount,f.fquantity,f.foriginalamount,f.fid  from c_cwpz a,T_GL_VoucherAssistRecord f,c_hsxm_zdb g,t_bd_assistanthg h where h.fid=f.fassgrpid and  g.other3=h." +
                   list2[num2] + " and  a.other1=f.fentryid and a.other2=0";
            ExecuteNoQuery(text);
        }

        for (var num3 = 0; num3 < list.Count; num3++) {
            // Foreign-currency opening balances, grouped by currency name so that each currency
            // gets its own row. The three listed currency names are left out. len(...)>0 skips
            // assist groups where this mapping column is empty.
            text = "insert into c_wb_hsxm_zz (dwid,ndid,kmbh,wbzl,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_f) select 1,1,d.fnumber,e.fname_l2,a.hsxmlxbh,a.hsxmbh,sum(c.fbeginbalancelocal),sum(c.fbeginbalancefor)from c_hsxm_zdb a,t_bd_assistanthg b,t_gl_assistbalance c,t_bd_accountview d,t_bd_currency e where a.other1 in (select fid from t_bd_asstacttype where frealtiondataobject='" +
                   list[num3] + "' and fmappingfieldname='" + list2[num3] + "')   and a.other3=b." + list2[num3] + " and len(b." + list2[num3] + ")>0 and b.fid=c.fassistgrpid and c.faccountid=d.fid and e.fid=c.fcurrencyid  and c.forgunitid='" + zth +
                   "' and d.fcompanyid=c.forgunitid and c.fperiodyear='" + beginyear + "' and e.fname_l2 not in ('(综合本位币)' ,'(综合报告币)' , '人民币') and c.fperiodnumber='" +
                   beginmonth + "' and c.fbaltype='1'  group by d.fnumber,a.hsxmlxbh,a.hsxmbh,e.fname_l2 ";
            ExecuteNoQuery(text);
        }
    }

    /// <summary>
    /// Has no is_softtype gate. Joins ACCN_XM_XT_BS to temp_hsb on type name and collects six
    /// lists: type code, type name, source table, code column, name column, and a generated column
    /// name. The generated name is 'cls_id' plus the row number in xm_no order, so the third type
    /// gets 'cls_id3'. That generated name is the column read in both accn_bs and the balance and
    /// line tables.
    /// </summary>
    private void of_sunfusionerp365_hsxm(string zth, string beginyear, string endyear, string beginmonth, string endmonth, string sfsh)
    {
        var list = new System.Collections.Generic.List<string>();
        var list2 = new System.Collections.Generic.List<string>();
        var list3 = new System.Collections.Generic.List<string>();
        var list4 = new System.Collections.Generic.List<string>();
        var list5 = new System.Collections.Generic.List<string>();
        var list6 = new System.Collections.Generic.List<string>();
        var text = "";
        text = "SELECT a.xm_no as hslxbh,a.name as hslxmc,b.tbname as tbname,hscol,hsname,'cls_id'+cast(ROW_NUMBER() OVER (ORDER BY a.xm_no) as varchar(2)) AS xh  FROM ACCN_XM_XT_BS a,temp_hsb b where a.name=b.hslx";
        foreach (System.Data.DataRow row in GetTable(text).Rows) {
            list.Add(row[0].ToString());
            list2.Add(row[1].ToString());
            list3.Add(row[2].ToString());
            list4.Add(row[3].ToString());
            list5.Add(row[4].ToString());
            list6.Add(row[5].ToString());
        }

        // list4 and list5 are inserted as raw column expressions of table list3, so the metadata
        // must hold valid column names for that table.
        for (var i = 0; i < list2.Count; i++) {
            text = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc)  select 1,1,'" + list[i] + "','" + list2[i] + "'," + list4[i] + "," + list5[i] + " from " +
                   list3[i] + " ";
            ExecuteNoQuery(text);
        }

        // Credit-side (dc='C') opening amounts and quantities are negated and every row is stored
        // with the debit marker, so the sign carries the direction; for example amtn_qc 100 on 'C'
        // becomes -100. Only iperiod=beginmonth is filtered, and accounts whose column is empty
        // are skipped.
        for (var j = 0; j < list2.Count; j++) {
            text = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,jdfx,ws_qcs,ws_qcs_sl)SELECT 1,1,b.acc_no,a." + list6[j] + ",b." +
                   list6[j] + ",'借',sum(case when b.dc='C' then isnull(-b.amtn_qc,0) else  isnull(b.amtn_qc,0) end) as qc,sum(case when b.dc='C' then isnull(-b.qty_qc,0) else  isnull(b.qty_qc,0) end) as qcs  from accn_bs a,sobj_fzhs_bs b where a.acc_no=b.acc_no and b.iperiod='" + beginmonth + "' and isnull(a." + list6[j] + ",'')>'' group by b.acc_no,a." + list6[j] + ",b." + list6[j] + " ";
            ExecuteNoQuery(text);
        }

        for (var num = 0; num < list2.Count; num++) {
            // The numeric voh_id is mapped to fixed type labels, and voh_id 1 is excluded. With
            // sfsh '0' unchecked vouchers are kept; any other value requires a non-empty chk_man.
            // dc 'D' fills the jf columns and 'C' fills the df columns, with quantity and price
            // written as 0. hsxmxh is mak_no followed by the line number.
            text = "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,hl,kmbh,hsxmlxbh,hsxmbh,hsxmxh,jffse,jffse_f,jfsl,jfdj,dffse,dffse_f,dfsl,dfdj)SELECT 1,1,year(b.mak_dat),month(b.mak_dat),b.voh_no as pzbh,(case b.voh_id when 1 then '开帐' when 2 then '现收' when 3 then '转账' when 4 then '现付' when 5 then '更正' when 6 then '银收' when 7 then '银付' end) as pzzl,a.itm as bh,left(a.acc_rem,80) as sm,a.cur_id as hbzl,a.exc_rto as hl,a.acc_no,c." +
                   list6[num] + ",a." + list6[num] +
                   ",a.mak_no+convert(varchar(10),a.itm),(case a.dc when 'D' then a.amtn else 0 end) as jffse,(case when a.dc ='D' and a.amt is not null then a.amt else 0 end) as jffse_f,0 as jfsl,0 as jfdj,(case a.dc when 'C' then a.amtn else 0 end) as dffse,(case when a.dc ='C' and a.amt is not null then a.amt else 0 end) as dffse_f,0 as dfsl,0 as dfdj from vdtl_bs a,vhed_bs b,accn_bs c where a.mak_no=b.mak_no and a.acc_no=c.acc_no and year(b.mak_dat)='" +
                   beginyear + "' and month(b.mak_dat)>='" + beginmonth + "' and month(b.mak_dat)<='" + endmonth + "' and ((b.chk_man is not null and b.chk_man<>'') or '" +
                   sfsh + "'='0') and b.voh_id<>1 and isnull(rtrim(c." + list6[num] + "),'')>''  ";
            ExecuteNoQuery(text);
        }
    }

    /// <summary>
    /// Reads kind id, source table and code column from Pu_AssistKind, and derives the name column
    /// by replacing 'Id' with 'Name'; for example 'cDeptId' becomes 'cDeptName'. Note that list2
    /// holds the kind id and list holds the source table.
    /// </summary>
    private void of_tcrj2007sql_hsxm(string beginyear, string beginmonth, string endmonth)
    {
        var list = new System.Collections.Generic.List<string>();
        var list2 = new System.Collections.Generic.List<string>();
        var list3 = new System.Collections.Generic.List<string>();
        var list4 = new System.Collections.Generic.List<string>();
        var text = "";
        if (is_softtype == "天畅软件2007") {
            text = "select cakid,cSourceName,cCodeName,REPLACE(cCodeName,'Id','Name') from Pu_AssistKind ";
            foreach (System.Data.DataRow row in GetTable(text).Rows) {
                list2.Add(row[0].ToString());
                list.Add(row[1].ToString());
                list3.Add(row[2].ToString());
                list4.Add(row[3].ToString());
            }
        }

        for (var i = 0; i < list.Count; i++) {
            text = "insert into c_hsxm_zdb (dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc) select distinct 1,1,'" + list2[i] + "'," + list3[i] + "," +
                   list4[i] + " from " + list[i];
            ExecuteNoQuery(text);
        }

        for (var j = 0; j < list.Count; j++) {
            // cybegindc=1 negates the sums. Because cybegindc is in the GROUP BY, an account and
            // item with balances on both sides produce two rows. cmonth is compared unquoted, so
            // beginmonth must be numeric text.
            text = "insert into c_hsxm_zz (dwid,ndid,kmbh,hsxmlxbh,hsxmbh,jdfx,ws_qcs,ws_qcs_sl) select 1,1,caccid,'" + list2[j] + "'," +
                   list3[j] + ",'借',case when cybegindc=1 then sum(-nybegin) else sum(nybegin) end ,case when cybegindc=1 then sum(-nybegins) else sum(nybegins) end  from Gl_AccAssist where cyear='" + beginyear + "' and cmonth=" + beginmonth + "  and " +
                   list3[j] + " is not null group by caccid," + list3[j] + ",cybegindc";
            ExecuteNoQuery(text);
        }

        for (var k = 0; k < list.Count; k++) {
            // Voucher type, currency and rate are written as empty strings. Year and month bounds
            // are concatenated unquoted, and only lines where this kind's column is non-null are
            // copied.
            text = "insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,hbzl,hl,sm,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,jfdj,dffse,dffse_f,dfsl,dfdj,hsxmxh) select 1,1,a.cyear as kjyear ," +
                   "a.cmonth as kjmonth,inumber as pzbh,'' as pzzl,ientryid as bh,'' as hbzl,'' as hl,a.cdigest as sm,caccid as kmbh,'" + list2[k] + "',a." + list3[k] +
                   ",a.ndr as jffse,a.ndrf as jffse_f,a.ndrs as jfsl,0 as jfdj,a.ncr as dffse, a.ncrf as dffse_f,a.ncrs as dfsl,0 as dfdj,a.iavid  from gl_accvoucher a" +
                   " where a.cyear=" + beginyear + " and a.cmonth>=" + beginmonth + " and a.cmonth<=" + endmonth + "  and a." + list3[k] + " is not null";
            ExecuteNoQuery(text);
        }
    }

    /// <summary>
    /// Each distinct SegNo gets a varchar(200) column c&lt;SegNo&gt; on both Segmentbalance and
    /// JournalLine. Only the first column is filled from SegValueNoGroup. Each segment value is a
    /// two-character type prefix followed by an item code, and a '+' separates it from the rest of
    /// the chain.
    /// </summary>
    private void of_tycwrjv16_sql_hsxm(string beginyear, string beginmonth, string endmonth, string sfsh)
    {
        var list = new System.Collections.Generic.List<string>();
        var text = "";
        if (is_softtype == "通用财务软件V1.6") {
            text = "select distinct SegNo from Segment";
            foreach (System.Data.DataRow row in GetTable(text).Rows) {
                list.Add(row[0].ToString());
            }
        }

        for (var i = 0; i < list.Count; i++) {
            text = "update Segmentbalance set c" + list[i] + "=''";
            ExecuteNoQuery(text);
            // The added column holds the unparsed remainder of the segment chain for this SegNo.
            text = "alter table Segmentbalance add c" + list[i] + "  varchar(200) ";
            ExecuteNoQuery(text);
            // Only the first list entry gets the full SegValueNoGroup. The later columns are
            // filled one by one by the shifting updates in the balance and line loops.
            if (i == 0) {
                text = "update Segmentbalance set c" + list[i] + "=SegValueNoGroup";
                ExecuteNoQuery(text);
            }
        }

        for (var j = 0; j < list.Count; j++) {
            text = "update JournalLine set c" + list[j] + "=''";
            ExecuteNoQuery(text);
            text = "alter table JournalLine add c" + list[j] + "  varchar(200) ";
            ExecuteNoQuery(text);
            // Same seeding for JournalLine, which the detail loop below splits.
            if (j == 0) {
                text = "update JournalLine set c" + list[j] + "=SegValueNoGroup";
                ExecuteNoQuery(text);
            }
        }

        // Type is the first two characters; the item runs from character 3 up to the first '+', or
        // to the end if there is none. For example 'D1001+P2x' gives type 'D1' and item '001'.
        // Only rows with Bamt>0 for the given Year and period are copied, and Side D/C maps to the
        // debit or credit marker.
        for (var k = 0; k < list.Count; k++) {
            text = "insert into c_hsxm_zz (dwid,ndid,kmbh,hsxmlxbh,hsxmbh,jdfx,ws_qcs,ws_qcs_sl) select 1,1,AcctNo," +
                   " left(c" + list[k] + ",2) as hsxmlxbh,(case patindex('%+%',c" + list[k] +
                   ")" + " when 0 then right(c" + list[k] + ",len(c" + list[k] + ")-2) else substring(c" + list[k] + ",3,patindex('%+%',c" + list[k] +
                   ")-3) end) as hsxmbh,(case Side when 'D' then '借' when 'C' then '贷' end),Bamt,Quantity " +
                   "from Segmentbalance where Bamt>0 and c" + list[k] + "<>'' and Year=" + beginyear +
                   " and period=" + beginmonth;
            ExecuteNoQuery(text);
            // Moves everything after the first '+' into the next segment column, so 'D1001+P2x'
            // leaves 'P2x' for the next pass. This must follow the insert above, because the next
            // iteration reads that column.
            if (k < list.Count - 1) {
                text = "update Segmentbalance set c" + list[k + 1] + "=substring(c" + list[k] +
                       ",patindex('%+%',c" + list[k] +
                       ")+1,200) where patindex('%+%',c" + list[k] + ")>0";
                ExecuteNoQuery(text);
            }
        }

        for (var l = 0; l < list.Count; l++) {
            // Uses the same type and item split as the balance loop. Foreign amounts are
            // BDamt/Rate and BCamt/Rate, and quantity and unit price go only to the side with a
            // positive amount. sfsh is concatenated unquoted: 0 keeps every journal, otherwise
            // ApproveUser must be non-empty.
            text = "insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,hbzl,hl,sm,kmbh,hsxmlxbh,hsxmbh," +
                   "jffse,jffse_f,jfsl,jfdj,dffse,dffse_f,dfsl,dfdj,jldw)" +
                   "select 1,1,a.Year,a.period,a.JournalNo,a.JournalType," +
                   "b.JournalSeq,c.CurrName,b.Rate,b.Phase, b.AcctNo, left(c" + list[l] +
                   ",2) as hsxmlxbh" + ",(case patindex('%+%',c" + list[l] +
                   ") when 0 then right(c" + list[l] + ",len(c" + list[l] + ")-2) else substring(c" +
                   list[l] + ",3,patindex('%+%',c" + list[l] + ")-3) end) as hsxmbh,b.BDamt,b.BDamt/b.Rate," +
                   "(case when b.BDamt>0 then b.Quantity else 0 end),(case when b.BDamt>0 then b.UnitPrice else 0 end)," +
                   "b.BCamt,b.BCamt/b.Rate,(case when b.BCamt>0 then b.Quantity else 0 end),(case when b.BCamt>0 " +
                   "then b.UnitPrice else 0 end),b.UnitNo " +
                   " from JournalHeader a,JournalLine b,Currency c " +
                   "where a.JournalType=b.JournalType and a.JournalNo=b.JournalNo and b.CurrNo=c.CurrNo and " +
                   "c" + list[l] + "<>'' and a.Year=" + beginyear + " and a.period>=" + beginmonth +
                   " and a.period<=" + endmonth + " and (" + sfsh + "=0 or a.ApproveUser<>'')";
            ExecuteNoQuery(text);
            // Same remainder shift on JournalLine, and again it must follow the insert above.
            if (l < list.Count - 1) {
                text = "update JournalLine set c" + list[l + 1] + "=substring(c" + list[l] + ",patindex('%+%',c" + list[l] +
                       ")+1,200) where patindex('%+%',c" + list[l] + ")>0";
                ExecuteNoQuery(text);
            }
        }

        for (var m = 0; m < list.Count; m++) {
            // Does no shifting of its own; it depends on the Segmentbalance columns already split
            // by the balance loop. The local currency name is excluded, and the foreign balance is
            // Bamt divided by the currency's Rate.
            text = "insert into c_wb_hsxm_zz(dwid,ndid,kmbh,wbzl,hsxmlxbh,hsxmbh,jdfx,ws_qcs,ws_qcs_f) " +
                   "select 1,1,a.AcctNo,b.Currname, left(c" + list[m] +
                   ",2) as hsxmlxbh" + ",(case patindex('%+%',c" + list[m] +
                   ") when 0 then right(c" + list[m] + ",len(c" + list[m] + ")-2) else substring(c" +
                   list[m] + ",3,patindex('%+%',c" + list[m] + ")-3) end) as hsxmbh,(case a.Side when 'D' then '借' " +
                   "when 'C' then '贷' end),a.Bamt," +
                   "a.Bamt/b.Rate from Segmentbalance a,Currency b where a.Currency=b.Currno and b.Currname" +
                   "<>'人民币' and a.Bamt>0 and c" + list[m] + "<>'' and a.Year=" + beginyear +
                   " and a.period=" + beginmonth;
            ExecuteNoQuery(text);
        }
    }

    /// <summary>
    /// Has no is_softtype gate. area_code becomes the type code, and extend_code names the column
    /// that holds the item in both gl_extend_bala_mst and gl_extend_bills. Areas with ocode '***'
    /// are skipped unless area_code is 'CashFlowItem'.
    /// </summary>
    private void of_xzdi8gcqyglrj_hsxm(string beginyear, string beginmonth, string endmonth)
    {
        var text = "";
        var list = new System.Collections.Generic.List<string>();
        var list2 = new System.Collections.Generic.List<string>();
        text = "select area_code,extend_code from gl_extend_area where ocode<>'***' or area_code='CashFlowItem'";
        foreach (System.Data.DataRow row in GetTable(text).Rows) {
            list.Add(row[0].ToString());
            list2.Add(row[1].ToString());
        }

        for (var i = 0; i < list.Count; i++) {
            // Sums extend_area_nc per account and item with no year or period filter, so every row
            // in gl_extend_bala_mst with a non-null item counts.
            text = "insert into c_hsxm_zz (dwid,ndid,kmbh,hsxmlxbh,hsxmbh,jdfx,ws_qcs) " +
                   "select 1,1,ac_code,'" + list[i] + "'," + list2[i] +
                   ",'借',sum(extend_area_nc) from gl_extend_bala_mst a where " + list2[i] +
                   " is not null   group by ac_code,'" + list[i] + "'," + list2[i] +
                   " ";
            ExecuteNoQuery(text);
        }

        for (var j = 0; j < list.Count; j++) {
            // Only bills of extend_bill_type 'glpz' in year beginyear and months beginmonth to
            // endmonth are copied. Quantity, unit price and foreign money go to the debit columns
            // when tr_de is non-zero and to the credit columns when tr_cr is non-zero. id becomes
            // hsxmxh.
            text = "insert into t_hsmx (dwid,ndid,pzzl,pzbh,bh,kjyear,kjmonth,sm,kmbh,hsxmlxbh,hsxmbh,hsxmxh,hbzl,hl,jffse,jfsl,jfdj,jffse_f,dffse,dfsl,dfdj,dffse_f) " +
                   " SELECT 1,1,b.type_name,tr_num,extend_mst_id,uyear,month(tr_date),tr_note,ac_code,'" +
                   list[j] + "'," + list2[j] +
                   ",id,fc_code,exch_rate,tr_de,(case when tr_de<>0 then quantity else 0 end) as jfsl,(case when tr_de<>0 then unit_price else 0 end) as jfdj,(case when tr_de<>0 then fc_money else 0 end) as jffse_f,tr_cr,(case when tr_cr<>0 then quantity else 0 end) as dfsl,(case when tr_cr<>0 then unit_price else 0 end) as dfdj,(case when tr_cr<>0 then fc_money else 0 end) as dffse_f" +
                   " FROM gl_extend_bills a,gl_trtype b where a.tr_type=b.type_code and extend_bill_type='glpz' and uyear = '" +
                   beginyear + "' and  month(tr_date) between '" + beginmonth + "' and  '" + endmonth +
                   "' and isnull(" + list2[j] + ",'')>'' ";
            ExecuteNoQuery(text);
        }
    }

    /// <summary>
    /// Splits dimensions into two groups. Custom-document dimensions (sourcedoccode starting
    /// 'ucfdef') fill list to list3: code, auxiliary column and custdocdefid. Registered dimensions
    /// fill list4 to list9: code, auxiliary column, table, join column, code column and name
    /// column. The auxiliary column is 'def' plus vrs without 'vr', so 'vr3' becomes 'def3'. Rows
    /// are limited to tenants listed in temp_ytenant.
    /// </summary>
    private void of_yonyoubipqjb_hsxm_sql(string beginyear, string beginmonth, string endmonth, string sfsh)
    {
        var text = "";
        var list = new System.Collections.Generic.List<string>();
        var list2 = new System.Collections.Generic.List<string>();
        var list3 = new System.Collections.Generic.List<string>();
        var list4 = new System.Collections.Generic.List<string>();
        var list5 = new System.Collections.Generic.List<string>();
        var list6 = new System.Collections.Generic.List<string>();
        var list7 = new System.Collections.Generic.List<string>();
        var list8 = new System.Collections.Generic.List<string>();
        var list9 = new System.Collections.Generic.List<string>();
        if (is_softtype == "用友BIP旗舰版") {
            text =
                "SELECT a.code,'def'+replace(vrs,'vr',''),b.id FROM epub_multidimension_ext a,bd_cust_doc_def b,temp_ytenant c " +
                " where a.sourcedoccode='ucfdef_'+b.code and a.ytenant_id=c.ytenant_id and a.sourcedoccode  like 'ucfdef%' ";
            foreach (System.Data.DataRow row in GetTable(text).Rows) {
                list.Add(row[0].ToString());
                list2.Add(row[1].ToString());
                list3.Add(row[2].ToString());
            }

            text =
                "SELECT a.code,'def'+replace(vrs,'vr',''),b.field_table,b.field_code,b.field_name,b.field_id FROM " +
                "epub_multidimension_ext a,fi_auxiliary_register b,temp_ytenant c  " +
                " where a.sourcedoccode=b.code and a.ytenant_id=c.ytenant_id and a.sourcedoccode not like 'ucfdef%'";
            foreach (System.Data.DataRow row2 in GetTable(text).Rows) {
                list4.Add(row2[0].ToString());
                list5.Add(row2[1].ToString());
                list6.Add(row2[2].ToString());
                list7.Add(row2[3].ToString());
                list8.Add(row2[4].ToString());
                list9.Add(row2[5].ToString());
            }
        }

        for (var i = 0; i < list.Count; i++) {
            // Balance rows count when flag is '00', or when flag is above '00' and periodunion
            // sorts before year-month, within year beginyear. This is a text comparison, so
            // beginmonth must be zero-padded; with '3', '2024-10' would sort before '2024-3'.
            // Amounts are stored as debit minus credit under the debit marker.
            text = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,hsxmmc,jdfx,ws_qcs,ws_qcs_sl) " +
                   "select 1,1,s.code, '" + list[i] + "',b.code,b.name " +
                   ",'借',sum(localdebitamount-localcreditamount) as qc,sum(debitquantity-creditquantity) " +
                   "as qcs from epub_accsubject s,fi_balance bb,fi_auxiliary a " +
                   ",bd_cust_doc  b where  a." + list2[i] + "=b.id and b.custdocdefid='" + list3[i] +
                   "' " +
                   "  and bb.accsubject=s.id and bb.auxiliary=a.id and (bb.flag='00' or (bb.flag>'00'  " +
                   "and bb.periodunion<'" + beginyear + "'+'-'+'" + beginmonth +
                   "'))  and  left(bb.periodunion,4)='" + beginyear +
                   "'  group by s.code,b.code,b.name   ";
            ExecuteNoQuery(text);
        }

        for (var j = 0; j < list.Count; j++) {
            // Year and month come from the period text, and the voucher type is the displayname
            // text before its first '-'; for example 'GL-0005' gives 'GL'. Status must be at least
            // '01', or exactly '04' when sfsh is not 0. The period bounds are compared as text, so
            // they follow the same padding rule.
            text =
                " insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,hbzl,hl,sm," +
                "kmbh,hsxmlxbh,hsxmbh,hsxmmc,hsxmxh,jffse,jffse_f,jfsl,dffse,dffse_f,dfsl) " +
                "SELECT 1,1,left(b.period,4),right(b.period,2),a.displayname,left(a.displayname,charindex" +
                "('-',a.displayname)-1),recordnumber,d.name,rate_org,left(b.description,250),c.code, '" + list[j] +
                "',f.code ,f.name,b.id," +
                "  b.debit_org,b.debit_original,b.debit_quantity,b.credit_org,b.credit_original,b.credit_quantity " +
                "  from fi_voucher_b b,fi_voucher a,epub_accsubject c ,bd_currency_tenant d,fi_auxiliary e, " +
                "bd_cust_doc  f  where b.voucherid=a.id and b.accsubject=c.id and b.currency=d.id  and " +
                " b.auxiliary=e.id   and e." + list2[j] + "=f.id and f.custdocdefid='" + list3[j] +
                "' and voucherstatus>='01' and  (" + sfsh + "=0 or voucherstatus='04')  and b.period  between '" + beginyear + "'+'-'+'" + beginmonth +
                "' and '" + beginyear + "'+'-'+'" + endmonth + "' ";
            ExecuteNoQuery(text);
        }

        for (var k = 0; k < list4.Count; k++) {
            // Adds an index named id on the id column of each registered table, once per entry in
            // list4.
            text = "create index id on   " + list6[k] + " (id) ";
            ExecuteNoQuery(text);
        }

        for (var l = 0; l < list4.Count; l++) {
            // Same balance rule as the custom-document loop, but the item code and name come from
            // columns list8 and list9 of table list6, joined on the auxiliary column list5 =
            // list7.
            text = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,hsxmmc,jdfx,ws_qcs,ws_qcs_sl) " +
                   "select 1,1,s.code, '" + list4[l] + "',b." + list8[l] + ",b." + list9[l] +
                   " ,'借',sum(localdebitamount-localcreditamount) as qc,sum(debitquantity-creditquantity) " +
                   "as qcs from epub_accsubject s,  fi_balance bb,fi_auxiliary " +
                   "a ," +
                   list6[l] + " b where  a." + list5[l] + "=b." + list7[l] +
                   "  and bb.accsubject=s.id and bb.auxiliary=a.id and (bb.flag='00' or (bb.flag>'00'  " +
                   "and bb.periodunion<'" + beginyear + "'+'-'+'" + beginmonth +
                   "'))  and  left(bb.periodunion,4)='" + beginyear + "'  group by s.code,b." + list8[l] +
                   ",b." + list9[l] + " ";
            ExecuteNoQuery(text);
        }

        for (var m = 0; m < list4.Count; m++) {
            // Same voucher filters and columns as the custom-document detail loop, with item code
            // and name taken from the registered table's list8 and list9 columns.
            text =
                " insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,hbzl,hl,sm," +
                "kmbh,hsxmlxbh,hsxmbh,hsxmmc,hsxmxh,jffse,jffse_f,jfsl,dffse,dffse_f,dfsl) " +
                "SELECT 1,1,left(b.period,4),right(b.period,2),a.displayname,left(a.displayname,charindex('-',a.displayname)-1),recordnumber,d.name,rate_org,left(b.description,250),c.code, '" +
                list4[m] +
                "',f." + list8[m] + " ,f." + list9[m] + ",b.id," +
                "  b.debit_org,b.debit_original,b.debit_quantity,b.credit_org,b.credit_original,b.credit_quantity " +
                "  from fi_voucher_b b,fi_voucher a,epub_accsubject c ,bd_currency_tenant d,fi_auxiliary e, " +
                list6[m] + " f  where b.voucherid=a.id " +
                "and b.accsubject=c.id and b.currency=d.id  and " +
                " b.auxiliary=e.id   and e." + list5[m] + "=f." + list7[m] +
                "  and voucherstatus>='01' and  (" + sfsh + "=0 or voucherstatus='04')  and " +
                "b.period between '" + beginyear + "'+'-'+'" + beginmonth + "' and '" + beginyear + "'+'-'+'" +
                endmonth + "' ";
            ExecuteNoQuery(text);
        }
    }
}
