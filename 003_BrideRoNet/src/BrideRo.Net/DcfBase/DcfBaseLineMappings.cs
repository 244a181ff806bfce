/*
 * Fixed lookup table that ties row numbers of a DCF base data sheet to line names, section codes
 * and account-code prefixes from a subject balance table. Each entry is built by one of two Line
 * helpers, which derive the category text from the section code. Find scans the table by row
 * number. The list is created once in a static readonly field and is exposed only as a read-only
 * list. Rows whose value is a formula carry no prefixes and are flagged with IsFormula.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrideRo.Net.DcfBase;

/// <summary>科目余额表代码前缀 → DCF 基础数据表行。</summary>
public static class DcfBaseLineMappings
{
    /// <summary>
    /// Entries run in ascending row order in four blocks: BS_A, BS_L, BS_E and then IS. There are
    /// gaps between the blocks; for example, rows 29, 51, 67, 78 and 91 to 96 have no entry. Every
    /// LineId is R followed by its row number, and no row number appears twice, so Find has at most
    /// one match. Prefixes can repeat across rows: 1531 and 1541 appear under both R26 and R34, and
    /// 2011 and 2203 under both R56 and R57. A prefix alone therefore does not pick out one row.
    /// </summary>
    public static readonly IReadOnlyList<DcfBaseLineMapping> Lines = new List<DcfBaseLineMapping>
    {
        Line("R15", 15, "货币资金", "BS_A", "1001", "1002", "1012"),
        Line("R16", 16, "以公允价值计量且其变动计入当期损益的金融资产", "BS_A", "1101", "110101", "110102", "110103", "110104", "110199"),
        Line("R17", 17, "衍生金融资产", "BS_A", "1102"),
        Line("R18", 18, "应收票据及应收账款", "BS_A", "1121", "1122"),
        Line("R19", 19, "预付款项", "BS_A", "1123", "1124", "1151", "1153", "1201", "1301"),
        Line("R20", 20, "应收利息", "BS_A", "1131"),
        Line("R21", 21, "应收股利", "BS_A", "1132"),
        Line("R22", 22, "其他应收款", "BS_A", "1221", "1161", "1162", "1191", "1231", "1281", "1291"),
        Line("R23", 23, "存货", "BS_A", "1401", "1402", "1403", "1404", "1405", "1406", "1407", "1408", "1409", "1410",
            "1411", "1412", "1413", "1421", "1471", "5001", "5101"),
        Line("R24", 24, "合同资产", "BS_A", "1461", "1462"),
        Line("R25", 25, "持有待售资产", "BS_A", "1481"),
        Line("R26", 26, "一年内到期的非流动资产", "BS_A", "1531", "1541"),
        Line("R27", 27, "其他流动资产", "BS_A", "1469", "1551", "1581", "1591"),
        Line("R28", 28, "流动资产合计", "BS_A", Array.Empty<string>(), isFormula: true),
        Line("R30", 30, "可供出售金融资产", "BS_A", "150101", "150102", "150103", "150199", "1502"),
        Line("R31", 31, "持有至到期投资", "BS_A", "1501"),
        Line("R32", 32, "债权投资", "BS_A", "1503", "1513"),
        Line("R33", 33, "其他债权投资", "BS_A", "1504"),
        Line("R34", 34, "长期应收款", "BS_A", "1531", "1541"),
        Line("R35", 35, "长期股权投资", "BS_A", "1511", "1512"),
        Line("R36", 36, "其他权益工具投资", "BS_A", "1507", "152199"),
        Line("R37", 37, "其他非流动金融资产", "BS_A", "1522", "1523", "1524", "1525", "1526", "1527", "1528", "1529"),
        Line("R38", 38, "投资性房地产", "BS_A", "152101", "152102", "152111", "152201", "152202"),
        Line("R39", 39, "固定资产", "BS_A", "1601", "1602", "1603"),
        Line("R40", 40, "在建工程", "BS_A", "1604", "160401", "160402"),
        Line("R41", 41, "生产性生物资产", "BS_A", "1621"),
        Line("R42", 42, "油气资产", "BS_A", "1631"),
        Line("R43", 43, "无形资产", "BS_A", "1701", "170101", "170102", "170103", "170104", "170105", "170106", "170199", "1702", "1703"),
        Line("R44", 44, "开发支出", "BS_A", "1711"),
        Line("R45", 45, "商誉", "BS_A", "1712"),
        Line("R46", 46, "长期待摊费用", "BS_A", "1801", "1811"),
        Line("R47", 47, "递延所得税资产", "BS_A", "1812", "1911"),
        Line("R48", 48, "其他非流动资产", "BS_A", "1661", "1671", "1681", "1901", "1991"),
        Line("R49", 49, "非流动资产合计", "BS_A", Array.Empty<string>(), isFormula: true),
        Line("R50", 50, "资产总计", "BS_A", Array.Empty<string>(), isFormula: true),

        Line("R52", 52, "短期借款", "BS_L", "2001"),
        Line("R53", 53, "以公允价值计量且其变动计入当期损益的金融负债", "BS_L", "2101"),
        Line("R54", 54, "衍生金融负债", "BS_L", "2102", "2121"),
        Line("R55", 55, "应付票据及应付账款", "BS_L", "2201", "2202"),
        Line("R56", 56, "预收款项", "BS_L", "2203", "2011"),
        Line("R57", 57, "合同负债", "BS_L", "2011", "2203", "2204"),
        Line("R58", 58, "应付职工薪酬", "BS_L", "2211"),
        Line("R59", 59, "应交税费", "BS_L", "2221"),
        Line("R60", 60, "应付利息", "BS_L", "2231"),
        Line("R61", 61, "应付股利", "BS_L", "2232"),
        Line("R62", 62, "其他应付款", "BS_L", "2241"),
        Line("R63", 63, "持有待售负债", "BS_L", "2271", "2281", "2291"),
        Line("R64", 64, "一年内到期的非流动负债", "BS_L", "2311"),
        Line("R65", 65, "其他流动负债", "BS_L", "2401", "2411"),
        Line("R66", 66, "流动负债合计", "BS_L", Array.Empty<string>(), isFormula: true),
        Line("R68", 68, "长期借款", "BS_L", "2501"),
        Line("R69", 69, "应付债券", "BS_L", "2502"),
        Line("R70", 70, "长期应付款", "BS_L", "2701", "2702", "2711"),
        Line("R71", 71, "长期应付职工薪酬", "BS_L", Array.Empty<string>()),
        Line("R72", 72, "预计负债", "BS_L", "2811"),
        Line("R73", 73, "递延收益", "BS_L", Array.Empty<string>()),
        Line("R74", 74, "递延所得税负债", "BS_L", "2901"),
        Line("R75", 75, "其他非流动负债", "BS_L", "2911"),
        Line("R76", 76, "非流动负债合计", "BS_L", Array.Empty<string>(), isFormula: true),
        Line("R77", 77, "负债合计", "BS_L", Array.Empty<string>(), isFormula: true),

        Line("R79", 79, "实收资本", "BS_E", "4001"),
        Line("R80", 80, "其他权益工具", "BS_E", Array.Empty<string>()),
        Line("R81", 81, "资本公积", "BS_E", "4002"),
        Line("R82", 82, "减：库存股", "BS_E", "4201"),
        Line("R83", 83, "其他综合收益", "BS_E", "4003"),
        Line("R84", 84, "盈余公积", "BS_E", "4101"),
        Line("R85", 85, "一般风险准备", "BS_E", Array.Empty<string>()),
        Line("R86", 86, "未分配利润", "BS_E", "4103", "4104"),
        Line("R87", 87, "归属于母公司所有者权益合计", "BS_E", Array.Empty<string>(), isFormula: true),
        Line("R88", 88, "少数股东权益", "BS_E", Array.Empty<string>()),
        Line("R89", 89, "所有者权益合计", "BS_E", Array.Empty<string>(), isFormula: true),
        Line("R90", 90, "负债和所有者权益总计", "BS_E", Array.Empty<string>(), isFormula: true),

        Line("R97", 97, "一、营业收入", "IS", "6001", "6051"),
        Line("R98", 98, "减：营业成本", "IS", "6401", "6402"),
        Line("R99", 99, "税金及附加", "IS", "6403", "6405"),
        Line("R100", 100, "销售费用", "IS", "6601"),
        Line("R101", 101, "管理费用", "IS", "6602"),
        Line("R102", 102, "研发费用", "IS", "6604"),
        Line("R103", 103, "财务费用", "IS", "6603"),
        Line("R104", 104, "其中：利息费用", "IS", "660301"),
        Line("R105", 105, "利息收入", "IS", "660302"),
        Line("R106", 106, "资产减值损失", "IS", "6701"),
        Line("R107", 107, "信用减值损失", "IS", "6702"),
        Line("R108", 108, "加：其他收益", "IS", "6117"),
        Line("R109", 109, "加：投资收益（损失）", "IS", "6111"),
        Line("R110", 110, "加：净敞口套期收益", "IS"),
        Line("R111", 111, "加：公允价值变动收益", "IS", "6101"),
        Line("R112", 112, "加：资产处置收益", "IS", "6115"),
        Line("R113", 113, "二、营业利润（亏损）", "IS", Array.Empty<string>(), isFormula: true),
        Line("R114", 114, "加：营业外收入", "IS", "6301"),
        Line("R115", 115, "减：营业外支出", "IS", "6711"),
        Line("R116", 116, "三、利润总额（亏损）", "IS", Array.Empty<string>(), isFormula: true),
        Line("R117", 117, "减：所得税费用", "IS", "6801"),
        Line("R118", 118, "四、净利润（净亏损）", "IS", Array.Empty<string>(), isFormula: true),
        Line("R119", 119, "(一)持续经营净利润", "IS", Array.Empty<string>(), isFormula: true),
        Line("R120", 120, "(二)终止经营净利润", "IS"),
        Line("R121", 121, "归属于母公司所有者的净利润", "IS", Array.Empty<string>(), isFormula: true),
        Line("R122", 122, "少数股东损益", "IS"),
    };

    /// <summary>
    /// Shorthand for ordinary rows, where the params array lets prefixes be listed inline. A call
    /// with no prefixes, as for R110, R120 and R122, gets an empty array and IsFormula false.
    /// Passing Array.Empty&lt;string&gt;() without isFormula, as for R71 and R73, also binds here
    /// and gives a non-formula row with no prefixes.
    /// </summary>
    private static DcfBaseLineMapping Line(
        string lineId, int row, string name, string section,
        params string[] prefixes)
        => Line(lineId, row, name, section, prefixes, isFormula: false);

    /// <summary>
    /// Full form, used directly by formula rows, which pass Array.Empty&lt;string&gt;() with
    /// isFormula true; examples are R28, R49 and R50.
    /// </summary>
    private static DcfBaseLineMapping Line(
        string lineId, int row, string name, string section,
        string[] prefixes, bool isFormula)
    {
        // Ordinal prefix test on the section code. BS_A, BS_L and BS_E all start with BS and map
        // to 资产负债表, while IS, or any other code, maps to 利润表. For example, R52 with section BS_L
        // gets 资产负债表, and R97 with IS gets 利润表.
        var category = section.StartsWith("BS", StringComparison.Ordinal)
            ? "资产负债表"
            : "利润表";
        return new DcfBaseLineMapping
        {
            LineId = lineId,
            Row = row,
            LineName = name,
            Section = section,
            Category = category,
            IsFormula = isFormula,
            AccountPrefixes = prefixes,
        };
    }

    /// <summary>
    /// Linear scan of Lines by Row that returns the first match, or null for a row with no entry.
    /// For example, Find(39) yields the R39 entry with prefixes 1601, 1602 and 1603, while Find(29)
    /// yields null.
    /// </summary>
    public static DcfBaseLineMapping? Find(int row)
        => Lines.FirstOrDefault(m => m.Row == row);
}
