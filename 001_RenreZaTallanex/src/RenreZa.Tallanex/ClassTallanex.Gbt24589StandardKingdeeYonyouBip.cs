/*
 * Three variants copy auxiliary-item accounting data from the source tables (科目辅助核算, 科目余额及发生额,
 * 记账凭证 and their lookups) into c_hsxm_zz and t_hsmx, and the last two variants also fill c_hsxm_lx
 * and c_hsxm_zdb. Each variant first reads a subject-to-auxiliary mapping through GetTable into
 * parallel lists that share one index. It then builds one SQL statement per mapping row, splicing
 * the slot number into column names such as 辅助项3编号, and runs it through ExecuteNoQuery. All three
 * create 会计科目1 with SELECT INTO, and the two later variants also create tm_km, so they expect a
 * database where those tables do not yet exist.
 */
using System.Collections.Generic;
using System.Data;

using Microsoft.Data.Sqlite;

using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;


using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace RenreZa.Tallanex
{
    public partial class ClassTallanex
    {
        /// <summary>
        /// Variant keyed on 自定义档案项: a subject's auxiliary slot is the position of its matching
        /// archive among all 自定义档案项 rows ordered by 档案编码. The year, month and sfsh arguments are
        /// spliced into SQL unquoted, so they must be numeric text.
        /// </summary>
        void of_gjbzjkgb2010bz_hsxm(string beginyear, string endyear, string beginmonth, string endmonth, string sfsh)
{
	string  ls_sql;
	// hsxmlbh, kmbh, hsxmbh and hsxm are filled row by row from the same query, so entry i of each
	// describes the same subject and slot.
	List<string> hsxmlbh = new List<string>();
	 List<string>kmbh = new List<string>() ;
	List<string> hsxmbh= new List<string>() ;
	List<string> hsxm= new List<string>() ;
	 List<string>  lbh= new List<string>() ;
	 List<string> lbm= new List<string>() ;
	 List<string> hbm= new List<string>() ;
			 List<string> hmc= new List<string>() ; 
			 List<string> custtable= new List<string>() ; 
			  List<string> custcolumn= new List<string>() ; 
	   List<string> custcolumnmc= new List<string>() ; 
		   List<string> custcolumnpk= new List<string>() ; 
	
	// t1.bh numbers every archive, so for example the third archive by code yields bh 3 and later
	// statements read 辅助项3编号. Items whose 辅助项编号 contains '/' are dropped, and the GROUP BY removes
	// duplicate subject and item pairs.
	ls_sql=   "select  t1.bh as hsxmlxx,科目编号 kmbh,cast(辅助项编号 as int),对应档案 "+    
		      "from 科目辅助核算  t,"+   
			  "(SELECT ROW_NUMBER() over(order by 档案编码) as bh,档案名称 "+
              "FROM 自定义档案项)  t1 "+    
		      "where  charindex('/',辅助项编号)=0 and t.对应档案 =t1.档案名称 "+    
	          "group by t1.bh,科目编号,辅助项编号,对应档案 "  ;  
  
	
		
	// Columns are read by position: the slot number, the subject code, the item code and the
	// archive name.
	foreach (DataRow row in GetTable(ls_sql).Rows) 
     { 
      hsxmlbh.Add(row [0].ToString()); 
      kmbh.Add(row [1].ToString()); 
      hsxmbh.Add(row [2].ToString()); 
       hsxm.Add(row [3].ToString()); 
     } 
	 // SELECT INTO creates 会计科目1, so this step fails if that table is already present.
	 ls_sql="select distinct * into 会计科目1 from 会计科目 ";
		ExecuteNoQuery( ls_sql) ;
		
		ls_sql="create index i_会计科目 on 会计科目1(科目编号(20)) ";
		ExecuteNoQuery( ls_sql) ;
	
	// 取期初 
			for (int i=0;i< hsxmbh.Count;i++)
			{
		
		// For each mapping row, this copies opening balances for the begin month, grouped per
		// subject, item value, direction and unit. The amount is stored with the source row's own
		// direction and is not re-signed. hsxm[i], the archive name, is stored as hsxmlxbh.
		ls_sql="insert into c_hsxm_zz"+ 
		      "(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_sl,jldw)"+
			  "select 1,1,a.科目编号,'"+hsxm[i] +"',a.辅助项"+hsxmlbh[i] +"编号"+
			   ",sum(a.期初本币余额),a.期初余额方向,sum(a.期初数量),a.计量单位"+ 
				" from 科目余额及发生额 a"+
					" where  a.科目编号='"+kmbh[i]+"'  "+ 
					" and 会计年度="+beginyear +" and 会计期间号="+beginmonth+
				"    and len(rtrim(a.辅助项"+hsxmlbh[i]+"编号))>0 and a.辅助项"+hsxmlbh[i] +"编号 is not null "+
				" group by a.科目编号,a.辅助项"+hsxmlbh[i] +"编号,a.期初余额方向,a.计量单位" ;
				ExecuteNoQuery( ls_sql)
				;
			}
				
				
		//取本期发生
						for (int i=0;i< hsxmbh.Count;i++)
						{
		
	// This copies the period's voucher lines that have both a known voucher type and a known
	// currency. With sfsh "0" every line passes; with any other number only lines whose 审核人 is
	// non-empty pass.
	ls_sql=" insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,hbzl,hl,sm,kmbh"+
									",hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,dffse,dfsl,dffse_f"+
									",jldw,hsxmxh"+
									") "+
								"select 1,1,a.会计年度,a.会计期间号,a.记账凭证编号,b.记账凭证类型名称,a.记账凭证行号, "+
								"c.币种名称,a.汇率,a.记账凭证摘要,a.科目编号,d.档案名称,a.辅助项"+hsxmlbh[i]+"编号, "+
								"a.借方本币金额,a.借方原币金额,a.借方数量, "+
								"a.贷方本币金额,a.贷方数量,a.贷方原币金额,a.计量单位,a.tallanex_id "+ 
								"from 记账凭证 a,记账凭证类型 b ,币种 c,自定义档案项 d "+ 
								"where  a.科目编号='"+kmbh[i] +"' and a.记账凭证类型编号=b.记账凭证类型编号  "+ 
								"and c.币种编码=a.币种编码  "+ 
								"and d.档案名称='"+hsxm[i]+"' "+
							 	"and len(rtrim(a.辅助项"+hsxmlbh[i]+"编号))>0 and a.辅助项"+hsxmlbh[i] +"编号 is not null  "+ 
								"and a.会计年度="+beginyear+" and a.会计期间号 between "+beginmonth+" and "+endmonth+" "+
								"and ("+sfsh+"=0 or len(a.审核人)>0) " ;
								ExecuteNoQuery( ls_sql)
								;
							
								// This complements the insert above by taking lines whose voucher
								// type is missing or whose currency code is not in 币种. It falls
								// back to the type code and the raw currency code, so every
								// matching line is copied by exactly one of the two statements.
								ls_sql=" insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,hbzl,hl,sm,kmbh"+
									",hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,dffse,dfsl,dffse_f"+
									",jldw,hsxmxh"+
									") "+
								"select 1,1,a.会计年度,a.会计期间号,a.记账凭证编号,isnull(b.记账凭证类型名称,a.记账凭证类型编号),a.记账凭证行号, "+
								" a.币种编码,a.汇率,a.记账凭证摘要,a.科目编号,d.档案名称,a.辅助项"+hsxmlbh[i]+"编号, "+
								"a.借方本币金额,a.借方原币金额,a.借方数量, "+
								"a.贷方本币金额,a.贷方数量,a.贷方原币金额,a.计量单位,a.tallanex_id "+ 
								"from 记账凭证 a left join 记账凭证类型 b " + 
								" on a.记账凭证类型编号=b.记账凭证类型编号 ,自定义档案项 d "+ 
								"where  a.科目编号='"+kmbh[i] +"' and (b.记账凭证类型编号 is null or not exists(select 1 from 币种 c where c.币种编码=a.币种编码)) "+ 
								"and d.档案名称='"+hsxm[i]+"' "+
								"and len(rtrim(a.辅助项"+hsxmlbh[i]+"编号))>0 and a.辅助项"+hsxmlbh[i] +"编号 is not null  "+ 
								"and a.会计年度="+beginyear+" and a.会计期间号 between "+beginmonth+" and "+endmonth+" "+
								"and ("+sfsh+"=0 or len(a.审核人)>0) " ;
								ExecuteNoQuery( ls_sql)
										;
						}



        }
        /// <summary>
        /// Variant keyed on 科目辅助核算 directly: slots are numbered per subject, and non-archive items
        /// are read from per-item tables whose names are derived from the item name.
        /// </summary>
        void of_gjbzjkgb2010jd_hsxm(string beginyear, string endyear, string beginmonth, string endmonth, string sfsh)
        {
            string ls_sql;
            List<string> hsxmlbh = new List<string>();
            List<string> kmbh = new List<string>();
            List<string> hsxmbh = new List<string>();
            List<string> hsxm = new List<string>();
            List<string> lbh = new List<string>();
            List<string> lbm = new List<string>();
            List<string> hbm = new List<string>();
            List<string> hmc = new List<string>();
            List<string> custtable = new List<string>();
            List<string> custcolumn = new List<string>();
            List<string> custcolumnmc = new List<string>();
            List<string> custcolumnpk = new List<string>();

            // tm_km holds each subject code seen in either the balance table or the voucher table,
            // and UNION removes duplicates. It limits the mapping below to subjects that have
            // data.
            ls_sql = " select * into tm_km from (select distinct 科目编号 as kmbh from 科目余额及发生额 union select distinct 科目编号 from 记账凭证) t";
            ExecuteNoQuery(ls_sql);
            // The slot restarts at 1 for each subject in 辅助项编号 order. For example, a subject with
            // items 01 and 05 maps 01 to 辅助项1编号 and 05 to 辅助项2编号.
            ls_sql = "select  ROW_NUMBER() OVER (partition by 科目编号 ORDER BY 辅助项编号 ASC) AS hsxmlxx,科目编号 kmbh,辅助项编号 , 辅助项名称 from 科目辅助核算 a,tm_km b where a.科目编号=b.kmbh and  charindex('/',辅助项编号)=0 group by 科目编号,辅助项编号,辅助项名称";

            foreach (DataRow row in GetTable(ls_sql).Rows)
            {
                hsxmlbh.Add(row[0].ToString());
                kmbh.Add(row[1].ToString());
                hsxmbh.Add(row[2].ToString());
                hsxm.Add(row[3].ToString());
            }
            // For items that are not custom archives, the table and column names are built from
            // the item name. For example, an item named X is read from table X档案 using columns X编码
            // and X名称.
            ls_sql = "select  distinct 辅助项编号 , 辅助项名称,辅助项名称+'档案',辅助项名称+'编码',辅助项名称+'名称' from 科目辅助核算 a,tm_km b where a.科目编号=b.kmbh and  charindex('/',辅助项编号)=0 and 辅助项编号 not in (select 档案编码  from  自定义档案项)";
            foreach (DataRow row in GetTable(ls_sql).Rows)
            {
                lbh.Add(row[0].ToString());
                lbm.Add(row[1].ToString());
                hbm.Add(row[2].ToString());
                hmc.Add(row[3].ToString());
                custcolumnmc.Add(row[4].ToString());
            }
            ls_sql = "select distinct * into 会计科目1 from 会计科目 ";
            ExecuteNoQuery(ls_sql);

            ls_sql = "create index i_会计科目 on 会计科目1(科目编号(20)) ";
            ExecuteNoQuery(ls_sql);

            // Registers every auxiliary item type once, skipping compound codes that contain '/'.
            ls_sql = " insert into c_hsxm_lx(dwid,ndid,hsxmlxbh,hsxmlxmc)" +
            "select  distinct 1,1,辅助项编号, 辅助项名称 from 科目辅助核算 where  charindex('/',辅助项编号)=0";
            ExecuteNoQuery(ls_sql);
            // This loads item values for custom archives, and the loop below adds values from the
            // per-item tables.
            ls_sql = " insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc)" +
            "select distinct 1,1,a.档案编码,a.档案值编码,a.档案值名称" +
            " FROM 自定义档案值 a,自定义档案项 b where a.档案编码=b.档案编码 ";
            ExecuteNoQuery(ls_sql);
            for (int i = 0; i < hbm.Count; i++)
            {
                // hmc and custcolumnmc are spliced unquoted, so they act as column names in table
                // hbm[i], not as literals.
                ls_sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc)" +
                "select distinct  1,1,'" + lbh[i] + "','" + lbm[i] + "'," + hmc[i] + "," + custcolumnmc[i] +
                " from " + hbm[i];
                ExecuteNoQuery(ls_sql);
            }
            // 取期初
            for (int i = 0; i < hsxmbh.Count; i++)
            {
                // The opening balance is re-signed against the subject's direction in 会计科目. A row
                // that matches that direction, or that is '平', keeps its sign; otherwise it is
                // negated. For example, with a subject direction of 借 and a row of 贷 100, the row
                // contributes -100, and jdfx stores the subject's direction.
                ls_sql = " insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_sl)" +
                "select 1,1,a.科目编号,'" + hsxmbh[i] + "',a.辅助项" + hsxmlbh[i] + "编号" +
                ",sum(" +
                " case when a.期初余额方向=b.余额方向 or  a.期初余额方向='平'  then a.期初本币余额 else - a.期初本币余额  end" +
                " ),b.余额方向" +
                ",sum(" +
                "case when a.期初余额方向=b.余额方向 or  a.期初余额方向='平'  then a.期初数量 else -a.期初数量 end" +
                ")" +
                " from 科目余额及发生额 a ,会计科目 b where " +
                " a.科目编号='" + kmbh[i] + "' and a.科目编号=b.科目编号" +
                " and a.会计年度=" + beginyear + " and 会计期间号=" + beginmonth +
                " and len(rtrim(a.辅助项" + hsxmlbh[i] + "编号))>0 and a.辅助项" + hsxmlbh[i] + "编号 is not null " +
                " group by a.科目编号,a.辅助项" + hsxmlbh[i] + "编号,b.余额方向";
                ExecuteNoQuery(ls_sql);
            }

            // 取本期发生
            for (int i = 0; i < hsxmbh.Count; i++)
            {
                // Voucher lines are inner-joined to 记账凭证类型, so lines with an unknown type code are
                // not copied. A missing currency is filled with '人民币'. The period is the begin
                // year from beginmonth through endmonth.
                ls_sql = " insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,hbzl,hl,sm,kmbh" +
                  ",hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,dffse,dfsl,dffse_f" +
                  ",jldw,hsxmxh" +
                  ") " +
              "select 1,1,a.会计年度,a.会计期间号,a.记账凭证编号,b.记账凭证类型名称,a.记账凭证行号, " +
              "isnull(c.币种名称,'人民币'),a.汇率,a.记账凭证摘要,a.科目编号,'" + hsxmbh[i] + "',a.辅助项" + hsxmlbh[i] + "编号, " +

              "a.借方本币金额,a.借方原币金额,a.借方数量, " +
              "a.贷方本币金额,a.贷方数量,a.贷方原币金额,a.计量单位,a.tallanex_id " +
              "from 记账凭证类型 b,记账凭证 a left join 币种 c on c.币种编码=a.币种编码  " +


              " where  a.记账凭证类型编号=b.记账凭证类型编号 and a.科目编号='" + kmbh[i] + "' " +
              "and len(rtrim(a.辅助项" + hsxmlbh[i] + "编号))>0 and a.辅助项" + hsxmlbh[i] + "编号 is not null  " +
              "and a.会计年度=" + beginyear + " and a.会计期间号 between " + beginmonth + " and " + endmonth + " " +
              "and (" + sfsh + "=0 or len(a.审核人)>0) ";
                ExecuteNoQuery(ls_sql);
            }

        }
        /// <summary>
        /// Same flow as the variant above, except the slot numbering spans all of 科目辅助核算 rather
        /// than only subjects present in tm_km.
        /// </summary>
        void of_gjbzjkgb2010yonbip_hsxm(string beginyear, string endyear, string beginmonth, string endmonth, string sfsh)
        {
            string ls_sql;
            List<string> hsxmlbh = new List<string>();
            List<string> kmbh = new List<string>();
            List<string> hsxmbh = new List<string>();
            List<string> hsxm = new List<string>();
            List<string> lbh = new List<string>();
            List<string> lbm = new List<string>();
            List<string> hbm = new List<string>();
            List<string> hmc = new List<string>();
            List<string> custtable = new List<string>();
            List<string> custcolumn = new List<string>();
            List<string> custcolumnmc = new List<string>();
            List<string> custcolumnpk = new List<string>();

            // Unlike the other two mappings, this query keeps items containing '/' and does not
            // filter by subject, so those items also take slot positions in the per-subject
            // numbering.
            ls_sql = "select  ROW_NUMBER() OVER (partition by 科目编号 ORDER BY 辅助项编号 ASC) AS hsxmlxx,科目编号 kmbh,辅助项编号 , 辅助项名称 from 科目辅助核算 group by 科目编号,辅助项编号,辅助项名称";

            foreach (DataRow row in GetTable(ls_sql).Rows)
            {
                hsxmlbh.Add(row[0].ToString());
                kmbh.Add(row[1].ToString());
                hsxmbh.Add(row[2].ToString());
                hsxm.Add(row[3].ToString());
            }
            // This derives per-item table and column names in the same way as the variant above,
            // again limited to items outside 自定义档案项 and without '/'.
            ls_sql = "select  distinct 辅助项编号 , 辅助项名称,辅助项名称+'档案',辅助项名称+'编码',辅助项名称+'名称' from 科目辅助核算 where  charindex('/',辅助项编号)=0 and 辅助项编号 not in (select 档案编码  from  自定义档案项)";
            foreach (DataRow row in GetTable(ls_sql).Rows)
            {
                lbh.Add(row[0].ToString());
                lbm.Add(row[1].ToString());
                hbm.Add(row[2].ToString());
                hmc.Add(row[3].ToString());
                custcolumnmc.Add(row[4].ToString());
            }
            ls_sql = "select distinct * into 会计科目1 from 会计科目 ";
            ExecuteNoQuery(ls_sql);

            ls_sql = "create index i_会计科目 on 会计科目1(科目编号(20)) ";
            ExecuteNoQuery(ls_sql);

            ls_sql = " insert into c_hsxm_lx(dwid,ndid,hsxmlxbh,hsxmlxmc)" +
            "select  distinct 1,1,辅助项编号, 辅助项名称 from 科目辅助核算 where  charindex('/',辅助项编号)=0";
            ExecuteNoQuery(ls_sql);
            ls_sql = " insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc)" +
            "select distinct 1,1,a.档案编码,a.档案值编码,a.档案值名称" +
            " FROM 自定义档案值 a,自定义档案项 b where a.档案编码=b.档案编码 ";
            ExecuteNoQuery(ls_sql);
            for (int i = 0; i < hbm.Count; i++)
            {
                ls_sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmlxmc,hsxmbh,hsxmmc)" +
                "select distinct  1,1,'" + lbh[i] + "','" + lbm[i] + "'," + hmc[i] + "," + custcolumnmc[i] +
                " from " + hbm[i];
                ExecuteNoQuery(ls_sql);
            }
            // 取期初
            for (int i = 0; i < hsxmbh.Count; i++)
            {
                // This applies the same direction-based re-signing of opening balances, which is
                // summed per subject, item value and subject direction.
                ls_sql = " insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,ws_qcs,jdfx,ws_qcs_sl)" +
                "select 1,1,a.科目编号,'" + hsxmbh[i] + "',a.辅助项" + hsxmlbh[i] + "编号" +
                ",sum(" +
                " case when a.期初余额方向=b.余额方向 or  a.期初余额方向='平'  then a.期初本币余额 else - a.期初本币余额  end" +
                " ),b.余额方向" +
                ",sum(" +
                "case when a.期初余额方向=b.余额方向 or  a.期初余额方向='平'  then a.期初数量 else -a.期初数量 end" +
                ")" +
                " from 科目余额及发生额 a ,会计科目 b where " +
                " a.科目编号='" + kmbh[i] + "' and a.科目编号=b.科目编号" +
                " and a.会计年度=" + beginyear + " and 会计期间号=" + beginmonth +
                " and len(rtrim(a.辅助项" + hsxmlbh[i] + "编号))>0 and a.辅助项" + hsxmlbh[i] + "编号 is not null " +
                " group by a.科目编号,a.辅助项" + hsxmlbh[i] + "编号,b.余额方向";
                ExecuteNoQuery(ls_sql);
            }

            // 取本期发生
            for (int i = 0; i < hsxmbh.Count; i++)
            {
                // This copies voucher lines with the same type, currency, period and sfsh rules as
                // the variant above, using this variant's slot numbers.
                ls_sql = " insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,hbzl,hl,sm,kmbh" +
                  ",hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,dffse,dfsl,dffse_f" +
                  ",jldw,hsxmxh" +
                  ") " +
              "select 1,1,a.会计年度,a.会计期间号,a.记账凭证编号,b.记账凭证类型名称,a.记账凭证行号, " +
              "isnull(c.币种名称,'人民币'),a.汇率,a.记账凭证摘要,a.科目编号,'" + hsxmbh[i] + "',a.辅助项" + hsxmlbh[i] + "编号, " +

              "a.借方本币金额,a.借方原币金额,a.借方数量, " +
              "a.贷方本币金额,a.贷方数量,a.贷方原币金额,a.计量单位,a.tallanex_id " +
              "from 记账凭证类型 b,记账凭证 a left join 币种 c on c.币种编码=a.币种编码  " +


              " where  a.记账凭证类型编号=b.记账凭证类型编号 and a.科目编号='" + kmbh[i] + "' " +
              "and len(rtrim(a.辅助项" + hsxmlbh[i] + "编号))>0 and a.辅助项" + hsxmlbh[i] + "编号 is not null  " +
              "and a.会计年度=" + beginyear + " and a.会计期间号 between " + beginmonth + " and " + endmonth + " " +
              "and (" + sfsh + "=0 or len(a.审核人)>0) ";
                ExecuteNoQuery(ls_sql);
            }

        }

        }
}
