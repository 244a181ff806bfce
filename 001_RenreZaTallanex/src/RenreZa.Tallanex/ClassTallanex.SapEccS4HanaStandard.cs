/*
 * Copies ledger postings from per-period source tables into c_cwpz and t_hsmx, using SQL built as
 * strings and run through GetTable and ExecuteNoQuery. Each of the four loaders first lists its
 * source tables from sysobjects by name pattern, keeping those whose numeric suffix is at or below
 * the end month. It then creates indexes on those tables, runs one insert per table into c_cwpz,
 * and runs one insert per table and dimension column into t_hsmx. In every insert a direction flag
 * splits amounts into jffse/dffse and their _f twins. OnlyDigits cleans the year and month values
 * that get spliced into the SQL text.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using System.Data;
using Newtonsoft.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace RenreZa.Tallanex
{
    public partial class ClassTallanex
    {
		/// <summary>
		/// Keeps only the characters '0' to '9' in their order, so "2023-x" becomes "2023" and
		/// "1a2" becomes "12"; null gives an empty string. Any other character, including non-ASCII
		/// digits, is dropped.
		/// </summary>
		private static string OnlyDigits(string value)
		{
			if (value == null) return "";
			StringBuilder sb = new StringBuilder();
			foreach (char ch in value)
			{
				if (ch >= '0' && ch <= '9') sb.Append(ch);
			}
			return sb.ToString();
		}

		//sapecc_SAPeccqwj_hsmx
		 private void of_sapeccqwj_hsmx(string beginyear, string beginmonth, string endmonth) //sapecc_SAPeccqwj_hsmx
    {
        // Both values are pasted into SQL text below, so everything but digits is removed first.
        beginyear = OnlyDigits(beginyear);
        endmonth = OnlyDigits(endmonth);
        string sqlstr ="";
	        List<string> year=new List<string>();
        List<string> month=new List<string>();   
        string ls_ktopl ="";
	    // Takes the three-character suffix of each FAGLFLEXA table above 000 whose last two
	    // characters are at or below the end month. With endmonth 05 the bound is '05', so
	    // FAGLFLEXA003 yields '003'. With endmonth 12 the bound widens to '16', so suffixes 013 to
	    // 016 are taken as well.
	    sqlstr=" select right(name,3) from sysobjects  where name like 'FAGLFLEXA%' and right(name,3)>'000' and right(name,2)<=case when "+endmonth+"=12 then '16' else '"+endmonth+"' end";
		foreach (DataRow dr in GetTable(sqlstr).Rows)
		{
			year.Add(dr[0].ToString());
		}
		
	    // Uses the same filter but keeps two characters, so FAGLFLEXA003 gives '03'. These
	    // two-character values name the bkpf tables and rebuild the FAGLFLEXA0 prefix in the
	    // inserts, so only this list drives the insert loops.
	    sqlstr=" select right(name,2) from sysobjects  where name like 'FAGLFLEXA%' and right(name,3)>'000' and right(name,2)<=case when "+endmonth+"=12 then '16' else '"+endmonth+"' end";
		foreach (DataRow dr in GetTable(sqlstr).Rows)
		{
			month.Add(dr[0].ToString());
		}
		
		
	    sqlstr="SELECT  rtrim(ktopl) FROM T001  WHERE KTOPL IS NOT NULL";
		// Uses the chart code from whichever non-null KTOPL row comes back first. An empty result
		// makes the Rows[0] lookup throw before any index or row is written.
		ls_ktopl =GetTable(sqlstr).Rows[0][0].ToString();

		
		// Indexes each per-period bkpf table on belnr, the join key of every insert below; all of
		// these indexes share the name bkpf, each on its own table.
		for (int i=0; i<month.Count;i++)
		{	
	        sqlstr="create index bkpf on bkpf"+month[i]+" (belnr)";
			ExecuteNoQuery(sqlstr);
		}	
		for (int i=0; i<year.Count;i++)
		{	
	        // Indexes each FAGLFLEXA table on RACCT and rldnr before the inserts, which join on
	        // RACCT.
	        sqlstr="create index FAGLFLEXA"+year[i]+" on  FAGLFLEXA"+year[i]+"(RACCT,rldnr)";
				ExecuteNoQuery(sqlstr);
		}	

		//日记账
		for (int i=0;i<month.Count;i++)
		{
	        // Runs one insert per period, joining the lines of FAGLFLEXA0 plus the suffix to the
	        // bkpf header table with the same suffix on belnr, and to SKA1 on the account. kjmonth
	        // is compared as text, so '13' to '16' fold to 12 while '05' stays '05'.
	        sqlstr="insert into c_cwpz (dwid,ndid,kjyear,kjmonth,jzsj,pzbh,pzzl,bh,sm,hbzl,kmbh,jffse,jffse_f,dffse,dffse_f) "; 
	        sqlstr=sqlstr+" select distinct 1,1,"+beginyear+",case when '"+month[i]+"'>'12' then 12 else '"+month[i]+"' end as kjmonth,a.BUDAT as jzsj,c.belnr as pzbh,c.blart as pzzl,a.docln as bh,c.bktxt as sm,a.rtcur As hbzl,b.SAKAN as kmbh,";
	        // Flag S puts hsl and tsl into jffse and jffse_f and zeros the credit side; flag H
	        // puts the negated amounts into dffse and dffse_f. A line with H and hsl -250 gives
	        // jffse 0 and dffse 250. Any other flag leaves all four amounts at zero.
	        sqlstr=sqlstr+"(Case a.drcrk When 'S' Then a.hsl Else 0 End) As jffse,(Case a.drcrk When 'S' Then a.tsl Else 0 End) As jffse_f ,(Case a.drcrk When 'H' Then -1*a.hsl Else 0 End) As dffse ,(Case a.drcrk When 'H' Then -1*a.tsl Else 0 End) As dffse_f ";
		  	// The t001 join keeps only the chart equal to ls_ktopl. If several T001 rows share
		  	// that chart, each line comes out once per row, and select distinct merges those
		  	// identical copies.
		  	sqlstr=sqlstr+" from bkpf"+month[i]+" c,FAGLFLEXA0"+month[i]+" a,SKA1 b ,t001 d WHERE  d.KTOPL='"+ls_ktopl+"' and  a.belnr= c.belnr  and b.KTOPL=d.KTOPL and a.RACCT=b.SAKNR ";
			ExecuteNoQuery(sqlstr);
		}
		
		//核算项目明细  财务值
	    
		for (int i=0; i<month.Count;i++)
		{
	    
	        // Five passes follow, one for each of RFAREA, PRCTR, RCNTR, LIFNR and kunnr, and each
	        // tags its rows with its own hsxmlxbh constant. A posting line that has values in two
	        // of these columns therefore lands in t_hsmx twice, once per tag.
	        sqlstr="insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,dffse,dffse_f) ";
	    	sqlstr=sqlstr+" Select 1,1,"+beginyear+" As kjyear,case when '"+month[i]+"'>'12' then 12 else '"+month[i]+"'  end as kjmonth,a.BELNR As pzbh,a.BLART As pzlx,b.docln As bh, a.bktxt As sm,b.rtcur As hbzl,c.SAKAN As kmbh,";
	    	sqlstr=sqlstr+"'gnfw',b.RFAREA as hsxmbh,(Case b.drcrk When 'S' Then b.hsl Else 0 End) As jffse,(Case b.drcrk When 'S' Then b.tsl Else 0 End) As jffse_f ,";
	        sqlstr=sqlstr+"(Case b.drcrk When 'H' Then -1*b.hsl Else 0 End) As dffse ,(Case b.drcrk When 'H' Then -1*b.tsl Else 0 End) As dffse_f";
	    	sqlstr=sqlstr+ " from bkpf"+month[i]+" a,FAGLFLEXA0"+month[i]+"  b ,SKA1 c where c.KTOPL='"+ls_ktopl+"' and b.BELNR=a.BELNR and  b.RACCT=c.saknr" ;
            // The >'' test drops lines whose RFAREA is empty; a NULL RFAREA also fails the
            // comparison and is dropped.
            sqlstr=sqlstr+ " and b.RFAREA>'' ";
			ExecuteNoQuery(sqlstr);
		}
        for (int i=0; i<month.Count;i++)
		{
	    
	        sqlstr="insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,dffse,dffse_f) ";
	    	sqlstr=sqlstr+" Select 1,1,"+beginyear+" As kjyear,case when '"+month[i]+"'>'12' then 12 else '"+month[i]+"'  end as kjmonth,a.BELNR As pzbh,a.BLART As pzlx,b.docln As bh,a.bktxt As sm,b.rtcur  As hbzl,c.SAKAN As kmbh,";
	    	sqlstr=sqlstr+"'lrzx',b.PRCTR as hsxmbh,(Case b.drcrk When 'S' Then b.hsl Else 0 End) As jffse,(Case b.drcrk When 'S' Then b.tsl Else 0 End) As jffse_f ,";
	        sqlstr=sqlstr+"(Case b.drcrk When 'H' Then -1*b.hsl Else 0 End) As dffse ,(Case b.drcrk When 'H' Then -1*b.tsl Else 0 End) As dffse_f";
	    	sqlstr=sqlstr+ " from bkpf"+month[i]+" a,FAGLFLEXA0"+month[i]+"  b ,SKA1 c where c.KTOPL='"+ls_ktopl+"'  and b.BELNR=a.BELNR and b.RACCT=c.saknr" ;
            sqlstr=sqlstr+ "  and b.PRCTR>'' ";
			ExecuteNoQuery(sqlstr);
		}
        for (int i=0; i<month.Count;i++)
		{
	    
	        // This RCNTR pass, tagged 'cbzx', exists only in this loader; the other three loaders
	        // have no cost-centre column pass.
	        sqlstr="insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,dffse,dffse_f) ";
	    	sqlstr=sqlstr+" Select 1,1,"+beginyear+" As kjyear,case when '"+month[i]+"'>'12' then 12 else '"+month[i]+"'  end as kjmonth,a.BELNR As pzbh,a.BLART As pzlx,b.docln As bh,a.bktxt As sm,b.rtcur  As hbzl,c.SAKAN As kmbh,";
	    	sqlstr=sqlstr+"'cbzx',b.RCNTR as hsxmbh,(Case b.drcrk When 'S' Then b.hsl Else 0 End) As jffse,(Case b.drcrk When 'S' Then b.tsl Else 0 End) As jffse_f ,";
	        sqlstr=sqlstr+"(Case b.drcrk When 'H' Then -1*b.hsl Else 0 End) As dffse ,(Case b.drcrk When 'H' Then -1*b.tsl Else 0 End) As dffse_f";
	    	sqlstr=sqlstr+ " from bkpf"+month[i]+" a,FAGLFLEXA0"+month[i]+"  b ,SKA1 c where c.KTOPL='"+ls_ktopl+"'  and b.BELNR=a.BELNR and b.RACCT=c.saknr" ;
            sqlstr=sqlstr+ "  and b.RCNTR>'' ";
			ExecuteNoQuery(sqlstr);
		}
		for (int i=0; i<month.Count;i++)
		{
	   
	        sqlstr="insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,dffse,dffse_f) ";
	    	// Tag '01' pairs with LIFNR here, and tag '02' pairs with kunnr in the next pass; the
	    	// sapexcel loader reuses the same two tags.
	    	sqlstr=sqlstr+" Select 1,1,"+beginyear+" As kjyear,case when '"+month[i]+"'>'12' then 12 else '"+month[i]+"'  end as kjmonth,a.BELNR As pzbh,a.BLART As pzlx,b.docln As bh,a.bktxt As sm,b.rtcur  As hbzl,c.SAKAN As kmbh,'01',";
	    	sqlstr=sqlstr+"b.LIFNR as hsxmbh,(Case b.drcrk When 'S' Then b.hsl Else 0 End) As jffse,(Case b.drcrk When 'S' Then b.tsl Else 0 End) As jffse_f ,";
	    	sqlstr=sqlstr+"(Case b.drcrk When 'H' Then -1*b.hsl Else 0 End) As dffse ,(Case b.drcrk When 'H' Then -1*b.tsl Else 0 End) As dffse_f";
	    	sqlstr=sqlstr+ " from  bkpf"+month[i]+" a,FAGLFLEXA0"+month[i]+"  b ,SKA1 c where c.KTOPL='"+ls_ktopl+"'  and b.BELNR=a.BELNR and b.RACCT=c.saknr" ;
            sqlstr=sqlstr+ "  and b.LIFNR>'' ";
        	ExecuteNoQuery(sqlstr);
		}
     	for (int i=0; i<month.Count;i++)
		{
	   
            sqlstr="insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,dffse,dffse_f) ";
	    	sqlstr=sqlstr+" Select 1,1,"+beginyear+" As kjyear,case when '"+month[i]+"'>'12' then 12 else '"+month[i]+"'  end as kjmonth,a.BELNR As pzbh,a.BLART As pzlx,b.docln As bh,a.bktxt As sm,b.rtcur  As hbzl,c.SAKAN As kmbh,";
	    	sqlstr=sqlstr+"'02',b.kunnr as hsxmbh,(Case b.drcrk When 'S' Then b.hsl Else 0 End) As jffse,(Case b.drcrk When 'S' Then b.tsl Else 0 End) As jffse_f ,";
	    	sqlstr=sqlstr+"(Case b.drcrk When 'H' Then -1*b.hsl Else 0 End) As dffse ,(Case b.drcrk When 'H' Then -1*b.tsl Else 0 End) As dffse_f";
	    	sqlstr=sqlstr+ " from  bkpf"+month[i]+" a,FAGLFLEXA0"+month[i]+"  b ,SKA1 c where c.KTOPL='"+ls_ktopl+"'  and b.BELNR=a.BELNR and b.RACCT=c.saknr" ;
            sqlstr=sqlstr+ "  and b.kunnr>'' ";
        	ExecuteNoQuery(sqlstr);
		}
	}

		
		 /// <summary>
		 /// Reads one shared bkpf header table instead of one per period. The table filter uses a
		 /// plain text bound with no widening, so endmonth 12 stops at suffix 012 and tables 013 to
		 /// 016 are not read.
		 /// </summary>
		 private void of_sapecc_pzhsmx(string beginyear, string beginmonth, string endmonth) 
		 {
		beginyear = OnlyDigits(beginyear);
		endmonth = OnlyDigits(endmonth);
		List<string> year=new List<string>();
        string sqlstr ="";
        string ls_ktopl ="";
	
		
		//取年度
		sqlstr=" select right(name,3) from sysobjects  where name like 'FAGLFLEXA%'and right(name,3)>'000' and right(name,2)<='"+endmonth+"'";
		// The three-character suffixes collected here both name the FAGLFLEXA tables and supply
		// kjmonth.
		foreach (DataRow dr in GetTable(sqlstr).Rows)
		{
			year.Add(dr[0].ToString());
		}
		
		sqlstr="SELECT  rtrim(ktopl) FROM T001  WHERE KTOPL IS NOT NULL";
		// Same first-row chart lookup as the loader above; no matching row makes this line throw.
		ls_ktopl =GetTable(sqlstr).Rows[0][0].ToString();
				
		
       
		sqlstr="create index bkpf on bkpf(belnr)";
		// A single index on the shared bkpf table is enough, because every pass joins that one
		// header table.
		ExecuteNoQuery(sqlstr);
		
		for (int i=0; i<year.Count;i++)
		{	
	        sqlstr="create index FAGLFLEXA"+year[i]+" on  FAGLFLEXA"+year[i]+"(RACCT,rldnr)";
			ExecuteNoQuery(sqlstr);
		}	
		
		//日记账
		for (int i=0; i<year.Count;i++)
		{
	        sqlstr="insert into c_cwpz (dwid,ndid,kjyear,kjmonth,jzsj,pzbh,pzzl,bh,sm,hbzl,kmbh,jffse,jffse_f,dffse,dffse_f) "; 
	        // kjmonth is the last two characters of the table suffix, so FAGLFLEXA007 gives '07',
	        // and suffixes above 012 never reach this point because of the filter.
	        sqlstr=sqlstr+" select distinct 1,1,"+beginyear+",right('"+year[i]+"',2) as kjmonth,a.BUDAT as jzsj,c.belnr as pzbh,c.blart as pzzl,a.docln as bh,c.bktxt as sm,a.rtcur As hbzl,b.SAKAN as kmbh,";
	        sqlstr=sqlstr+"(Case a.drcrk When 'S' Then a.hsl Else 0 End) As jffse,(Case a.drcrk When 'S' Then a.tsl Else 0 End) As jffse_f ,(Case a.drcrk When 'H' Then -1*a.hsl Else 0 End) As dffse ,(Case a.drcrk When 'H' Then -1*a.tsl Else 0 End) As dffse_f ";
		  	sqlstr=sqlstr+" from bkpf c,FAGLFLEXA"+year[i]+" a,SKA1 b ,t001 d WHERE  d.KTOPL='"+ls_ktopl+"' and  a.belnr= c.belnr  and b.KTOPL=d.KTOPL and a.RACCT=b.SAKNR  " ;
			ExecuteNoQuery(sqlstr);
		}
		//财务值
		
		for (int i=0; i<year.Count;i++)
		{
	        // Four dimension passes follow (RFAREA, PRCTR, LIFNR, kunnr), and each uses select
	        // distinct. Unlike the per-period loader, there is no RCNTR pass.
	        sqlstr="insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,dffse,dffse_f) ";
	    	sqlstr=sqlstr+" Select distinct 1,1,"+beginyear+" As kjyear,right('"+year[i]+"',2) As kjmonth,a.BELNR As pzbh,a.BLART As pzlx,b.docln As bh, a.bktxt As sm,b.rtcur As hbzl,c.SAKAN As kmbh,";
	    	sqlstr=sqlstr+"'gnfw',b.RFAREA as hsxmbh,(Case b.drcrk When 'S' Then b.hsl Else 0 End) As jffse,(Case b.drcrk When 'S' Then b.tsl Else 0 End) As jffse_f ,";
	        sqlstr=sqlstr+"(Case b.drcrk When 'H' Then -1*b.hsl Else 0 End) As dffse ,(Case b.drcrk When 'H' Then -1*b.tsl Else 0 End) As dffse_f";
	    	sqlstr=sqlstr+ " from bkpf a,FAGLFLEXA"+year[i]+"  b ,SKA1 c where c.KTOPL='"+ls_ktopl+"' and b.BELNR=a.BELNR and  b.RACCT=c.saknr" ;
            sqlstr=sqlstr+ "  and b.RFAREA>'' ";
			ExecuteNoQuery(sqlstr);
     
		}
				
		for (int i=0; i<year.Count;i++)
		{
	    
	        sqlstr="insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,dffse,dffse_f) ";
	    	sqlstr=sqlstr+" Select distinct 1,1,"+beginyear+" As kjyear,right('"+year[i]+"',2) As kjmonth,a.BELNR As pzbh,a.BLART As pzlx,b.docln As bh,a.bktxt As sm,b.rtcur  As hbzl,c.SAKAN As kmbh,";
	    	sqlstr=sqlstr+"'lrzx',b.PRCTR as hsxmbh,(Case b.drcrk When 'S' Then b.hsl Else 0 End) As jffse,(Case b.drcrk When 'S' Then b.tsl Else 0 End) As jffse_f ,";
	        sqlstr=sqlstr+"(Case b.drcrk When 'H' Then -1*b.hsl Else 0 End) As dffse ,(Case b.drcrk When 'H' Then -1*b.tsl Else 0 End) As dffse_f";
	    	sqlstr=sqlstr+ " from  bkpf a,FAGLFLEXA"+year[i]+"  b ,SKA1 c where c.KTOPL='"+ls_ktopl+"'  and b.BELNR=a.BELNR " ;
           	sqlstr=sqlstr+ "and b.RACCT=c.saknr ";
            sqlstr=sqlstr+ " and b.PRCTR>'' ";
			ExecuteNoQuery(sqlstr);
		}
		for (int i=0; i<year.Count;i++)
		{
	   
	        sqlstr="insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,dffse,dffse_f) ";
	    	sqlstr=sqlstr+" Select distinct 1,1,"+beginyear+" As kjyear,right('"+year[i]+"',2) As kjmonth,a.BELNR As pzbh,a.BLART As pzlx,b.docln As bh,a.bktxt As sm,b.rtcur  As hbzl,c.SAKAN As kmbh,";
	    	sqlstr=sqlstr+"'01',b.LIFNR as hsxmbh,(Case b.drcrk When 'S' Then b.hsl Else 0 End) As jffse,(Case b.drcrk When 'S' Then b.tsl Else 0 End) As jffse_f ,";
	    	sqlstr=sqlstr+"(Case b.drcrk When 'H' Then -1*b.hsl Else 0 End) As dffse ,(Case b.drcrk When 'H' Then -1*b.tsl Else 0 End) As dffse_f";
	    	sqlstr=sqlstr+ " from  bkpf a,FAGLFLEXA"+year[i]+"  b ,SKA1 c where c.KTOPL='"+ls_ktopl+"'  and b.BELNR=a.BELNR and b.RACCT=c.saknr" ;
          	sqlstr=sqlstr+ "  and b.LIFNR>'' ";
        	ExecuteNoQuery(sqlstr);
		}
     	for (int i=0; i<year.Count;i++)
		{
	   
            sqlstr="insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,dffse,dffse_f) ";
	    	sqlstr=sqlstr+" Select distinct 1,1,"+beginyear+" As kjyear,right('"+year[i]+"',2) As kjmonth,a.BELNR As pzbh,a.BLART As pzlx,b.docln As bh,a.bktxt As sm,b.rtcur  As hbzl,c.SAKAN As kmbh,";
	    	sqlstr=sqlstr+"'02',b.kunnr as hsxmbh,(Case b.drcrk When 'S' Then b.hsl Else 0 End) As jffse,(Case b.drcrk When 'S' Then b.tsl Else 0 End) As jffse_f ,";
	    	sqlstr=sqlstr+"(Case b.drcrk When 'H' Then -1*b.hsl Else 0 End) As dffse ,(Case b.drcrk When 'H' Then -1*b.tsl Else 0 End) As dffse_f";
	    	sqlstr=sqlstr+ " from  bkpf a,FAGLFLEXA"+year[i]+"  b ,SKA1 c where c.KTOPL='"+ls_ktopl+"'  and b.BELNR=a.BELNR and b.RACCT=c.saknr" ;
            sqlstr=sqlstr+ "  and b.kunnr>'' ";
        	ExecuteNoQuery(sqlstr);
		}	
	}
		
		//sapexcel_hsmx
		 private void of_sapexcel_hsmx(string beginyear, string beginmonth, string endmonth)//sapexcel_hsmx
		 {
		// Only endmonth reaches the SQL text in this loader, so it is the only argument cleaned.
		endmonth = OnlyDigits(endmonth);
		List<string> year=new List<string>();
        string sqlstr ="";
		

		// Collects the last two characters of pz table names from above '00' up to endmonth; with
		// endmonth 03, suffixes 01, 02 and 03 qualify.
		sqlstr="select right(name,2) from sysobjects  where name like 'pz%'and right(name,2)>'00' and right(name,2)<= '"+endmonth+"'";
		foreach (DataRow dr in GetTable(sqlstr).Rows)
		{
			year.Add(dr[0].ToString());
		}

		for (int i=0; i<year.Count;i++)
		{	
	        // The identity column dxnid has to exist before the inserts below, because they build
	        // bh from it; it numbers the rows of each table.
	        sqlstr="alter table pz"+year[i]+" add dxnid int identity";
			ExecuteNoQuery(sqlstr);
		}	
		
		for (int i=0; i<year.Count;i++)
		{	
	        // Indexes gnfw, the column the last t_hsmx pass filters on.
	        sqlstr="create index pz"+year[i]+" on  pz"+year[i]+"(gnfw)";
			ExecuteNoQuery(sqlstr);
		}	

		
		for (int i=0; i<year.Count;i++)
		{
	        sqlstr="insert into c_cwpz (dwid,ndid,kjyear,kjmonth,jzsj,pzbh,pzzl,bh,sm,hbzl,kmbh,jffse,jffse_f,dffse,dffse_f) "; 
	        // kjyear and period come from each table's own columns, not from the arguments. bh is
	        // dxnid alone when bxckh trims to empty; otherwise it is bxckh, an underscore and
	        // dxnid, so bxckh 'A7' with dxnid 42 gives 'A7_42'. sm joins actxt and bktxt with an
	        // underscore.
	        sqlstr=sqlstr+"  SELECT 1,1,kjyear,period,gzrq,pzbh,'记',case when trim(bxckh)='' then convert(varchar(20),dxnid) else bxckh+'_'+convert(varchar(20),dxnid) end,actxt+'_'+bktxt,pzhbdm,kmbh,";
	        // Same S/H split as the other loaders, with gsdmhbjz as the base amount and pzhbjz as
	        // the _f amount.
	        sqlstr=sqlstr+"(Case jdfx When 'S' Then gsdmhbjz Else 0 End) As jffse,(Case jdfx When 'S' Then pzhbjz Else 0 End) As jffse_f ,(Case jdfx When 'H' Then -1*gsdmhbjz Else 0 End) As dffse ,(Case jdfx When 'H' Then -1*pzhbjz Else 0 End) As dffse_f ";
		  	sqlstr=sqlstr+" FROM pz"+year[i]+"   " ;
			
			 ExecuteNoQuery(sqlstr);
		}
		
		//财务值		
		for (int i=0; i<year.Count;i++)
		{
	        // Three passes follow, keyed on gsy, kh and gnfw. Each writes that value into both
	        // hsxmbh and hsxmmc and skips rows where the value trims to empty.
	        sqlstr="insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,kmbh,hsxmlxbh,hsxmbh,hsxmmc,jffse,jffse_f,dffse,dffse_f) "; 
	        sqlstr=sqlstr+"SELECT 1,1,kjyear,period,pzbh,'记',case when trim(bxckh)='' then convert(varchar(20),dxnid) else bxckh+'_'+convert(varchar(20),dxnid) end,actxt+'_'+bktxt,pzhbdm,kmbh,'01',gsy,gsy,";
	        sqlstr=sqlstr+"(Case jdfx When 'S' Then gsdmhbjz Else 0 End) As jffse,(Case jdfx When 'S' Then pzhbjz Else 0 End) As jffse_f ,(Case jdfx When 'H' Then -1*gsdmhbjz Else 0 End) As dffse ,(Case jdfx When 'H' Then -1*pzhbjz Else 0 End) As dffse_f ";
		  	sqlstr=sqlstr+" FROM pz"+year[i]+"  where trim(gsy)>''";
			
			 ExecuteNoQuery(sqlstr);
		}
		for (int i=0; i<year.Count;i++)
		{
	        sqlstr="insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,kmbh,hsxmlxbh,hsxmbh,hsxmmc,jffse,jffse_f,dffse,dffse_f) "; 
	        sqlstr=sqlstr+"SELECT 1,1,kjyear,period,pzbh,'记',case when trim(bxckh)='' then convert(varchar(20),dxnid) else bxckh+'_'+convert(varchar(20),dxnid) end,actxt+'_'+bktxt,pzhbdm,kmbh,'02',kh,kh,";
	        sqlstr=sqlstr+"(Case jdfx When 'S' Then gsdmhbjz Else 0 End) As jffse,(Case jdfx When 'S' Then pzhbjz Else 0 End) As jffse_f ,(Case jdfx When 'H' Then -1*gsdmhbjz Else 0 End) As dffse ,(Case jdfx When 'H' Then -1*pzhbjz Else 0 End) As dffse_f ";
        	sqlstr=sqlstr+" FROM pz"+year[i]+"  where trim(kh)>''";
			
			 ExecuteNoQuery(sqlstr);

		}
		for (int i=0; i<year.Count;i++)
		{
	        sqlstr="insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,kmbh,hsxmlxbh,hsxmbh,hsxmmc,jffse,jffse_f,dffse,dffse_f) "; 
	        sqlstr=sqlstr+"SELECT 1,1,kjyear,period,pzbh,'记',case when trim(bxckh)='' then convert(varchar(20),dxnid) else bxckh+'_'+convert(varchar(20),dxnid) end,actxt+'_'+bktxt,pzhbdm,kmbh,'gnfw',gnfw,gnfw,";
	        sqlstr=sqlstr+"(Case jdfx When 'S' Then gsdmhbjz Else 0 End) As jffse,(Case jdfx When 'S' Then pzhbjz Else 0 End) As jffse_f ,(Case jdfx When 'H' Then -1*gsdmhbjz Else 0 End) As dffse ,(Case jdfx When 'H' Then -1*pzhbjz Else 0 End) As dffse_f ";
		  	sqlstr=sqlstr+" FROM pz"+year[i]+" where trim(gnfw)>''";
			ExecuteNoQuery(sqlstr);

		}	

	}
		//[of_sapexcel_hsmx]


		 private void of_saps4hana2020bzb_hsmx(string beginyear, string beginmonth, string endmonth)//saps4hana
    {
        // Reads ACDOCA tables with one shared bkpf header table. The table bound matches the
        // per-period loader, so endmonth 12 also takes suffixes up to 016.
        beginyear = OnlyDigits(beginyear);
        endmonth = OnlyDigits(endmonth);
        string sqlstr ="";
	    List<string> year=new List<string>();
        string ls_ktopl ="";
	    sqlstr=" select right(name,3) from sysobjects  where name like 'ACDOCA%'and right(name,3)>'000' and right(name,2)<=case when "+endmonth+"=12 then '16' else '"+endmonth+"' end";
		foreach (DataRow dr in GetTable(sqlstr).Rows)
		{
			year.Add(dr[0].ToString());
		}
		
		
	    sqlstr="SELECT  rtrim(ktopl) FROM T001  WHERE KTOPL IS NOT NULL";
		// Same first-row chart lookup; an empty result throws before the indexes are built.
		ls_ktopl =GetTable(sqlstr).Rows[0][0].ToString();

		
	        sqlstr="create index bkpf on bkpf(belnr)";
			ExecuteNoQuery(sqlstr);
		for (int i=0; i<year.Count;i++)
		{	
	        // Each ACDOCA table is indexed on RACCT and rldnr, the columns that the account join
	        // and the rldnr filter below use.
	        sqlstr="create index ACDOCA"+year[i]+" on  ACDOCA"+year[i]+"(RACCT,rldnr)";
				ExecuteNoQuery(sqlstr);
		}	

		//日记账
		for (int i=0;i<year.Count;i++)
		{
	        sqlstr="insert into c_cwpz (dwid,ndid,kjyear,kjmonth,jzsj,pzbh,pzzl,bh,sm,hbzl,kmbh,jffse,jffse_f,dffse,dffse_f) "; 
	        // kjmonth comes from each line's poper rather than from the table name: '005' converts
	        // to 5, and '014' is above '012' as text, so it folds to 12. jzsj falls back to BLDAT
	        // where BUDAT is null, and sm joins the header bktxt and line sgtxt with an
	        // underscore.
	        sqlstr=sqlstr+" select distinct 1,1,"+beginyear+",case when a.poper>'012' then 12 else convert(integer,a.poper) end as kjmonth,isnull(a.BUDAT,a.BlDAT) as jzsj,c.belnr as pzbh,a.blart as pzzl,a.docln as bh,c.bktxt+'_'+a.sgtxt as sm,a.rwcur As hbzl,b.SAKAN as kmbh,";
	        sqlstr=sqlstr+"(Case a.drcrk When 'S' Then a.hsl Else 0 End) As jffse,(Case a.drcrk When 'S' Then a.tsl Else 0 End) As jffse_f ,(Case a.drcrk When 'H' Then -1*a.hsl Else 0 End) As dffse ,(Case a.drcrk When 'H' Then -1*a.tsl Else 0 End) As dffse_f ";
		  	// This journal pass has no rldnr condition, so it takes lines of every rldnr value in
		  	// the table.
		  	sqlstr=sqlstr+" from bkpf c,ACDOCA"+year[i]+" a,SKA1 b ,t001 d WHERE  d.KTOPL='"+ls_ktopl+"' and  a.belnr= c.belnr  and b.KTOPL=d.KTOPL and a.RACCT=b.SAKNR  "; 
			ExecuteNoQuery(sqlstr);
		}
		
		//核算项目明细  财务值
		for (int i=0; i<year.Count;i++)
		{
	    
	        sqlstr="insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,dffse,dffse_f) ";
	    	sqlstr=sqlstr+" Select distinct  1,1,"+beginyear+" As kjyear,case when b.poper>'012' then 12 else convert(integer,b.poper) end as kjmonth,a.BELNR As pzbh,b.BLART As pzlx,b.docln As bh, a.bktxt+'_'+b.sgtxt As sm,b.rwcur As hbzl,c.SAKAN As kmbh,";
	    	sqlstr=sqlstr+"'gnfw',b.RFAREA as hsxmbh,(Case b.drcrk When 'S' Then b.hsl Else 0 End) As jffse,(Case b.drcrk When 'S' Then b.tsl Else 0 End) As jffse_f ,";
	        sqlstr=sqlstr+"(Case b.drcrk When 'H' Then -1*b.hsl Else 0 End) As dffse ,(Case b.drcrk When 'H' Then -1*b.tsl Else 0 End) As dffse_f";
	    	// All four dimension passes keep only rldnr '0L' lines. Their totals can therefore
	    	// differ from the journal pass, which reads every rldnr.
	    	sqlstr=sqlstr+ " from bkpf a,acdoca"+year[i]+"  b ,SKA1 c where c.KTOPL='"+ls_ktopl+"' and b.BELNR=a.BELNR and  b.RACCT=c.saknr and b.rldnr='0L'" ;
            sqlstr=sqlstr+ " and b.RFAREA>'' ";
			ExecuteNoQuery(sqlstr);
		}
        for (int i=0; i<year.Count;i++)
		{
	    
	        sqlstr="insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,dffse,dffse_f) ";
	    	sqlstr=sqlstr+" Select distinct  1,1,"+beginyear+" As kjyear,case when b.poper>'012' then 12 else convert(integer,b.poper) end as kjmonth,a.BELNR As pzbh,a.BLART As pzlx,b.docln As bh,a.bktxt+'_'+b.sgtxt As sm,b.rwcur  As hbzl,c.SAKAN As kmbh,";
	    	sqlstr=sqlstr+"'lrzx',b.PRCTR as hsxmbh,(Case b.drcrk When 'S' Then b.hsl Else 0 End) As jffse,(Case b.drcrk When 'S' Then b.tsl Else 0 End) As jffse_f ,";
	        sqlstr=sqlstr+"(Case b.drcrk When 'H' Then -1*b.hsl Else 0 End) As dffse ,(Case b.drcrk When 'H' Then -1*b.tsl Else 0 End) As dffse_f";
	    	sqlstr=sqlstr+ " from  bkpf a,acdoca"+year[i]+"  b ,SKA1 c where c.KTOPL='"+ls_ktopl+"'  and b.BELNR=a.BELNR and b.RACCT=c.saknr" ;
            // PRCTR pass, tagged 'lrzx', under the same rldnr restriction.
            sqlstr=sqlstr+ " and b.rldnr='0L' and b.PRCTR>'' ";
			ExecuteNoQuery(sqlstr);
		}
       
	    for (int i=0; i<year.Count;i++)
		{
	   
	        sqlstr="insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,dffse,dffse_f) ";
	    	sqlstr=sqlstr+" Select distinct  1,1,"+beginyear+" As kjyear,case when b.poper>'012' then 12 else convert(integer,b.poper) end as kjmonth,a.BELNR As pzbh,a.BLART As pzlx,b.docln As bh,a.bktxt+'_'+b.sgtxt As sm,b.rwcur  As hbzl,c.SAKAN As kmbh,";
	    	sqlstr=sqlstr+"'01',b.LIFNR as hsxmbh,(Case b.drcrk When 'S' Then b.hsl Else 0 End) As jffse,(Case b.drcrk When 'S' Then b.tsl Else 0 End) As jffse_f ,";
	    	sqlstr=sqlstr+"(Case b.drcrk When 'H' Then -1*b.hsl Else 0 End) As dffse ,(Case b.drcrk When 'H' Then -1*b.tsl Else 0 End) As dffse_f";
	    	sqlstr=sqlstr+ " from  bkpf a,acdoca"+year[i]+"  b ,SKA1 c where c.KTOPL='"+ls_ktopl+"'  and b.BELNR=a.BELNR and b.RACCT=c.saknr" ;
            // Tag '01' pairs with LIFNR, and the last pass pairs tag '02' with kunnr, matching the
            // tags used by the other loaders.
            sqlstr=sqlstr+ " and b.rldnr='0L' and b.LIFNR>'' ";
        	ExecuteNoQuery(sqlstr);
		}
     	for (int i=0; i<year.Count;i++)
		{
	   
            sqlstr="insert into t_hsmx (dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,hbzl,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,dffse,dffse_f) ";
	    	sqlstr=sqlstr+" Select distinct  1,1,"+beginyear+" As kjyear,case when b.poper>'012' then 12 else convert(integer,b.poper) end as kjmonth,a.BELNR As pzbh,a.BLART As pzlx,b.docln As bh,a.bktxt+'_'+b.sgtxt As sm,b.rwcur  As hbzl,c.SAKAN As kmbh,";
	    	sqlstr=sqlstr+"'02',b.kunnr as hsxmbh,(Case b.drcrk When 'S' Then b.hsl Else 0 End) As jffse,(Case b.drcrk When 'S' Then b.tsl Else 0 End) As jffse_f ,";
	    	sqlstr=sqlstr+"(Case b.drcrk When 'H' Then -1*b.hsl Else 0 End) As dffse ,(Case b.drcrk When 'H' Then -1*b.tsl Else 0 End) As dffse_f";
	    	sqlstr=sqlstr+ " from  bkpf a,acdoca"+year[i]+"  b ,SKA1 c where c.KTOPL='"+ls_ktopl+"'  and b.BELNR=a.BELNR and b.RACCT=c.saknr" ;
            sqlstr=sqlstr+ " and b.rldnr='0L' and b.kunnr>'' ";
        	ExecuteNoQuery(sqlstr);
		}	
	}

    }
}
