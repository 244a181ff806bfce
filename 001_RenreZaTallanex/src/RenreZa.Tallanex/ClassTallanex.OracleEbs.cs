/*
 * Loads general ledger data for one ledger, given by zth, from the GL and FND tables into local
 * account and item tables. Three of the four methods first create indexes on the source tables.
 * They then look up the GL application id and the flexfield column marked as the account segment,
 * storing that column in the field this.kmd and its value set name in this.kmj_flag. The segments
 * other than the account segment and SEGMENT1 drive the rest: they become item types, their values
 * become items, and opening balances and journal lines are copied per segment. Parameters are
 * spliced into SQL text, which runs through ExecuteNoQuery, Fetch and GetTable.
 */
using System.Collections.Generic;
using System.Data;
using RenreZa.AccountDb;
using System.Runtime;

namespace RenreZa.Tallanex
{
    public partial class ClassTallanex
    {

        /// <summary>
        /// Resolves the account segment and the other segments of ledger zth's chart of accounts.
        /// It sets this.kmd and this.kmj_flag, fills three parallel lists for every segment except
        /// the account segment and SEGMENT1 using 'ZHS' translations, and reads how many such
        /// segments exist into fz.
        /// </summary>
        private void of_jgwebsr11_cwkmkfjc(string endmonth, string beginmonth, string beginyear, string zth, string zbh)
        {
            string sql = "";
            string kmd_f;
            string kmj_flag_id;
            List<string> ls_f = new List<string>();
            List<string> ls_mc = new List<string>();
            List<string> ls_colum = new List<string>();

            // Indexes are created before the lookups that join on these columns.
            sql = "create index i_gl_sets_of_books on gl_sets_of_books(set_of_books_id)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_FND_ID_FLEX_SEGMENTS on FND_ID_FLEX_SEGMENTS(FLEX_VALUE_SET_ID,APPLICATION_ID,ID_FLEX_CODE,ID_FLEX_NUM,APPLICATION_COLUMN_NAME)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_FND_ID_FLEX_SEGMENTS_TL on FND_ID_FLEX_SEGMENTS_TL(APPLICATION_ID,ID_FLEX_CODE,ID_FLEX_NUM,APPLICATION_COLUMN_NAME)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_FND_SEGMENT_ATTRIBUTE_TYPES on FND_SEGMENT_ATTRIBUTE_TYPES(application_id,id_flex_code,segment_attribute_type)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_FND_SEGMENT_ATTRIBUTE_VALUES on FND_SEGMENT_ATTRIBUTE_VALUES(application_id,id_flex_code,segment_attribute_type)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_gl_code_combinations on gl_code_combinations(chart_of_accounts_id,code_combination_id)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_FND_FLEX_VALUES_TL on FND_FLEX_VALUES_TL(flex_value_id )";
            this.ExecuteNoQuery(sql);

            sql = "create index i_FND_FLEX_VALUES on FND_FLEX_VALUES(Flex_VALUE_id,FLEX_VALUE_SET_ID )";
            this.ExecuteNoQuery(sql);

            sql = "create index i_FND_FLEX_VALUE_SETS on FND_FLEX_VALUE_SETS(FLEX_VALUE_ID,FLEX_VALUE_SET_ID)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_gl_balances on gl_balances(code_combination_id,currency_code)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_gl_je_lines on gl_je_lines (je_header_id,effective_date,code_combination_id)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_gl_je_headers on gl_je_headers(je_header_id)";
            this.ExecuteNoQuery(sql);

            // kmd_f holds the GL application id, which the segment queries below filter on.
            sql = "select application_id from fnd_application where product_code='GL' and application_short_name='SQLGL'";
            kmd_f = this.Fetch(sql);

            // Picks the flexfield column, for example SEGMENT2, that carries the GL_ACCOUNT
            // attribute in ledger zth's chart. It is used later both as a column name inside SQL
            // and to exclude that segment from the segment lists.
            sql = "select distinct application_column_name from FND_SEGMENT_ATTRIBUTE_VALUES a,FND_SEGMENT_ATTRIBUTE_TYPES b where a.application_id=b.application_id and a.id_flex_code=b.id_flex_code and a.segment_attribute_type=b.segment_attribute_type and a.id_flex_code='GL#' and global_flag='N' AND UNIQUE_FLAG='Y' and attribute_value='Y' AND b.segment_attribute_type='GL_ACCOUNT' and a.application_id ='" + kmd_f + "' and  a.ID_FLEX_NUM in (select chart_of_accounts_id  from gl_ledgers where ledger_id='" + zth + "' )";
            this.kmd = this.Fetch(sql);

            sql = "select flex_value_set_id from FND_ID_FLEX_SEGMENTS where application_column_name='" + this.kmd + "'  and id_flex_code='GL#' and  ID_FLEX_NUM in (select chart_of_accounts_id  from gl_ledgers where ledger_id='" + zth + "' )";
            kmj_flag_id = this.Fetch(sql);

            // This lookup needs the previous one to have returned an id, because kmj_flag_id is
            // spliced into the comparison without quotes.
            sql = "select FLEX_VALUE_SET_NAME from FND_FLEX_VALUE_SETS where flex_value_set_id=" + kmj_flag_id;
            this.kmj_flag = this.Fetch(sql);

            // Each row gives a segment number, a column name and a display name. The display name
            // is the translated description, else the form prompt, else the column name itself, so
            // a segment with neither text shows as, say, SEGMENT4.
            sql = "SELECT segment_num,B.APPLICATION_COLUMN_NAME,case when T.DESCRIPTION is null then (case when t.form_left_prompt is null then B.APPLICATION_COLUMN_NAME else t.form_left_prompt  end) else T.DESCRIPTION end from FND_ID_FLEX_SEGMENTS_TL T, FND_ID_FLEX_SEGMENTS B where B.APPLICATION_ID = T.APPLICATION_ID  and B.ID_FLEX_CODE = T.ID_FLEX_CODE and B.ID_FLEX_NUM = T.ID_FLEX_NUM  and B.APPLICATION_COLUMN_NAME = T.APPLICATION_COLUMN_NAME  and T.LANGUAGE = 'ZHS' and b.ID_FLEX_NUM in(select chart_of_accounts_id  from gl_ledgers where ledger_id='" + zth + "' ) and (b.ID_FLEX_CODE='GL#')  and (B.APPLICATION_ID='" + kmd_f + "') AND B.APPLICATION_COLUMN_NAME not in ('" + this.kmd + "','SEGMENT1')";
            DataTable tab_f = this.GetTable(sql);
            foreach (DataRow row in tab_f.Rows)
            {
                ls_colum.Add(row[1].ToString());//帐套值集列名
                ls_mc.Add(row[2].ToString());//帐套值集名
                // The type code is built from the segment number, so segment_num 3 gives
                // "SEGMENTS3", which differs from a column name such as SEGMENT3.
                ls_f.Add("SEGMENTS" + row[0].ToString());//帐套列名
            }


            // Uses the same joins and filters as the list query. Code that indexes the lists from
            // 0 to fz-1 relies on both queries matching. int.Parse throws if the fetched text is
            // not a number.
            sql = "SELECT count(*) from FND_ID_FLEX_SEGMENTS_TL T, FND_ID_FLEX_SEGMENTS B where B.APPLICATION_ID = T.APPLICATION_ID  and B.ID_FLEX_CODE = T.ID_FLEX_CODE and B.ID_FLEX_NUM = T.ID_FLEX_NUM  and B.APPLICATION_COLUMN_NAME = T.APPLICATION_COLUMN_NAME  and T.LANGUAGE = 'ZHS' and b.ID_FLEX_NUM in(select chart_of_accounts_id  from gl_ledgers where ledger_id='" + zth + "' ) and (b.ID_FLEX_CODE='GL#')  and (B.APPLICATION_ID='" + kmd_f + "') AND B.APPLICATION_COLUMN_NAME  not in ('" + this.kmd + "','SEGMENT1')";
            int fz = int.Parse(this.Fetch(sql));


        }
        /// <summary>
        /// Builds c_cwkmk with one row per detail-posting code combination of ledger zth whose
        /// SEGMENT1 equals zbh. Each row holds the dotted account code, a category, a balance
        /// direction, the combination id in c01 and the segment values from c02 onward. It then
        /// fills in the opening balance for beginyear/beginmonth and a name joined from segment
        /// descriptions.
        /// </summary>
        private void of_jgwebsr12_cwkmk(string endmonth, string beginmonth, string beginyear, string zth, string zbh)
        {
            List<string> ls_colum = new List<string>();
            string sql="";
            string pz_kmkk = "jgw";
            string pz_km = "";
            string pz_select = "";
            // When this test fails, pz_km and pz_select stay empty and pz_kmkk stays the literal
            // jgw. The insert then writes no segment columns, and the name loop does not run
            // because ls_colum stays empty.
            if (this.is_softtype == "甲骨文 EBS R12")
            {
                // Rows are ordered by column name as text, so with ten or more segments SEGMENT10
                // comes before SEGMENT2. The c02, c03 and later positions follow this order.
                sql = "select application_column_name,segment_num from fnd_id_flex_segments where id_flex_code='GL#' and id_flex_num in(select chart_of_accounts_id from gl_ledgers where ledger_id='" + zth + "') order by application_column_name";
                DataTable t1 = this.GetTable(sql);
                for (int i=0;i< t1.Rows.Count;i++)
                {   
                    DataRow row = t1.Rows[i];
                    // Adds one target column per segment, numbered from c02 with two digits: i=0
                    // gives ",c02" and i=9 gives ",c11".
                    pz_km = pz_km + $",c{(i + 2):D2}";
                    pz_select = pz_select  + "," +row[0];
                    // Each pass appends ||'.'|| and the column name to a code expression that
                    // starts as the marker jgw. f_replace is then called with that marker plus the
                    // separator, and the result becomes the kmbh expression of the insert.
                    pz_kmkk = pz_kmkk + "||'.'||" + row[0];
                    pz_kmkk = f_replace(pz_kmkk, "jgw||'.'||", "");
                    // Here ls_colum collects segment numbers, not column names. Only its count is
                    // used, to drive the description loop.
                    ls_colum.Add(row[1].ToString());
                }

            }
            // Indexes the value tables joined by the kmmc updates below.
            sql = "create index  i_t_FND_FLEX_VALUES_TL on  FND_FLEX_VALUES_TL(flex_value_id,flex_value_meaning)";
            this.ExecuteNoQuery(sql);

            sql = "create index  i_FND_FLEX_VALUES on  FND_FLEX_VALUES(Flex_VALUE_id,FLEX_VALUE_SET_ID)";
            this.ExecuteNoQuery(sql);

            sql = "create index  i_FND_ID_FLEX_SEGMENTS on  FND_ID_FLEX_SEGMENTS(FLEX_VALUE_SET_ID)";
            this.ExecuteNoQuery(sql);

            // For eleven segments pz_km names c02 through c12. These two statements add c11 (i=9)
            // and c12 (i=10) so such charts have a column for each segment.
            sql = "alter   table   c_cwkmk   add   c11   varchar(100)";
            this.ExecuteNoQuery(sql);

            sql = "alter   table   c_cwkmk   add   c12   varchar(100)";
            this.ExecuteNoQuery(sql);



            // Inserts each distinct matching combination with dwid and ndid set to 1, kmjc set to
            // '1' and ws_qcs set to 0. account_type A, E, O, L and R map to a category label, and
            // any other type gives null. A and E are debit ('借'), while every other type,
            // including null, is credit ('贷'). c01 keeps code_combination_id, which the balance
            // update joins on.
            sql = "insert into c_cwkmk(dwid,ndid,kmbh,kmlb,jdfx,kmjc,c01,ws_qcs" + pz_km + " )" +
                  "select distinct   1,1," + pz_kmkk + " as bh ," +
                  "case account_type when 'A' then '资产' when 'E' then '费用' when 'O' then '权益' when 'L'then '负债' when 'R' then '收入'  end as lb," +
                  "case account_type when 'A' then '借' when 'E' then '借' else '贷' end as jdfx,'1',code_combination_id,0" + pz_select + " " +
                   "from gl_code_combinations where chart_of_accounts_id in(select chart_of_accounts_id from gl_ledgers where ledger_id='" + zth + "') and detail_posting_allowed_flag='Y' and " +
                   "segment1 ='" + zbh + "'";
            ExecuteNoQuery(sql);


            // Sets ws_qcs from the beginning balance of period beginyear/beginmonth in the
            // ledger's own currency, signed by the account's normal side. For example, with
            // begin_balance_dr 500 and begin_balance_cr 200, an A or E account gets 300 and an L
            // account gets -300. Combinations with no such balance row keep the 0 set by the
            // insert.
            sql = "update c_cwkmk set ws_qcs=d.qcs from " +

                    "(select case b.account_type when 'A' then begin_balance_dr-begin_balance_cr when 'E' then begin_balance_dr-begin_balance_cr else begin_balance_cr-begin_balance_dr end   as qcs , b.code_combination_id as code from gl_balances gb,gl_code_combinations b where ledger_id='" + zth + "'  and gb.code_combination_id=b.code_combination_id and b.chart_of_accounts_id in(select chart_of_accounts_id from gl_ledgers where ledger_id='" + zth + "') and b.detail_posting_allowed_flag='Y' and period_year=" + beginyear + " and gb.currency_code=(select currency_code from gl_ledgers where ledger_id='" + zth + "') and gb.period_num= '" + beginmonth + "' and ledger_id='" + zth + "' ) d " +
                "where d.code=c_cwkmk.c01";
            ExecuteNoQuery(sql);

            // Sets kmmc to the description of the value held in c02. The lookup uses the value set
            // of segment number 1 that is also the ledger's balancing segment value set, in the
            // ledger's description language.
            sql = "update c_cwkmk set kmmc=A.DESCRIPTION " +
                  "FROM FND_FLEX_VALUES_TL A ,FND_ID_FLEX_SEGMENTS B,FND_FLEX_VALUES C,gl_ledgers D " +
                  "WHERE  a.flex_value_id=C.Flex_VALUE_id  and a.language=D.sla_description_language AND C.FLEX_VALUE_SET_ID=B.FLEX_VALUE_SET_ID  and b.SEGMENT_NUM=1 and d.bal_seg_value_set_id=c.FLEX_VALUE_SET_ID AND D.ledger_id='" + zth + "'  and a.flex_value_meaning =c_cwkmk.c02";
            ExecuteNoQuery(sql);

            // Appends '.' and a description for each further segment. Pass i reads SEGMENT_NUM i+1
            // and matches it against column c(i+2), so i=1 pairs segment 2 with c03. This pairing
            // lines up only when the text order of column names that filled c02 onward matches
            // segment numbering.
            for (int i = 1; i <= ls_colum.Count; i++)
            {
                    sql = "update c_cwkmk set kmmc=kmmc+'.'+t.DESCRIPTION from " +
                          "(select distinct A.DESCRIPTION, a.flex_value_meaning " +
                          "FROM FND_FLEX_VALUES_TL A ,FND_ID_FLEX_SEGMENTS B,FND_FLEX_VALUES C,gl_ledgers D " +
                          "WHERE  a.flex_value_id=C.Flex_VALUE_id AND C.FLEX_VALUE_SET_ID=B.FLEX_VALUE_SET_ID and a.language=D.sla_description_language AND  D.ledger_id='" + zth + "' and b.SEGMENT_NUM=" + stringf(i + 1, "") + " and id_flex_num =D.chart_of_accounts_id ) t where t.flex_value_meaning =c_cwkmk.c" + stringf(i+2, "00");
                    ExecuteNoQuery(sql);

            }
                



        }
        /// <summary>
        /// Imports item data for ledger zth. It drops indexes on the target tables, creates indexes
        /// on the source tables and resolves the account segment like the R11 method, but with
        /// translations in the languages named by GL_LEDGERS. For each non-account segment it then
        /// writes an item type, its enabled values, opening balances by account and value, keys
        /// from temp_balances, and posted journal lines for beginmonth through endmonth of
        /// beginyear.
        /// </summary>
        private void of_jgwebsr12_cwkmkfjc(string endmonth, string beginmonth, string beginyear, string zth, string zbh,string pzbh)
        {
            string sql="";
            string kmd_f;
            string kmj_flag_id;
            List<string> ls_f = new List<string>();
            List<string> ls_mc = new List<string>();
            List<string> ls_colum = new List<string>();

            // Drops the indexes of c_cwpz, t_hsmx, c_hsxm_zz and c_hsxm_zdb before the bulk
            // inserts into these tables further down.
            sql = " drop index c_cwpz.ind_c_cwpz_lsh";
            this.ExecuteNoQuery(sql);

            sql = " drop index c_cwpz.index_c_cwpz1";
            this.ExecuteNoQuery(sql);

            sql = " drop index c_cwpz.index_c_cwpz2";
            this.ExecuteNoQuery(sql);

            sql = "drop index t_hsmx.t_hsmx_bh";
            this.ExecuteNoQuery(sql);

            sql = "drop index t_hsmx.t_hsmx_pzbh";
            this.ExecuteNoQuery(sql);

            sql = "drop index t_hsmx.t_hsmx_dwnd";
            this.ExecuteNoQuery(sql);

            sql = "drop index c_hsxm_zz.c_hsxm_zz_pk";
            this.ExecuteNoQuery(sql);

            sql = "drop index c_hsxm_zz.c_hsxm_zz_zzsy";
            this.ExecuteNoQuery(sql);

            sql = "drop index c_hsxm_zz.index_c_hsxm_zz";
            this.ExecuteNoQuery(sql);

            sql = "drop index c_hsxm_zdb.c_hsxm_zdb_pk";
            this.ExecuteNoQuery(sql);
            this.ExecuteNoQuery(sql);







            // Indexes the source tables on the columns used in the joins below. temp_balances is
            // indexed as well, since the temp_hsxmzz insert reads it.
            sql = "create index i_FND_ID_FLEX_SEGMENTS on FND_ID_FLEX_SEGMENTS(FLEX_VALUE_SET_ID,APPLICATION_ID,ID_FLEX_CODE,ID_FLEX_NUM,APPLICATION_COLUMN_NAME)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_FND_ID_FLEX_SEGMENTS_TL on FND_ID_FLEX_SEGMENTS_TL(APPLICATION_ID,ID_FLEX_CODE,ID_FLEX_NUM,APPLICATION_COLUMN_NAME)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_FND_SEGMENT_ATTRIBUTE_TYPES on FND_SEGMENT_ATTRIBUTE_TYPES(application_id,id_flex_code,segment_attribute_type)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_FND_SEGMENT_ATTRIBUTE_VALUES on FND_SEGMENT_ATTRIBUTE_VALUES(application_id,id_flex_code,segment_attribute_type)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_gl_code_combinations on gl_code_combinations(code_combination_id)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_FND_FLEX_VALUES_TL on FND_FLEX_VALUES_TL(flex_value_id )";
            this.ExecuteNoQuery(sql);

            sql = "create index i_FND_FLEX_VALUES on FND_FLEX_VALUES(Flex_VALUE_id,FLEX_VALUE_SET_ID,enabled_flag )";
            this.ExecuteNoQuery(sql);

            sql = "create index i_FND_FLEX_VALUE_SETS on FND_FLEX_VALUE_SETS(FLEX_VALUE_ID,FLEX_VALUE_SET_ID)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_gl_balances on gl_balances(code_combination_id,period_num,currency_code)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_temp_balances on temp_balances(code_combination_id,currency_code)";
            this.ExecuteNoQuery(sql);


            sql = "create index i_gl_je_lines on gl_je_lines (je_header_id,code_combination_id)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_gl_je_headers on gl_je_headers(je_header_id)";
            this.ExecuteNoQuery(sql);

            sql = "select application_id from fnd_application where product_code='GL' and application_short_name='SQLGL'";
            kmd_f = this.Fetch(sql);

            sql = "select distinct application_column_name from FND_SEGMENT_ATTRIBUTE_VALUES a,FND_SEGMENT_ATTRIBUTE_TYPES b where a.application_id=b.application_id and a.id_flex_code=b.id_flex_code and a.segment_attribute_type=b.segment_attribute_type and a.id_flex_code='GL#' and global_flag='N' AND UNIQUE_FLAG='Y' and attribute_value='Y' AND b.segment_attribute_type='GL_ACCOUNT' and a.application_id ='" + kmd_f + "' and  a.ID_FLEX_NUM in (select chart_of_accounts_id  from gl_ledgers where ledger_id='" + zth + "' )";
            this.kmd = this.Fetch(sql);

            sql = "select flex_value_set_id from FND_ID_FLEX_SEGMENTS where application_column_name='" + this.kmd + "'  and id_flex_code='GL#' and  ID_FLEX_NUM in (select chart_of_accounts_id  from gl_ledgers where ledger_id='" + zth + "' )";
            kmj_flag_id = this.Fetch(sql);

            sql = "select FLEX_VALUE_SET_NAME from FND_FLEX_VALUE_SETS where flex_value_set_id=" + kmj_flag_id;
            this.kmj_flag = this.Fetch(sql);

            // The language filter accepts the description language of every row in GL_LEDGERS, not
            // only ledger zth's. A segment translated in two such languages therefore yields two
            // rows here and is counted twice below.
            sql = "SELECT segment_num,B.APPLICATION_COLUMN_NAME,case when T.DESCRIPTION is null then (case when t.form_left_prompt is null then B.APPLICATION_COLUMN_NAME else t.form_left_prompt  end) else T.DESCRIPTION end from FND_ID_FLEX_SEGMENTS_TL T, FND_ID_FLEX_SEGMENTS B where B.APPLICATION_ID = T.APPLICATION_ID  and B.ID_FLEX_CODE = T.ID_FLEX_CODE and B.ID_FLEX_NUM = T.ID_FLEX_NUM  and B.APPLICATION_COLUMN_NAME = T.APPLICATION_COLUMN_NAME  and T.LANGUAGE  in (SELECT sla_description_language FROM GL_LEDGERS) and b.ID_FLEX_NUM in(select chart_of_accounts_id  from gl_ledgers where ledger_id='" + zth + "' ) and (b.ID_FLEX_CODE='GL#')  and (B.APPLICATION_ID='" + kmd_f + "') AND B.APPLICATION_COLUMN_NAME not in ('" + this.kmd + "','SEGMENT1')";
            DataTable tab_f = this.GetTable(sql);
            foreach (DataRow row in tab_f.Rows)
            {
                ls_colum.Add(row[1].ToString());//帐套值集列名
                ls_mc.Add(row[2].ToString());//帐套值集名
                ls_f.Add("SEGMENTS" + row[0].ToString());//帐套列名
            }


            sql = "SELECT count(*) from FND_ID_FLEX_SEGMENTS_TL T, FND_ID_FLEX_SEGMENTS B where B.APPLICATION_ID = T.APPLICATION_ID  and B.ID_FLEX_CODE = T.ID_FLEX_CODE and B.ID_FLEX_NUM = T.ID_FLEX_NUM  and B.APPLICATION_COLUMN_NAME = T.APPLICATION_COLUMN_NAME  and T.LANGUAGE  in (SELECT sla_description_language FROM GL_LEDGERS) and b.ID_FLEX_NUM in(select chart_of_accounts_id  from gl_ledgers where ledger_id='" + zth + "' ) and (b.ID_FLEX_CODE='GL#')  and (B.APPLICATION_ID='" + kmd_f + "') AND B.APPLICATION_COLUMN_NAME  not in ('" + this.kmd + "','SEGMENT1')";
       
            // int.Parse throws if the count text is not numeric. The loops below index ls_f, ls_mc
            // and ls_colum from 0 to fz-1, so this count must equal the number of rows read above.
            int fz = int.Parse(this.Fetch(sql));

            //核算项目类别
            for (int i = 0; i < fz; i++)
            {
                // Writes one item type per segment, coded "SEGMENTS" plus the segment number and
                // named with the display name read above.
                sql = "insert into c_hsxm_lx(dwid,ndid,hsxmlxbh,hsxmlxmc)select 1,1,'" + ls_f[i] + "','" + ls_mc[i] + "'";
                ExecuteNoQuery(sql);
            }
           
           //核算项目
           for (int j = 0; j < fz; j++)
           {
             // Lists every enabled value of the segment's value set for ledger zth's chart, with
             // the description cut to 30 characters. A value is listed even if it appears in no
             // code combination, and distinct collapses the copies that arise when several
             // description languages match.
             sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc)select distinct 1,1,'" + ls_f[j] + "'," +
                "c.FLEX_VALUE, left(A.DESCRIPTION,30) " +
                "from FND_FLEX_VALUES_TL A,FND_ID_FLEX_SEGMENTS D, FND_FLEX_VALUES C,gl_ledgers f where  C.FLEX_VALUE_SET_ID=D.FLEX_VALUE_SET_ID  " +
                "and A.FLEX_VALUE_ID=C.FLEX_VALUE_ID  and D.application_column_name='" + ls_colum[j] + "' and d.id_flex_code='GL#' and a.language in (SELECT sla_description_language FROM GL_LEDGERS) and d.id_flex_num=f.chart_of_accounts_id and f.ledger_id='" + zth + "' and C.enabled_flag='Y'";
             ExecuteNoQuery(sql);

           }
           

            //科目核算项目初始化
            for (int i = 0; i < fz; i++)
            {
                    // Sums begin_balance_dr minus begin_balance_cr for period
                    // beginyear/beginmonth, per account value and segment value. Unlike c_cwkmk,
                    // the sign is not flipped by account type, and jdfx stays empty. The > '0'
                    // test compares text, so the value 0 and any value sorting at or before it are
                    // skipped.
                    sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,jdfx,ws_qcs,ws_qcs_sl)" +
                          "select 1,1,b." + this.kmd + " ,'" + ls_f[i] + "',b." + ls_colum[i] + ",'',sum(begin_balance_dr-begin_balance_cr),0 " +
                          "from gl_balances gb,gl_code_combinations b,gl_ledgers c where gb.code_combination_id=b.code_combination_id and b.chart_of_accounts_id=c.chart_of_accounts_id " +
                          "and b.detail_posting_allowed_flag='Y' and" +
                          "  gb.currency_code=c.currency_code and gb.ledger_id=c.ledger_id and c.ledger_id='" + zth + "' and period_year='" + beginyear + "' and gb.period_num= '" + beginmonth + "' and b." + ls_colum[i] + ">'0' group by b." + this.kmd + ",b." + ls_colum[i];
                    ExecuteNoQuery(sql);

                    // Writes the same account and segment value keys from temp_balances, filtered
                    // only by chart, currency and detail posting, with no ledger or period
                    // condition. Grouping leaves each pair once per segment.
                    sql = "insert into temp_hsxmzz(kmbh,hsxmlxbh,hsxmbh,jdfx)" +
                          "select b." + this.kmd + " ,'" + ls_f[i] + "',b." + ls_colum[i] + ",'' " +
                          "from temp_balances gb,gl_code_combinations b,gl_ledgers c where gb.code_combination_id=b.code_combination_id and b.chart_of_accounts_id=c.chart_of_accounts_id " +
                          "and b.detail_posting_allowed_flag='Y' and" +
                          "  gb.currency_code=c.currency_code  and b." + ls_colum[i] + ">'0' group by b." + this.kmd + ",b." + ls_colum[i];
                    ExecuteNoQuery(sql);


            }

            //凭证录入
            for (int j = 0; j < fz; j++)
            {
                // Copies posted (status P) actual (actual_flag A) journal lines of ledger zth
                // dated in beginyear, months beginmonth to endmonth, as one row per line and
                // segment. pzbh is spliced unquoted, so it must be SQL such as a number or a
                // column expression. A debit or credit whose absolute value exceeds 10^14 is
                // written as 0. hsxmxh joins header id, line number and combination id as text, so
                // 1001, 3 and 20005 give 1001320005.
                sql = "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,dffse,dfsl,dffse_f,hsxmxh,other1)" +
                   "select 1,1,year(jl.effective_date),month(jl.effective_date)," + pzbh + ",'记账',jl.je_line_num,jl.description," +
                   "c." + this.kmd + ",'" + ls_f[j] + "',c." + ls_colum[j] + ",case when abs(jl.accounted_dr)>100000000000000 then 0 else jl.accounted_dr end,0,0,case when abs(jl.accounted_cr)>100000000000000 then 0 else jl.accounted_cr end,0,0,jh.je_header_id||jl.je_line_num||jl.code_combination_id,'1'  " +
                   "from gl_je_headers jh,gl_je_lines jl,GL_CODE_COMBINATIONS c where jh.je_header_id=jl.je_header_id and jl.code_combination_id=c.code_combination_id " +
                   " and jh.actual_flag='A' and jh.status='P' " +
                   " and jh.ledger_id='" + zth + "' and year(jl.effective_date)='" + beginyear + "' and month(jl.effective_date)>=" + beginmonth + " and month(jl.effective_date)<=" + endmonth +
                   " and balancing_segment_value IS NULL and (c." + ls_colum[j] + ">'0')";

             this.ExecuteNoQuery(sql);

            }

        }
        /// <summary>
        /// Item import that codes item types by column name (for example SEGMENT3) and names them
        /// by the 'ZHS' form prompt. It takes item values only from those used in code
        /// combinations, limits opening balances to combinations whose SEGMENT1 is zbh, and numbers
        /// journal rows by document sequence.
        /// </summary>
        private void of_jgwebsr12_hsxm(string endmonth, string beginmonth, string beginyear, string zth, string zbh)
        {
            string sql;
            string kmd_f;
            string kmj_flag_id;
            List<string> ls_f = new List<string>();
            List<string> ls_mc = new List<string>();
  

            // Indexes gl_ledgers on the chart and currency columns that the balance join below
            // matches on.
            sql = "create index i_gl_ledgers on gl_ledgers(chart_of_accounts_id,currency_code)";
            ExecuteNoQuery(sql);

            sql = "create index i_FND_ID_FLEX_SEGMENTS on FND_ID_FLEX_SEGMENTS(FLEX_VALUE_SET_ID,APPLICATION_ID,ID_FLEX_CODE,ID_FLEX_NUM,APPLICATION_COLUMN_NAME)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_FND_ID_FLEX_SEGMENTS_TL on FND_ID_FLEX_SEGMENTS_TL(APPLICATION_ID,ID_FLEX_CODE,ID_FLEX_NUM,APPLICATION_COLUMN_NAME)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_FND_SEGMENT_ATTRIBUTE_TYPES on FND_SEGMENT_ATTRIBUTE_TYPES(application_id,id_flex_code,segment_attribute_type)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_FND_SEGMENT_ATTRIBUTE_VALUES on FND_SEGMENT_ATTRIBUTE_VALUES(application_id,id_flex_code,segment_attribute_type)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_gl_code_combinations on gl_code_combinations(chart_of_accounts_id,code_combination_id)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_FND_FLEX_VALUES_TL on FND_FLEX_VALUES_TL(flex_value_id )";
            this.ExecuteNoQuery(sql);

            sql = "create index i_FND_FLEX_VALUES on FND_FLEX_VALUES(Flex_VALUE_id,FLEX_VALUE_SET_ID )";
            this.ExecuteNoQuery(sql);

            sql = "create index i_FND_FLEX_VALUE_SETS on FND_FLEX_VALUE_SETS(FLEX_VALUE_ID,FLEX_VALUE_SET_ID)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_gl_balances on gl_balances(code_combination_id,currency_code)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_gl_je_lines on gl_je_lines (je_header_id,effective_date,code_combination_id)";
            this.ExecuteNoQuery(sql);

            sql = "create index i_gl_je_headers on gl_je_headers(je_header_id)";
            this.ExecuteNoQuery(sql);

            sql = "select application_id from fnd_application where product_code='GL' and application_short_name='SQLGL'";
            kmd_f =  this.Fetch(sql);

            sql = "select distinct application_column_name from FND_SEGMENT_ATTRIBUTE_VALUES a,FND_SEGMENT_ATTRIBUTE_TYPES b where a.application_id=b.application_id and a.id_flex_code=b.id_flex_code and a.segment_attribute_type=b.segment_attribute_type and a.id_flex_code='GL#' and global_flag='N' AND UNIQUE_FLAG='Y' and attribute_value='Y' AND b.segment_attribute_type='GL_ACCOUNT' and a.application_id ='" + kmd_f + "' and  a.ID_FLEX_NUM in (select chart_of_accounts_id  from gl_ledgers where ledger_id='" + zth + "' )";
            this.kmd = this.Fetch(sql);

            sql = "select flex_value_set_id from FND_ID_FLEX_SEGMENTS where application_column_name='" + this.kmd + "'  and id_flex_code='GL#' and  ID_FLEX_NUM in (select chart_of_accounts_id  from gl_ledgers where ledger_id='" + zth+ "' )";
           kmj_flag_id =  this.Fetch(sql);

            sql = "select FLEX_VALUE_SET_NAME from FND_FLEX_VALUE_SETS where flex_value_set_id=" + kmj_flag_id;
            this.kmj_flag = this.Fetch(sql);

            // Reads only the column name and form prompt. A segment with no prompt gets an empty
            // name, because ToString of a database null gives an empty string.
            sql = "SELECT B.APPLICATION_COLUMN_NAME,T.form_left_prompt from FND_ID_FLEX_SEGMENTS_TL T, FND_ID_FLEX_SEGMENTS B where B.APPLICATION_ID = T.APPLICATION_ID  and B.ID_FLEX_CODE = T.ID_FLEX_CODE and B.ID_FLEX_NUM = T.ID_FLEX_NUM  and B.APPLICATION_COLUMN_NAME = T.APPLICATION_COLUMN_NAME  and T.LANGUAGE = 'ZHS' and b.ID_FLEX_NUM in(select chart_of_accounts_id  from gl_ledgers where ledger_id='" + zth + "' ) and (b.ID_FLEX_CODE='GL#')  and (B.APPLICATION_ID='" + kmd_f + "') AND B.APPLICATION_COLUMN_NAME  not in ('" + this.kmd + "','SEGMENT1')";
            List<string> ls_colum = new List<string>();

 
            DataTable tab_f = this.GetTable(sql);
            foreach (DataRow row in tab_f.Rows)
            {
                ls_colum.Add(row[0].ToString());
                ls_mc.Add(row[1].ToString());
            }
                   
                
            sql = "SELECT count(*) from FND_ID_FLEX_SEGMENTS_TL T, FND_ID_FLEX_SEGMENTS B where B.APPLICATION_ID = T.APPLICATION_ID  and B.ID_FLEX_CODE = T.ID_FLEX_CODE and B.ID_FLEX_NUM = T.ID_FLEX_NUM  and B.APPLICATION_COLUMN_NAME = T.APPLICATION_COLUMN_NAME  and T.LANGUAGE = 'ZHS' and b.ID_FLEX_NUM in(select chart_of_accounts_id  from gl_ledgers where ledger_id='" + zth + "' ) and (b.ID_FLEX_CODE='GL#')  and (B.APPLICATION_ID='" + kmd_f + "') AND B.APPLICATION_COLUMN_NAME  not in ('" + this.kmd + "','SEGMENT1')";
           
            // The loops below index ls_colum and ls_mc up to this count, so it must match the rows
            // read above. int.Parse throws on non-numeric text.
            int fz = int.Parse(this.Fetch(sql));

            //核算项目类别
            for (int i = 0; i < fz; i++)
            {
                // Item types here are coded by the column name itself. For the same segment, this
                // method's hsxmlxbh therefore differs from the "SEGMENTS"-number codes written by
                // of_jgwebsr12_cwkmkfjc.
                sql = "insert into c_hsxm_lx(dwid,ndid,hsxmlxbh,hsxmlxmc)select 1,1,'" + ls_colum[i] + "','" + ls_mc[i] + "'";
                ExecuteNoQuery(sql);
            }

            //核算项目
            for (int i = 0; i < fz; i++)
            {
                // Takes only values that occur in gl_code_combinations and are longer than one
                // character, each paired with its 'ZHS' description cut to 30 characters.
                sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc)select distinct 1,1,'" + ls_colum[i] + "'," +
                   "b." + ls_colum[i] + ", left(A.DESCRIPTION,30) " +
                   "from gl_code_combinations b,FND_FLEX_VALUES_TL A,FND_ID_FLEX_SEGMENTS D, FND_FLEX_VALUES C,gl_ledgers f where " +
                   "b." + ls_colum[i] + "=c.FLEX_VALUE AND C.FLEX_VALUE_SET_ID=D.FLEX_VALUE_SET_ID " +
                   " and A.FLEX_VALUE_ID=C.FLEX_VALUE_ID  and D.application_column_name='" + ls_colum[i] + "' and d.id_flex_code='GL#' and a.language='ZHS' and d.id_flex_num=f.chart_of_accounts_id and f.ledger_id='" + zth + "'  and len(b." + ls_colum[i] + ")>1";
                ExecuteNoQuery(sql);

                // Adds the value '0' separately. Together with the previous insert this covers '0'
                // and every value of two or more characters; other one-character values are not
                // listed.
                sql = "insert into c_hsxm_zdb(dwid,ndid,hsxmlxbh,hsxmbh,hsxmmc)select distinct 1,1,'" + ls_colum[i] + "'," +
                  "b." + ls_colum[i] + ", left(A.DESCRIPTION,30) " +
                  "from gl_code_combinations b,FND_FLEX_VALUES_TL A,FND_ID_FLEX_SEGMENTS D, FND_FLEX_VALUES C,gl_ledgers f where " +
                  "b." + ls_colum[i] + "=c.FLEX_VALUE AND C.FLEX_VALUE_SET_ID=D.FLEX_VALUE_SET_ID " +
                  " and A.FLEX_VALUE_ID=C.FLEX_VALUE_ID  and D.application_column_name='" + ls_colum[i] + "' and d.id_flex_code='GL#' and a.language='ZHS' and d.id_flex_num=f.chart_of_accounts_id and f.ledger_id='" + zth + "'   and a.language='ZHS' and b." + ls_colum[i] + "='0'";
                ExecuteNoQuery(sql);

            }
            

            //科目核算项目初始化
            for (int i = 0; i < fz; i++)
            {

                    // Opening balance per account value and segment value for period
                    // beginyear/beginmonth, limited to combinations whose SEGMENT1 is zbh and
                    // whose segment value is not '0'. The sum is dr minus cr for every account
                    // type.
                    sql = "insert into c_hsxm_zz(dwid,ndid,kmbh,hsxmlxbh,hsxmbh,jdfx,ws_qcs,ws_qcs_sl)" +
                          "select 1,1,b." + this.kmd + " ,'" + ls_colum[i] + "',b." + ls_colum[i] + ",'',sum(begin_balance_dr-begin_balance_cr),0 " +
                          "from gl_balances gb,gl_code_combinations b,gl_ledgers c where gb.ledger_id=c.ledger_id and c.ledger_id='" + zth + "' and b.segment1='" + zbh + "' "+
                          "and gb.code_combination_id=b.code_combination_id and b.chart_of_accounts_id=c.chart_of_accounts_id and b.detail_posting_allowed_flag='Y' and period_year='" + beginyear + "' and " +
                          "gb.currency_code=c.currency_code and gb.period_num= '" + beginmonth + "'  AND b." + ls_colum[i] + "<>'0' group by b." + this.kmd + ",b." + ls_colum[i];
                ExecuteNoQuery(sql);

            }  

 
            //凭证录入
            for (int j = 0; j < fz; j++)
            {
                    // The voucher number is the header's doc_sequence_value, or je_header_id when
                    // that is null. Unlike of_jgwebsr12_cwkmkfjc, lines are not filtered by status
                    // or actual_flag, amounts are not capped, and the segment test is <> '0'.
                    sql = "insert into t_hsmx(dwid,ndid,kjyear,kjmonth,pzbh,pzzl,bh,sm,kmbh,hsxmlxbh,hsxmbh,jffse,jffse_f,jfsl,dffse,dfsl,dffse_f,hsxmxh,other1)" +
                       "select 1,1,year(jl.effective_date),month(jl.effective_date)," +
                       "case  when jh.doc_sequence_value is null then jh.je_header_id else jh.doc_sequence_value end," +
                       "'记账',jl.je_line_num,jl.description,c." + this.kmd + ",'" + ls_colum[j] + "',c." + ls_colum[j] + ",jl.accounted_dr,0,0,jl.accounted_cr,0,0,jh.je_header_id||jl.je_line_num||jl.code_combination_id,'1' " +
                       "from gl_je_headers jh,gl_je_lines jl,GL_CODE_COMBINATIONS c where jh.je_header_id=jl.je_header_id and " +
                       "jl.code_combination_id=c.code_combination_id and jh.ledger_id='" + zth + "' and year(jl.effective_date)='" + beginyear + "' and month(jl.effective_date)>=" + beginmonth + " and month(jl.effective_date)<=" + endmonth + " and balancing_segment_value IS NULL AND c." + ls_colum[j] + "<>'0'";
                ExecuteNoQuery(sql);

 }

 }
      
        
    }
}
