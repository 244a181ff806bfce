/*
 * Copies auxiliary accounting data from several source accounting databases into shared target
 * tables: the account list c_cwkmk, the item list c_hsxm_zdb, opening balances c_hsxm_zz and
 * c_wb_hsxm_zz, and voucher detail t_hsmx. Each method checks is_softtype to choose the source
 * layout, reads that source's dimension definitions through GetTable into parallel string lists,
 * and then builds one SQL statement per dimension by string concatenation and runs it with
 * ExecuteNoQuery. Inside a method the order is indexes first, then item lists, then balances, then
 * detail lines. Every inserted row hard-codes dwid and ndid to 1, and the year and month arguments
 * are pasted straight into the SQL text.
 */
using RenreZa.AccountDb;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

namespace RenreZa.Tallanex
{
    public partial class ClassTallanex
    {

/// <summary>
/// For source type 甲骨文, copies the postable code combinations of set of books zth whose segment1
/// equals zbh into c_cwkmk. It then fills in their opening balances and builds their names from the
/// segment value descriptions.
/// </summary>
private void of_jgw_cwkmk (string endmonth, string beginmonth, string beginyear, string zth, string zbh)
{
	//检查科目的账套号
	
	string sqlstr, sqlstr_sum;
	// Holds the segment_num values, but only its Count is used later, to bound the name loop.
	List<string> ls_string_fz = new List<string>();
	// sqlstr_bm collects the target columns (",c02,c03,…") and sqlstr_bmmc collects the matching
	// source segment columns in the same order, so the insert pairs them by position.
	string sqlstr_bm = "", sqlstr_bmmc = "";
	//执行sql
        sqlstr_sum =  "jgw";
if(is_softtype =="甲骨文" ){
	sqlstr = "select application_column_name,segment_num from fnd_id_flex_segments where id_flex_code='GL#' and id_flex_num in(select chart_of_accounts_id from gl_sets_of_books where set_of_books_id='" + zth + "')";
	System.Data.DataTable    t = GetTable(sqlstr);
	for(int i=0;i<t.Rows.Count; i++){
		System.Data.DataRow d = t.Rows[i];
		// Row 0 adds ",c02" and row 1 adds ",c03"; column c01 is kept for code_combination_id.
		sqlstr_bm = sqlstr_bm + ",c" + (i + 2).ToString("D2");
		sqlstr_bmmc = sqlstr_bmmc + "," +d[0];
		// sqlstr_sum starts as "jgw", so the first pass gives "jgw||'.'||X" and the replace below
		// strips the prefix to leave "X". Later passes append, giving for example "X||'.'||Y", the
		// dotted account code.
		sqlstr_sum = sqlstr_sum + "||'.'||" +d[0];
		sqlstr_sum = f_replace(sqlstr_sum,"jgw||'.'||","");
		ls_string_fz.Add(d[1].ToString());
	}
}
	// These indexes cover the joins that the kmmc name updates below make on the flex value
	// tables.
	sqlstr = "create index  i_t_FND_FLEX_VALUES_TL on  FND_FLEX_VALUES_TL(flex_value_id,flex_value_meaning)";
	ExecuteNoQuery(sqlstr);
	sqlstr = "create index  i_FND_FLEX_VALUES on  FND_FLEX_VALUES(Flex_VALUE_id,FLEX_VALUE_SET_ID)";
	ExecuteNoQuery(sqlstr);
	sqlstr = "create index  i_FND_ID_FLEX_SEGMENTS on  FND_ID_FLEX_SEGMENTS(FLEX_VALUE_SET_ID)";
	ExecuteNoQuery(sqlstr);
	//会计科目编码为index
	sqlstr = "insert into c_cwkmk(dwid,ndid,kmbh,kmlb,jdfx,kmjc,c01,ws_qcs" + sqlstr_bm +" )" +
			"select distinct   1,1," + sqlstr_sum + " as bh ,case account_type when 'A' then '资产' " +
			"when 'E' then '费用' when 'O' then '权益' when 'L'then '负债' " +
			"when 'R' then '收入'  end as lb,case account_type when 'A' then '借' " +
			"when 'E' then '借' else '贷' end as jdfx,'1',code_combination_id,0" + sqlstr_bmmc +
				" from gl_code_combinations where chart_of_accounts_id in(select chart_of_accounts_id from gl_sets_of_books where set_of_books_id='" + zth + "') and detail_posting_allowed_flag='Y' and segment1 ='" + zbh + "'";
	// account_type A→资产, E→费用, O→权益, L→负债, R→收入; A and E get debit side 借 and everything else gets
	// 贷. ws_qcs starts at 0, so combinations that the balance update does not match keep 0. c01
	// stores code_combination_id as the join key for that update.
	ExecuteNoQuery(sqlstr);

	  	// Takes the balance of period beginmonth in beginyear, in the currency of the set of
	  	// books. A and E give dr−cr and the others give cr−dr, so a normal balance comes out
	  	// positive. For example, an asset with dr 500 and cr 200 gives 300, and a liability with
	  	// dr 200 and cr 500 gives 300.
	  	sqlstr = "update c_cwkmk set ws_qcs=d.qcs from (select case b.account_type when 'A' then begin_balance_dr-begin_balance_cr when 'E' " +
		"then begin_balance_dr-begin_balance_cr else begin_balance_cr-begin_balance_dr end   " + 
		"as qcs , b.code_combination_id as code "  +
		"from gl_balances gb,gl_code_combinations b" +
		" where set_of_books_id='" + zth + "'  and gb.code_combination_id=b.code_combination_id" +
		" and b.chart_of_accounts_id in(select chart_of_accounts_id from gl_sets_of_books where set_of_books_id='" + zth + "')" +
		" and b.detail_posting_allowed_flag='Y' and period_year=" + beginyear + " and gb.currency_code=(select currency_code" +
		" from gl_sets_of_books where set_of_books_id='" + zth + "')  and gb.period_num= '"+beginmonth + "' and set_of_books_id='" + zth + "' ) d "+
			"where d.code=c_cwkmk.c01";
	 	ExecuteNoQuery(sqlstr);
	
	
		// The base name is the ZHS description of segment 2, matched against c03.
		sqlstr="update c_cwkmk set kmmc=A.DESCRIPTION FROM FND_FLEX_VALUES_TL A ,FND_ID_FLEX_SEGMENTS B,FND_FLEX_VALUES C,gl_sets_of_books d " +
        		"WHERE  a.flex_value_id=C.Flex_VALUE_id AND C.FLEX_VALUE_SET_ID=B.FLEX_VALUE_SET_ID  and a.language='ZHS'" +
				" and b.SEGMENT_NUM=2 and id_flex_num=D.chart_of_accounts_id AND D.set_of_books_id='" + zth + "'" +
				" and a.flex_value_meaning =c_cwkmk.c03";
         	ExecuteNoQuery(sqlstr);
	// Appends the descriptions of segments 3 up to Count, each joined by '.'. Segment n is matched
	// against the column numbered n+1, which lines up with the insert's c02-onward numbering when
	// segments come back in segment_num order. With fewer than 3 segments the loop does not run.
	for(int i= 3;i<=ls_string_fz.Count;i++){
		sqlstr = "update c_cwkmk set kmmc=kmmc+'.'+t.DESCRIPTION from " +
         		"(select distinct A.DESCRIPTION, a.flex_value_meaning FROM FND_FLEX_VALUES_TL A ," +
			"FND_ID_FLEX_SEGMENTS B,FND_FLEX_VALUES C,gl_sets_of_books D "+
        		"WHERE  a.flex_value_id=C.Flex_VALUE_id AND C.FLEX_VALUE_SET_ID=B.FLEX_VALUE_SET_ID " +
			"AND  D.set_of_books_id='" + zth + "' and a.language='ZHS'" +
			" and b.SEGMENT_NUM=" + stringf(i, "") + " and id_flex_num =D.chart_of_accounts_id ) t" +
				" where t.flex_value_meaning =c_cwkmk.c" + stringf(i + 1, "00");
		ExecuteNoQuery(sqlstr);
	}
	  
    // Cuts the name to 40 characters after all segment descriptions have been appended.
    sqlstr="update c_cwkmk set kmmc=left(kmmc,40)";
	ExecuteNoQuery(sqlstr);
}


/// <summary>
/// For source type 九恒星-智能资金平台N9, each group in gls_mgrp yields opening balances in c_hsxm_zz and
/// voucher lines in t_hsmx. The SYS_CASHFLOW group reads the cash-flow tables, and every other
/// group reads its own column.
/// </summary>
private void of_jhx_sql_hsxm (string beginyear, string beginmonth, string endmonth ) 
{
	
	string sqlstr = "";
	List<string> col = new List<string>(), col1 = new List<string>();
	if(is_softtype =="九恒星-智能资金平台N9" ){
		sqlstr = "SELECT mgno,sysattribute FROM gls_mgrp";
		// col holds the group code, used as hsxmlxbh, and col1 holds the column name in
		// gls_km_val_detail and gls_vchitem. For any other source type both lists stay empty and
		// the loops below do nothing.
		foreach(System.Data.DataRow dr1 in  GetTable(sqlstr).Rows){
			col.Add(dr1[0].ToString());
			col1.Add(dr1[1].ToString());
		}
	}
	
	//生成索引
	for(int i =0;i<col.Count;i++){
		// Index names are numbered from 1 by list position, so each group gets its own name.
		sqlstr = "create index  i_gls_km_val_detail" + stringf(i + 1,"") + " on gls_km_val_detail(" + col1[i] + ")";
		ExecuteNoQuery(sqlstr);
		sqlstr = "create index  i_gls_vchitem" + stringf(i + 1,"") + " on gls_vchitem(" + col1[i] + ")";
		ExecuteNoQuery(sqlstr);
	}
	
	//科目余额表补充
	for(int i =0;i<col.Count;i++){
		if(is_softtype =="九恒星-智能资金平台N9" ){
			// The test '…'='SYS_CASHFLOW' compares two literals, so this statement yields rows
			// only for that group and the next statement only for the other groups. The opening
			// balance covers all years before beginyear as jval−dval under side 借; for example,
			// jval 800 and dval 300 give 500.
			sqlstr = "insert into c_hsxm_zz (dwid,ndid,kmbh,hsxmlxbh,hsxmbh,jdfx,ws_qcs) SELECT 1,1,a.km,'" + col[i] + "',c.mcode,'借',sum(c.jval-c.dval)" +
			"FROM gls_km_val a,gls_km_val_detail b,gls_km_val_sys_cash_flow c where a.kv_id=b.kv_id and b.detail_id=c.detail_id" +
			" and a.yr<" + beginyear + "  and '" + col[i] + "'='SYS_CASHFLOW' group by a.km,'" + col[i] +"',c.mcode";
            ExecuteNoQuery(sqlstr);
				
			// Non-cash-flow groups skip rows whose item column is empty and also sum quantity as
			// jqty−dqty.
			sqlstr = "insert into c_hsxm_zz (dwid,ndid,kmbh,hsxmlxbh,hsxmbh,jdfx,ws_qcs,ws_qcs_sl) SELECT 1,1,a.km,'" + col[i] +"'," +
		        "b." +col1[i] +",'借',sum(b.jval-b.dval),sum(b.jqty-b.dqty) FROM gls_km_val a,gls_km_val_detail b " +
			"where a.kv_id=b.kv_id and a.yr<" + beginyear + "  and b." + col1[i] + " <>'' and '" + col[i]+"'<>'SYS_CASHFLOW' group by a.km,'" + col[i] +"',b." + col1[i];
		  	ExecuteNoQuery(sqlstr);
		}
	}
	
	//补充明细账
	for(int i =0; i<col.Count;i++){
		if(is_softtype =="九恒星-智能资金平台N9" ){
			// Takes the vouchers of beginyear with periods from beginmonth to endmonth inclusive.
			// dir=1 fills the debit columns and dir=2 the credit columns, with the other side set
			// to 0. Amounts come from the cash-flow rows c, while quantity and price come from b.
			sqlstr = "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,hbzl,hl,sm,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,jfdj,dffse,dffse_f,dfsl,dfdj)" +
			"SELECT 1,1,a.yr,a.prd,a.vno,a.vchtype,b.viid,a.cur_code,b.localrate,a.promptexplain,b.km,'" + col[i] + "',c.mcode,case when b.dir=1 then c.val else 0 end," +
                        " case when b.dir=1 then c.originalval else 0 end,case when b.dir=1 then b.qty else 0 end,case when b.dir=1 then b.price else 0 end,case when b.dir=2 then c.val else 0 end," +
			" case when b.dir=2 then c.originalval else 0 end,case when b.dir=2 then b.qty else 0 end,case when b.dir=2 then b.price else 0 end " +
			"from gls_voucher a,gls_vchitem b,gls_vchitem_sys_cash_flow c where a.vid=b.vid and b.viid=c.viid and '" + col[i] + "'='SYS_CASHFLOW' and a.yr=" + beginyear + 
            " and a.prd between " + beginmonth + " and " + endmonth;
        ExecuteNoQuery(sqlstr);
			
		//生成辅助核算明细账
		sqlstr = "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,hbzl,hl,sm,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,jfdj,dffse,dffse_f,dfsl,dfdj)" +
			"SELECT 1,1,a.yr,a.prd,a.vno,a.vchtype,b.viid,a.cur_code,b.localrate,a.promptexplain,b.km,'" + col[i] + "',b." + col1[i]+",case when b.dir=1 then b.val else 0 end," +
                        " case when b.dir=1 then b.originalval else 0 end,case when b.dir=1 then b.qty else 0 end,case when b.dir=1 then b.price else 0 end,case when b.dir=2 then b.val else 0 end," +
			" case when b.dir=2 then b.originalval else 0 end,case when b.dir=2 then b.qty else 0 end,case when b.dir=2 then b.price else 0 end " +
			"from gls_voucher a,gls_vchitem b where a.vid=b.vid  and b." + col1[i] + " <>''  and '" + col[i] + "'<>'SYS_CASHFLOW' and a.yr=" + beginyear + 
                        " and a.prd between " + beginmonth + " and " + endmonth;
		// For ordinary groups the amounts come from gls_vchitem itself, and the group's column
		// supplies the item code. The year and months are unquoted, so they must be numeric text.
		ExecuteNoQuery(sqlstr);
		}
	}
}
/// <summary>
/// For source type 久久财大F3, reads the item definitions from tb_{zth}_xmhs and then takes the item
/// lists, balances and vouchers from the tb_{zbh}_ tables.
/// </summary>
private void of_jjcdf3_hsxm (string beginyear, string beginmonth, string endmonth, string zth, string zbh) 
{
	//zth  账套号，zbh帐标号
	string sqlstr = "";
	List<string> col = new List<string>(), col1 = new List<string>(), col2 = new List<string>(), col3 = new List<string>(), col4 = new List<string>(), col5 = new List<string>();
	if(is_softtype =="久久财大F3"){
		sqlstr = "SELECT f_xmxh,f_xmmc,f_tablename,f_idfield,f_bmfield,f_mcfield "+
		"FROM tb_" + zth + "_xmhs a,tbsys_frame_business  b where a.f_mkbm=b.f_mkbm ";
		// The lists hold, in order: the item sequence number that suffixes the f_xmid columns, the
		// type name stored as hsxmlxbh, the dictionary table, and that table's id, code and name
		// fields.
		foreach(System.Data.DataRow dr1 in  GetTable(sqlstr).Rows){
			col.Add(dr1[0].ToString());
			col1.Add(dr1[1].ToString());
			col2.Add(dr1[2].ToString());
			col3.Add(dr1[3].ToString());
			col4.Add(dr1[4].ToString());
			col5.Add(dr1[5].ToString());
		}
	}
	
	//补充核算项目清单
	for(int i =0; i<col2.Count; i++){
			// Copies only the dictionary rows whose id appears in f_xmid{n} of tb_{zbh}_yye; for
			// example, sequence 3 reads f_xmid3.
			sqlstr = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc) " +
		"select 1,1, '" + col1[i] + "'," + col4[i] + "," + col5[i] + " from " + col2[i] + 
			" where  "+ col3[i] + " in (select f_xmid"+ col[i] + " from  tb_" + zbh + "_yye)";
			ExecuteNoQuery(sqlstr);
	}
	
	//补充科目余额表
	for(int i =0; i<col2.Count; i++){
		// The balance is the f_ssycje and f_ssycsl of month beginmonth in beginyear, summed per
		// account and item code and recorded under side 借.
		sqlstr = "insert into c_hsxm_zz (dwid,ndid,kmbh,hsxmlxbh,hsxmbh,jdfx,ws_qcs,ws_qcs_sl) " +
			"select 1,1,a.f_kmdm,'" +col1[i] + "',b." + col4[i] + ",'借',sum(a.f_ssycje),sum(a.f_ssycsl) from tb_" + zbh + 
			"_yye a," + col2[i] + " b where a.f_kjn='" +beginyear + "' and" +
			" a.f_kjy=" + beginmonth + "  and  a.f_xmid" + col[i] + "=b. " +col3[i] + "  group by a.f_kmdm,b." +col4[i];
		ExecuteNoQuery(sqlstr);
	}
	//补充明细账
	for(int i =0; i<col2.Count;  i++){
		 sqlstr = "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,kmbh," + 
		"hsxmlxbh,hsxmbh,jffse,jfsl,jffse_f,dffse,dfsl,dffse_f) " +
		" select 1,1,a.f_kjn,a.f_kjy,a.f_pzh,'记',b.f_pzxh,b.f_zy,b.f_kmdm,'" + col1[i] + "',c." + col4[i] + ",b.f_jfje,b.f_jfsl," +
			"b.f_jfwb,b.f_dfje,b.f_dfsl,b.f_dfwb from tb_" + zbh + "_pzzb a,tb_" + zbh + "_pzcb b," + col2[i] + " c where a.f_kjn=b.f_kjn and a.f_kjy=b.f_kjy" +
		 " and a.f_pzh=b.f_pzh   and f_xmid" + col[i] + "=c." + col3[i] +
		 " and a.f_kjn=" + beginyear + " and a.f_kjy between " + beginmonth + " and " + endmonth + " and  f_xmid" + col[i] + ">0 ";
		// Headers and lines are joined on year, month and voucher number. f_xmid{n}>0 drops lines
		// without this item, the voucher type is fixed as 记, and foreign amounts come from f_jfwb
		// and f_dfwb.
		ExecuteNoQuery(sqlstr);
	}
}

/// <summary>
/// Handles three source types that share md_assistdim. For each dimension it fills item lists,
/// opening balances, foreign-currency opening balances and detail lines.
/// </summary>
private void of_jqva6_hsxm (string beginyear, string beginmonth, string endmonth, string zth)
{
	
	string sqlstr = "";
	List<string> col = new List<string>(), col1 = new List<string>();
	
	//核算项目目录 表 建索引
	if(is_softtype =="久其VA6" ){
		// For VA6, col is the dictionary table and col1 is the column that references it in
		// gl_assistcomb. Only the five listed tables with iseffectbalan=1 are taken.
		sqlstr = "select mdtable,stdcode from md_assistdim where iseffectbalan=1 and lower(mdtable) in ('md_supplier','md_customer','md_staff','md_department','md_project')";
	}else if (is_softtype =="久其费控及财务共享服务系统V3.0"){
		sqlstr = "select mdtable,stdcode from md_assistdim where startflag=1 and iseffectbalan=1";
	}else if (is_softtype =="久其云核算4.0"){
		// For 云核算4.0 both lists get the same code, which serves as the table name and also as the
		// column in the balance and voucher tables.
		sqlstr = "select code,code from md_assistdim where stopflag=0";
	}
	
	foreach(System.Data.DataRow dr1 in  GetTable(sqlstr).Rows){
			col.Add(dr1[0].ToString());
			col1.Add(dr1[1].ToString());
	}
	for(int i =0; i<col1.Count;i++){
		// The recid index supports the later joins of the form comb.col1 = e.recid.
		sqlstr = "create index  i_" + col[i] + " on " + col[i] + "(recid)";
		ExecuteNoQuery(sqlstr);
		if(is_softtype =="久其云核算4.0"){
			// Takes the items of unit zth that appear in GL_PREASSBALANCE.
			sqlstr = "insert into c_hsxm_zdb (dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc) select distinct 1,1,'" + col1[i]
			+ "',e.code,e.name from " + col1[i] + " e,GL_PREASSBALANCE comb where comb." + col1[i] + " =e.code and e.unitcode ='" + zth + "'";
			ExecuteNoQuery(sqlstr);	
			// If that produced no rows for this type, the same items are copied again without the
			// unit filter.
			sqlstr = "if not exists(select hsxmlxbh from c_hsxm_zdb where   hsxmlxbh='" + col1[i] + "') insert into c_hsxm_zdb (dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc) select distinct 1,1,'" + col1[i]
			+ "',e.code,e.name from " + col1[i] + " e,GL_PREASSBALANCE comb where comb." + col1[i] + " =e.code";
			ExecuteNoQuery(sqlstr);	
		}else {
			// For the other two types, items are resolved through gl_assistcomb and their stdcode
			// and stdname are kept.
			sqlstr = "insert into c_hsxm_zdb (dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc) select distinct 1,1,'" + col1[i]
			+ "',e.stdcode,e.stdname from " + col[i] + " e,gl_assistcomb comb where comb." + col1[i] + " =e.recid";
			ExecuteNoQuery(sqlstr);
		}
	}
	
	//期初余额表只提取了核算项目的期初余额
	for(int i =0; i<col1.Count;i++){
		if(is_softtype =="久其VA6" ){
			// The database evaluates the text "beginmonth-1", so beginmonth 3 selects acctperiod
			// 2. jdfx is not set in this branch.
			sqlstr ="insert into c_hsxm_zz (dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_sl) select 1,1,km.stdcode,'" + col1[i] + "',b.stdcode,sum(a.bf),sum(a.qtybf) "
		+ "from gl_preassbalance a,md_accountsubject km,gl_assistcomb comb," +  col[i] + " b where a.subjectid = km.recid "
		+ " and a.asscombid = comb.recid and comb." + col1[i] + " is not null and comb." + col1[i] + " = b.recid and acctperiod = " + beginmonth + "-1 "
		+ " group by km.stdcode,b.stdcode";
		}else if (is_softtype =="久其费控及财务共享服务系统V3.0"){
			// This branch has no period filter, so bf and qtybf are summed over every period row.
			sqlstr ="insert into c_hsxm_zz (dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_sl) select 1,1,km.stdcode,'" + col1[i] + "',b.stdcode,sum(a.bf),sum(a.qtybf) "
		+ "from gl_preassbalance a,md_accountsubject km,gl_assistcomb comb," +  col[i] + " b where a.subjectid = km.recid "
		+ " and a.asscombid = comb.recid and comb." + col1[i] + " is not null and comb." + col1[i] + " = b.recid "
		+ " group by km.stdcode,b.stdcode";
		}else if (is_softtype =="久其云核算4.0"){
			// The balances are multiplied by orient and stored as signed debit-side amounts. The
			// dimension column is itself the item code, and >'' drops empty values.
			sqlstr = "insert into c_hsxm_zz (dwid,ndid,kmbh,jdfx,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_sl) select 1,1,a.subjectcode,'借','"
			+ col1[i] + "'," +  col1[i] + ",sum(orient*a.bf),sum(orient*a.qtybf) from gl_preassbalance a where "
			+ col1[i] + ">'' group by a.subjectcode," + col1[i];
		}
		ExecuteNoQuery(sqlstr);
	}
	//年初数据跟外币混合核算了
	for(int i =0; i<col1.Count;i++){
		if(is_softtype =="久其VA6" ){
			// Same as the opening balance above, but also grouped by currency name, with the
			// original-currency amount orgnbf in ws_qcs_f.
			sqlstr = "insert into c_wb_hsxm_zz(dwid,ndid,kmbh,wbzl,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_f) select 1,1,km.stdcode,cur.stdname," + 
			"'" + col1[i] +"',b.stdcode,sum(a.bf),sum(a.orgnbf)  from gl_preassbalance a,md_accountsubject km,"+ 
			"gl_assistcomb comb," + col[i] +" b,md_currency cur where a.subjectid = km.recid and a.currencyid=cur.recid " + 
			" and a.asscombid = comb.recid and comb." +col1[i] + " is not null and comb." + col1[i] + " = b.recid and acctperiod = " + beginmonth + "-1  group by km.stdcode,b.stdcode,cur.stdname";
		}else if (is_softtype =="久其费控及财务共享服务系统V3.0"){
			sqlstr = "insert into c_wb_hsxm_zz(dwid,ndid,kmbh,wbzl,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_f) select 1,1,km.stdcode,cur.stdname," + 
			"'" + col1[i] +"',b.stdcode,sum(a.bf),sum(a.orgnbf)  from gl_preassbalance a,md_accountsubject km,"+ 
			"gl_assistcomb comb," + col[i] +" b,md_currency cur where a.subjectid = km.recid and a.currencyid=cur.recid " + 
			" and a.asscombid = comb.recid and comb." +col1[i] + " is not null and comb." + col1[i] + " = b.recid  group by km.stdcode,b.stdcode,cur.stdname";
		}else if (is_softtype =="久其云核算4.0"){
		// Grouped by currencycode and signed by orient, as in the 4.0 balance above.
		sqlstr = "insert into  c_wb_hsxm_zz (dwid,ndid,kmbh,jdfx,wbzl,hsxmlxbh,hsxmbh,ws_qcs,ws_qcs_f) select 1,1,a.subjectcode,'借',currencycode,'"
			+ col1[i] + "'," +  col1[i] + ",sum(orient*a.bf),sum(orient*orgnbf) from gl_preassbalance a  where "
			+ col1[i] + ">''   group by a.subjectcode,currencycode," +  col1[i];
		}
		ExecuteNoQuery(sqlstr);
		
	}
	
	//生成明细账辅助核算账
	for(int i =0; i<col1.Count;i++){
		if(is_softtype =="久其VA6" ){
			// VA6 and V3.0 use identical text here. Only vouchers with vchrnum>0 and lines
			// carrying a non-empty combination and dimension value are taken. The digest is cut to
			// 100 characters, and quantity, price and foreign amounts are written as 0.
			sqlstr = "insert into t_hsmx (dwid,ndid,pzzl,pzbh,bh,kjyear,kjmonth,sm,kmbh,hsxmlxbh,hsxmbh,hbzl,hl,jfsl,jfdj,jffse,jffse_f,dfsl,dfdj,dffse,dffse_f) " + 
			"select 1,1,ty.stdname as pzzl,a.vchrnum as pzbh,b.itemorder as bh,a.acctyear as kjyear,a.acctperiod as kjmonth,left(b.digest,100) as sm," + 
			"km.stdcode as kmbh,'" + col1[i] + "',e.stdcode as hsxmbh,cur.stdname as hbzl,b.exchrate as hl,0,0,b.debit as jffse,0,0,0,b.credit as dffse,0 " +
			" from gl_voucher a,gl_voucheritem b,md_accountsubject km,md_currency cur," + col[i] + " e,gl_assistcomb comb,md_vchrtype ty "
		    + "where a.vchrtypeid =ty.recid and b.subjectid = km.recid and a.RECID=b.vchrid and b.currencyid=cur.recid and b.asscombid=comb.recid "
			+ "and comb." + col1[i] + " is not null and comb." + col1[i] + " =e.recid  and len(b.asscombid)>0 and len( comb." + col1[i] + ")>0 "
		    + " and acctperiod>=" + beginmonth + "  and acctperiod<=" + endmonth + " and a.vchrnum>0";
		}else if (is_softtype =="久其费控及财务共享服务系统V3.0"){
			sqlstr = "insert into t_hsmx (dwid,ndid,pzzl,pzbh,bh,kjyear,kjmonth,sm,kmbh,hsxmlxbh,hsxmbh,hbzl,hl,jfsl,jfdj,jffse,jffse_f,dfsl,dfdj,dffse,dffse_f) " + 
			"select 1,1,ty.stdname as pzzl,a.vchrnum as pzbh,b.itemorder as bh,a.acctyear as kjyear,a.acctperiod as kjmonth,left(b.digest,100) as sm," + 
			"km.stdcode as kmbh,'" + col1[i] + "',e.stdcode as hsxmbh,cur.stdname as hbzl,b.exchrate as hl,0,0,b.debit as jffse,0,0,0,b.credit as dffse,0 " +
			" from gl_voucher a,gl_voucheritem b,md_accountsubject km,md_currency cur," + col[i] + " e,gl_assistcomb comb,md_vchrtype ty "
		    + "where a.vchrtypeid =ty.recid and b.subjectid = km.recid and a.RECID=b.vchrid and b.currencyid=cur.recid and b.asscombid=comb.recid "
			+ "and comb." + col1[i] + " is not null and comb." + col1[i] + " =e.recid  and len(b.asscombid)>0 and len( comb." + col1[i] + ")>0 "
		    + " and acctperiod>=" + beginmonth + "  and acctperiod<=" + endmonth + " and a.vchrnum>0";
		}else if (is_softtype =="久其云核算4.0"){
			// For 4.0, lines come from GL_VOUCHERITEMASS with foreign amounts and quantities.
			// Price is kept only on the side whose amount is non-zero, and the voucher type is cut
			// to its rightmost 30 characters.
			sqlstr = "insert into  t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,hbzl,hl,sm,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,jfdj,dffse,dfsl,dffse_f,dfdj)" + 
			" select 1,1,a.acctyear as kjyear,a.acctperiod as kjmonth,a.vchrnum as pzbh,right(b.vchrtypecode,30) as pzzl,b.itemorder as bh,b.currencycode as hbzl," + 
			"b.exchrate as hl,left(b.digest,100) as sm,b.subjectcode as kmbh,'" + col1[i] + "'," +  col1[i] + "  ,b.debit as jffse,b.orgnd,b.qtyd," + 
			"case when b.debit<>0 then  price else 0 end,b.credit as dffse,qtyc,b.orgnc,case when b.credit<>0 then  price else 0 end " + 
			"from GL_VOUCHER a,GL_VOUCHERITEMASS b where a.id=b.vchrid and a.acctperiod>=" + beginmonth + " and a.acctperiod<=" + endmonth + " and a.vchrnum>0 " +
			" and b." +   col1[i] +" >''";
		}
		ExecuteNoQuery(sqlstr);
	}
}

/// <summary>
/// For source type 会稽源AC.NET, takes the dimensions from {zth}_fzlb and fills opening balances and
/// detail lines, both linked through {zth}_fzxmdetail.
/// </summary>
private void of_kjyacnet_hsxm (string beginyear, string beginmonth, string endmonth, string zth)
{
	
	string sqlstr = "";
	List<string> col = new List<string>(), col1 = new List<string>();
		
	//寻找核算项目表
	if(is_softtype =="会稽源AC.NET标准会计软件（网页版）"){
		// The detail column name is the category code with an 'f' prefix; for example, lbbm 02
		// gives column f02.
		sqlstr = "select lbbm,'f'+lbbm from " + zth + "_fzlb";
		foreach(System.Data.DataRow dr1 in  GetTable(sqlstr).Rows){
			col.Add(dr1[0].ToString());
			col1.Add(dr1[1].ToString());
		}
	}
	
	//补充核算项目的明细，未明确要期初余额，这方面可以稍微补充下，空的问题不大
	for(int i =0; i<col1.Count;i++){
			// Uses the month-beginning amounts yc_j and yc_s for beginmonth of beginyear.
			// isnull(…,'')>'' skips details whose value for this dimension is null or empty.
			sqlstr = "insert into c_hsxm_zz (dwid,ndid,kmbh,hsxmlxbh,hsxmbh,jdfx,ws_qcs,ws_qcs_sl) select 1,1," + 
			"a.kmdm,'" + col[i] + "',b." + col1[i] + " ,'借',sum(a.yc_j),sum(a.yc_s) from " + zth + "_fzye a," + 
			zth + "_fzxmdetail b where a.detailid=b.fdetailid and a.kjn=b.kjn and a.kjn=" + beginyear + " and a.kjy=" + beginmonth + "" +
			" and isnull(b." + col1[i] + " ,'')>'' group by a.kmdm,b." + col1[i];
			ExecuteNoQuery(sqlstr);
	}

	//生成辅助核算明细账
	for(int i =0; i<col1.Count;i++){
		// jdbz 0 fills the debit columns and 1 the credit columns. The voucher number comes from
		// the header's xpzh, and PZFYH is stored in hsxmxh.
		sqlstr = "  insert into t_hsmx(dwid,ndid,kjyear,kjmonth,hsxmlxbh,hsxmbh,pzbh,bh,hsxmxh,sm,kmbh,jffse,jfsl,jfdj,dffse,dfsl,dfdj) " + 
		"SELECT 1,1,a.kjn as kjyear,a.kjy as kjmonth,'" + col[i] + "',c." + col1[i] + "  ,b.xpzh as pzbh,a.pzfyxh as bh,a.PZFYH as hsxmxh," + 
		"a.zy as sm,a.kmdm as kmbh,case a.jdbz when 0 then a.je else 0 end,case a.jdbz when 0 then a.sl else 0 end, case a.jdbz when 0 then a.dj else 0 end,case a.jdbz when 1 then a.je else 0 end,case a.jdbz when 1 then a.sl else 0 end,case a.jdbz when 1 then a.dj else 0 end " + 
		" from " + zth + "_PZGL_D a," + zth + "_PZGL_M b," + zth + "_fzxmdetail c where a.pzh=b.pzh and a.kjn='" + beginyear + "' and a.kjy>=" + beginmonth
		+ " and a.kjy<=" + endmonth + " and a.kjn=b.kjn and a.kjy=b.kjy and a.kjn=c.kjn and a.detailid=c.fdetailid and isnull(c." + col1[i] + ",'')<>'' ";
		ExecuteNoQuery(sqlstr);
		
	}
	
}

/// <summary>
/// For source type 快普易系列, every row of ERP_AccountingDimension is one dimension. Its dictionary
/// table is linked to the lines through the Base_FlexItemDetail column named by flex_number.
/// </summary>
private void of_kpyxl_hsxm (string beginyear, string beginmonth, string endmonth ) 
{
	string sqlstr = "";
	List<string> col = new List<string>(), col1 = new List<string>(), col2 = new List<string>(), col3 = new List<string>(), col4 = new List<string>(), col5 = new List<string>(), col6 = new List<string>();
	if(is_softtype =="快普易系列" ){
		// The hsid column is 'xid' when the code column starts with "base". Otherwise it is the
		// key column with "name" replaced by "id"; for example, CustomerName becomes customerid.
		sqlstr = "SELECT accounting_code as hslx,reference_bill_key_name as hsmc,reference_bill_table as ttable,flex_number as hscol,"+
		"reference_bill_key as hsname,reference_bill_code as hscode,case when left(lower(reference_bill_code),4)='base' then 'xid' else " + 
		" replace(lower(reference_bill_key),'name','id') end  as hsid FROM ERP_AccountingDimension";
		foreach(System.Data.DataRow dr1 in  GetTable(sqlstr).Rows){
			 	col.Add(dr1[0].ToString());
				col1.Add(dr1[1].ToString());
				col2.Add(dr1[2].ToString());
				col3.Add(dr1[3].ToString());
				col4.Add(dr1[4].ToString());
				col5.Add(dr1[5].ToString());
				col6.Add(dr1[6].ToString());
		}
	}
	
	//统一数据，不然是需要多次调用API，新建一个空表用来提供期初余额，
	sqlstr = "create table temp_hsxm(kmbh varchar(200),hsxmlxbh varchar(200),hsxmbh varchar(200),fse decimal(20,4),jdfx varchar(2)) ";
	// temp_hsxm receives the FI_VoucherBalance balances below; they are not merged into c_hsxm_zz
	// in this method.
	ExecuteNoQuery(sqlstr);

	
	//建辅助核算相关的表的索引
	for (int i=0; i<col1.Count;i++){
		// Indexes each dictionary table on the id column that the joins below use.
		sqlstr = "create index i_" + col2[i] + " on " + col2[i] + "(" + col6[i] + ")";
		ExecuteNoQuery(sqlstr);
	}

	
	for(int i =0; i<col1.Count; i++){
			// other1 keeps the dictionary id next to the code and name.
			sqlstr = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc,other1) select 1,1, '" + col[i]
			+ "','" + col1[i] + "'," + col5[i] + "," + col4[i] + "," + col6[i] + " from " + col2[i] + " ";
			ExecuteNoQuery(sqlstr);
	}
	
	for(int i =0; i<col1.Count;i++){
		// The opening balance is YE1 from FI_InitAccountTitleLeftSumItems, with jdfx taken from
		// the account's LEFT_SUM_SIDE. Quantity is written as 0.
		sqlstr = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_sl) " + 
		 "select 1,1,ACCOUNT_TITLE_CODE,'" + col[i] + "',d." + col5[i] + ",sum(b.YE1),a.LEFT_SUM_SIDE,0 from" + 
		 " ERP_AccountTitle a,FI_InitAccountTitleLeftSumItems b,Base_FlexItemDetail c, " +
			col2[i] + "  d " +
		 " where a.ACCOUNT_TITLE_ID=b.ACCOUNT_TITLE_ID and b.FLEX_ACCOUNTING=c.xid and c." + col3[i]
		 + "=d." +col6[i]  +" group by ACCOUNT_TITLE_CODE,a.LEFT_SUM_SIDE,d." + col5[i];
		 ExecuteNoQuery(sqlstr);
	}
	
	for(int i =0; i<col1.Count;i++){
		 // The balance is signed by the account's side. A 借 account with debit 700 and credit 200
		 // gives 500; any other side gives credit−debit.
		 sqlstr = "  insert into temp_hsxm(kmbh,hsxmlxbh,hsxmbh,fse,jdfx) " + 
		 "select ACCOUNT_TITLE_CODE,'" + col[i] + 
		 "',d." + col5[i] + ", case when a.LEFT_SUM_SIDE='借' then " + 
		 " sum(b.BEGIN_DETBTOR-BEGIN_LENDER) else sum(BEGIN_LENDER-BEGIN_DETBTOR) end,a.LEFT_SUM_SIDE from" + 
		 " ERP_AccountTitle a,FI_VoucherBalance b,Base_FlexItemDetail c, " + col2[i] + "  d " + 
		 " where a.ACCOUNT_TITLE_ID=b.ACCOUNT_TITLE_ID and b.FLEX_ACCOUNTING=c.xid and c." + col3[i] + 
		 "=d." +col6[i] + " group by ACCOUNT_TITLE_CODE,a.LEFT_SUM_SIDE,d." + col5[i] + " ";
		 ExecuteNoQuery(sqlstr);
	}
	//生成辅助核算明细账
	for(int i =0; i<col1.Count; i++){
		// The period is read from API_CODE as text: the first four characters must equal beginyear
		// and the last two must lie between beginmonth and endmonth. Because the comparison is on
		// text, the months need the same two-digit form, such as '03' to '06'. Deleted vouchers
		// are excluded.
		sqlstr = "insert into t_hsmx (dwid,ndid,pzzl,pzbh,bh,kjyear,kjmonth,sm,kmbh,hsxmlxbh,hsxmbh,jfsl,jffse,jffse_f,dfsl,dffse,dffse_f)" + 
		 "select 1,1,a.VOUCHER_SIGN,a.voucher_code,b.VOUCHER_item_id,year(a.VOUCHER_DATE),month(a.VOUCHER_DATE),b.VOUCHER_ITEM_ABSTRACT," + 
		 " e.ACCOUNT_TITLE_CODE,'" + col[i] + "',d." + col5[i] + ",0,b.VOUCHER_ITEM_DETBTOR_SUM,0,0,b.VOUCHER_ITEM_LENDER_SUM,0 " + 
		 " from ERP_Voucher a,ERP_VoucherItems b,Base_FlexItemDetail c," +
			col2[i] + "  d ,ERP_AccountTitle e " + 
		 " where a.VOUCHER_ID=b.VOUCHER_ID and b.account_title_ID=e.ACCOUNT_TITLE_ID and b.FLEX_ACCOUNTING=c.xid and c." + col3[i] + "=d."
		 + col6[i] + " and left(a.API_CODE,4)= '" + beginyear + "' and right(a.API_CODE,2) between '" + beginmonth + "' and '" +  endmonth + "' and a.is_deleted=0";
		 ExecuteNoQuery(sqlstr);
	}
}
    }
}
