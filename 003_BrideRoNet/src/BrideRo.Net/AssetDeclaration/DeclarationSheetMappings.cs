/*
 * Holds a fixed table that links each worksheet, named by sheet, to a topic label, a set of
 * account code prefixes and the row and column positions of that sheet's data. The table is one
 * static list, built once by its initializer and then read through the IReadOnlyList interface.
 * Entries follow the sheet numbering in their names, running through the 3-, 4-, 5- and 6- groups.
 * Each entry sets only the positions it needs. Optional settings are a second book value column,
 * an original value column, a depreciation area with its row label, auxiliary detail, and voucher
 * date and content columns. Entries that omit them keep the mapping type's defaults.
 */
using BrideRo.Net;

namespace BrideRo.Net.AssetDeclaration;

/// <summary>
/// The field initializer below runs before the field is first read, so callers never see a partly
/// built table. Every entry with HasDepreciationArea also sets OriginalValueCol and a
/// DepreciationRowLabel of either 扣减累计折旧余额 or 扣减累计摊销余额. Where such an entry also sets
/// BookValueSubCol, BookValueCol equals OriginalValueCol and BookValueSubCol is the next column,
/// e.g. 9, 9 and 10 for 4-8-1. Where it does not, BookValueCol lies past OriginalValueCol, e.g. 4
/// and 6 for 3-11-8.
/// </summary>
public static class DeclarationSheetMappings
{
    /// <summary>
    /// Several account prefixes belong to more than one entry: 1531 and 1541 to 3-14 and 4-3, 2203
    /// and 2011 to 5-6 and 5-7, 1406 to 3-11-5 and 3-11-7, 1407 to 3-11-6 and 3-11-7, 1411 to
    /// 3-11-3 and 3-11-8, 1606 to 4-10 and 4-11, and 1901 to 4-19 and 4-20. Others nest: a code
    /// beginning 110101 also begins with 1101, so it matches both 3-2-1 and 4-1-1, and 150101
    /// likewise begins with 1501 from 4-2. The 3- entries with voucher columns put the date at 4
    /// and the content at 3, while the 5- entries swap them to 3 and 4.
    /// </summary>
    public static readonly IReadOnlyList<DeclarationSheetMapping> DetailSheets = new List<DeclarationSheetMapping>
    {
        new() { SheetName = "3-1-1现金", TopicName = "现金", AccountPrefixes = new[] { "1001" }, DataStartRow = 7, BookValueCol = 6, SubjectNameCol = 2 },
        new() { SheetName = "3-1-2银行存款", TopicName = "银行存款", AccountPrefixes = new[] { "1002" }, DataStartRow = 7, BookValueCol = 7, SubjectNameCol = 2 },
        new() { SheetName = "3-1-3其他货币资金", TopicName = "其他货币资金", AccountPrefixes = new[] { "1012", "1021", "1031", "1015", "1011", "1010" }, DataStartRow = 7, BookValueCol = 7, SubjectNameCol = 2 },
        new() { SheetName = "3-2-1交易性-股票", TopicName = "交易性-股票", AccountPrefixes = new[] { "110101" }, DataStartRow = 7, BookValueCol = 7, SubjectNameCol = 2 },
        new() { SheetName = "3-2-2交易性-债券", TopicName = "交易性-债券", AccountPrefixes = new[] { "110102" }, DataStartRow = 7, BookValueCol = 8, SubjectNameCol = 2 },
        new() { SheetName = "3-2-3交易性-基金", TopicName = "交易性-基金", AccountPrefixes = new[] { "110103" }, DataStartRow = 7, BookValueCol = 7, SubjectNameCol = 2 },
        new() { SheetName = "3-2-4交易性-其他", TopicName = "交易性-其他", AccountPrefixes = new[] { "110104", "110199" }, DataStartRow = 7, BookValueCol = 7, SubjectNameCol = 2 },
        new() { SheetName = "3-3衍生金融资产", TopicName = "衍生金融资产", AccountPrefixes = new[] { "1102" }, DataStartRow = 7, BookValueCol = 8, SubjectNameCol = 2 },
        new() { SheetName = "3-4应收票据", TopicName = "应收票据", AccountPrefixes = new[] { "1121" }, DataStartRow = 7, BookValueCol = 6, SubjectNameCol = 2, HasAuxDetail = true },
        new() { SheetName = "3-5应收账款", TopicName = "应收账款", AccountPrefixes = new[] { "1122" }, DataStartRow = 7, BookValueCol = 6, SubjectNameCol = 2, HasAuxDetail = true, VoucherDateCol = 4, VoucherContentCol = 3 },
        new() { SheetName = "3-6应收款项融资", TopicName = "应收款项融资", AccountPrefixes = new[] { "1123" }, DataStartRow = 7, BookValueCol = 7, SubjectNameCol = 2, HasAuxDetail = true },
        new() { SheetName = "3-7预付账款", TopicName = "预付账款", AccountPrefixes = new[] { "1124", "1153", "1201", "1301" }, DataStartRow = 7, BookValueCol = 6, SubjectNameCol = 2, HasAuxDetail = true, VoucherDateCol = 4, VoucherContentCol = 3 },
        new() { SheetName = "3-8应收利息", TopicName = "应收利息", AccountPrefixes = new[] { "1131" }, DataStartRow = 7, BookValueCol = 7, SubjectNameCol = 2, HasAuxDetail = true },
        new() { SheetName = "3-9应收股利", TopicName = "应收股利", AccountPrefixes = new[] { "1132" }, DataStartRow = 7, BookValueCol = 5, SubjectNameCol = 2, HasAuxDetail = true },
        new() { SheetName = "3-10其他应收款", TopicName = "其他应收款", AccountPrefixes = new[] { "1221", "1161", "1162", "1191", "1231", "1281", "1291" }, DataStartRow = 7, BookValueCol = 6, SubjectNameCol = 2, HasAuxDetail = true, VoucherDateCol = 4, VoucherContentCol = 3 },

        new() { SheetName = "3-11-1材料采购（在途物资）", TopicName = "材料采购", AccountPrefixes = new[] { "1401" }, DataStartRow = 8, BookValueCol = 4, BookValueSubCol = 7, SubjectNameCol = 2 },
        new() { SheetName = "3-11-2原材料", TopicName = "原材料", AccountPrefixes = new[] { "1403" }, DataStartRow = 8, BookValueCol = 5, BookValueSubCol = 7, SubjectNameCol = 2 },
        new() { SheetName = "3-11-3在库周转材料", TopicName = "在库周转材料", AccountPrefixes = new[] { "1411", "1412", "1413", "1421" }, DataStartRow = 8, BookValueCol = 5, BookValueSubCol = 7, SubjectNameCol = 2 },
        new() { SheetName = "3-11-4委托加工物资", TopicName = "委托加工物资", AccountPrefixes = new[] { "1408" }, DataStartRow = 8, BookValueCol = 5, BookValueSubCol = 7, SubjectNameCol = 2 },
        new() { SheetName = "3-11-5产成品（库存商品）", TopicName = "产成品", AccountPrefixes = new[] { "1405", "1406", "1410" }, DataStartRow = 8, BookValueCol = 5, BookValueSubCol = 8, SubjectNameCol = 2 },
        new() { SheetName = "3-11-6在产品（自制半成品）", TopicName = "在产品(自制半成品)", AccountPrefixes = new[] { "1407", "1409" }, DataStartRow = 8, BookValueCol = 4, BookValueSubCol = 6, SubjectNameCol = 2 },
        new() { SheetName = "3-11-7发出商品", TopicName = "发出商品", AccountPrefixes = new[] { "1406", "1407" }, DataStartRow = 8, BookValueCol = 5, BookValueSubCol = 7, SubjectNameCol = 2 },
        new() { SheetName = "3-11-8在用周转材料", TopicName = "在用周转材料", AccountPrefixes = new[] { "1411" }, DataStartRow = 8, OriginalValueCol = 4, BookValueCol = 6, HasDepreciationArea = true, DepreciationRowLabel = "扣减累计摊销余额", SubjectNameCol = 2 },

        new() { SheetName = "3-12合同资产", TopicName = "合同资产", AccountPrefixes = new[] { "1461", "1471" }, DataStartRow = 7, BookValueCol = 6, SubjectNameCol = 2, HasAuxDetail = true, VoucherDateCol = 4, VoucherContentCol = 3 },
        new() { SheetName = "3-13持有待售资产", TopicName = "持有待售资产", AccountPrefixes = new[] { "1481" }, DataStartRow = 7, BookValueCol = 6, SubjectNameCol = 2 },
        new() { SheetName = "3-14一年到期非流动资产", TopicName = "一年内到期的非流动资产", AccountPrefixes = new[] { "1531", "1541" }, DataStartRow = 7, BookValueCol = 5, SubjectNameCol = 2 },
        new() { SheetName = "3-15其他流动资产", TopicName = "其他流动资产", AccountPrefixes = new[] { "1503", "1551", "1581", "1591" }, DataStartRow = 7, BookValueCol = 6, SubjectNameCol = 2 },

        new() { SheetName = "4-1-1可出售-股票", TopicName = "可供出售金融资产-股票", AccountPrefixes = new[] { "150101", "1101" }, DataStartRow = 7, BookValueCol = 8, SubjectNameCol = 2 },
        new() { SheetName = "4-1-2可出售-债券", TopicName = "可供出售金融资产-债券", AccountPrefixes = new[] { "150102" }, DataStartRow = 7, BookValueCol = 8, SubjectNameCol = 2 },
        new() { SheetName = "4-1-3可出售-其他", TopicName = "可供出售金融资产-其他", AccountPrefixes = new[] { "150103", "150199" }, DataStartRow = 7, BookValueCol = 8, SubjectNameCol = 2 },
        new() { SheetName = "4-2持有至到期投资", TopicName = "持有至到期投资", AccountPrefixes = new[] { "1501" }, DataStartRow = 7, BookValueCol = 8, SubjectNameCol = 2 },
        new() { SheetName = "4-3长期应收", TopicName = "长期应收款", AccountPrefixes = new[] { "1531", "1541" }, DataStartRow = 7, BookValueCol = 5, SubjectNameCol = 2, HasAuxDetail = true },
        new() { SheetName = "4-4股权投资", TopicName = "长期股权投资", AccountPrefixes = new[] { "1511", "1512" }, DataStartRow = 7, BookValueCol = 7, SubjectNameCol = 2 },
        new() { SheetName = "4-5其他权益工具投资", TopicName = "其他权益工具投资", AccountPrefixes = new[] { "1507", "152199" }, DataStartRow = 7, BookValueCol = 8, SubjectNameCol = 2 },
        new() { SheetName = "4-6其他非流动金融资产", TopicName = "其他非流动金融资产", AccountPrefixes = new[] { "1522", "1523", "1524", "1525", "1526", "1527", "1528", "1529" }, DataStartRow = 7, BookValueCol = 4, SubjectNameCol = 2 },

        new() { SheetName = "4-7-1投资性房地产", TopicName = "投资性房地产-房屋(成本)", AccountPrefixes = new[] { "152101", "152111" }, DataStartRow = 9, OriginalValueCol = 10, BookValueCol = 10, BookValueSubCol = 11, HasDepreciationArea = true, DepreciationRowLabel = "扣减累计折旧余额", SubjectNameCol = 3 },
        new() { SheetName = "4-7-2投资性房地产", TopicName = "投资性房地产-房屋(公允)", AccountPrefixes = new[] { "152102" }, DataStartRow = 9, BookValueCol = 11, SubjectNameCol = 3 },
        new() { SheetName = "4-7-3投资性地产", TopicName = "投资性房地产-土地(成本)", AccountPrefixes = new[] { "152201" }, DataStartRow = 9, OriginalValueCol = 12, BookValueCol = 13, SubjectNameCol = 3 },
        new() { SheetName = "4-7-4投资性地产", TopicName = "投资性房地产-土地(公允)", AccountPrefixes = new[] { "152202" }, DataStartRow = 9, OriginalValueCol = 12, BookValueCol = 13, SubjectNameCol = 3 },

        new() { SheetName = "4-8-1房屋建筑物", TopicName = "固定资产-房屋建筑物", AccountPrefixes = new[] { "160101", "1601" }, DataStartRow = 8, OriginalValueCol = 9, BookValueCol = 9, BookValueSubCol = 10, HasDepreciationArea = true, DepreciationRowLabel = "扣减累计折旧余额", SubjectNameCol = 3 },
        new() { SheetName = "4-8-2构筑物", TopicName = "固定资产-构筑物", AccountPrefixes = new[] { "160102" }, DataStartRow = 8, OriginalValueCol = 9, BookValueCol = 9, BookValueSubCol = 10, HasDepreciationArea = true, DepreciationRowLabel = "扣减累计折旧余额", SubjectNameCol = 2 },
        new() { SheetName = "4-8-3管道沟槽", TopicName = "固定资产-管道沟槽", AccountPrefixes = new[] { "160103" }, DataStartRow = 8, OriginalValueCol = 9, BookValueCol = 9, BookValueSubCol = 10, HasDepreciationArea = true, DepreciationRowLabel = "扣减累计折旧余额", SubjectNameCol = 2 },
        new() { SheetName = "4-8-4机器设备", TopicName = "固定资产-机器设备", AccountPrefixes = new[] { "160104" }, DataStartRow = 8, OriginalValueCol = 10, BookValueCol = 10, BookValueSubCol = 11, HasDepreciationArea = true, DepreciationRowLabel = "扣减累计折旧余额", SubjectNameCol = 3 },
        new() { SheetName = "4-8-5车辆", TopicName = "固定资产-车辆", AccountPrefixes = new[] { "160105" }, DataStartRow = 8, OriginalValueCol = 10, BookValueCol = 10, BookValueSubCol = 11, HasDepreciationArea = true, DepreciationRowLabel = "扣减累计折旧余额", SubjectNameCol = 2 },
        new() { SheetName = "4-8-6电子设备", TopicName = "固定资产-电子设备", AccountPrefixes = new[] { "160106" }, DataStartRow = 8, OriginalValueCol = 10, BookValueCol = 10, BookValueSubCol = 11, HasDepreciationArea = true, DepreciationRowLabel = "扣减累计折旧余额", SubjectNameCol = 2 },
        new() { SheetName = "4-8-7土地", TopicName = "固定资产-土地", AccountPrefixes = new[] { "160107", "160108" }, DataStartRow = 7, OriginalValueCol = 11, BookValueCol = 12, SubjectNameCol = 2 },

        new() { SheetName = "4-9-1在建（土建）", TopicName = "在建工程-土建", AccountPrefixes = new[] { "160401", "1604" }, DataStartRow = 7, BookValueCol = 9, SubjectNameCol = 2 },
        new() { SheetName = "4-9-2在建（设备）", TopicName = "在建工程-设备", AccountPrefixes = new[] { "160402" }, DataStartRow = 8, BookValueCol = 8, BookValueSubCol = 11, SubjectNameCol = 2 },
        new() { SheetName = "4-10工程物资", TopicName = "工程物资", AccountPrefixes = new[] { "1605", "1606" }, DataStartRow = 8, BookValueCol = 5, BookValueSubCol = 7, SubjectNameCol = 2 },
        new() { SheetName = "4-11固定资产清理", TopicName = "固定资产清理", AccountPrefixes = new[] { "1606", "1607", "1609" }, DataStartRow = 7, BookValueCol = 4, SubjectNameCol = 2 },
        new() { SheetName = "4-12生产性生物资产", TopicName = "生产性生物资产", AccountPrefixes = new[] { "1621" }, DataStartRow = 8, OriginalValueCol = 7, BookValueCol = 7, BookValueSubCol = 8, HasDepreciationArea = true, DepreciationRowLabel = "扣减累计折旧余额", SubjectNameCol = 2 },
        new() { SheetName = "4-13油气资产", TopicName = "油气资产", AccountPrefixes = new[] { "1631" }, DataStartRow = 8, OriginalValueCol = 8, BookValueCol = 8, BookValueSubCol = 9, HasDepreciationArea = true, DepreciationRowLabel = "扣减累计折旧余额", SubjectNameCol = 2 },
        new() { SheetName = "4-14使用权资产", TopicName = "使用权资产", AccountPrefixes = new[] { "1661", "1671", "1681" }, DataStartRow = 7, OriginalValueCol = 6, BookValueCol = 7, HasDepreciationArea = true, DepreciationRowLabel = "扣减累计折旧余额", SubjectNameCol = 2 },

        new() { SheetName = "4-15-1无形-土地", TopicName = "无形资产-土地使用权", AccountPrefixes = new[] { "170101" }, DataStartRow = 7, OriginalValueCol = 11, BookValueCol = 12, HasDepreciationArea = true, DepreciationRowLabel = "扣减累计摊销余额", SubjectNameCol = 2 },
        new() { SheetName = "4-15-2无形-矿业权", TopicName = "无形资产-矿业权", AccountPrefixes = new[] { "170102" }, DataStartRow = 7, OriginalValueCol = 9, BookValueCol = 10, HasDepreciationArea = true, DepreciationRowLabel = "扣减累计摊销余额", SubjectNameCol = 2 },
        new() { SheetName = "4-15-3无形-其他", TopicName = "无形资产-其他", AccountPrefixes = new[] { "170103", "170104", "170105", "170106", "170199" }, DataStartRow = 7, OriginalValueCol = 5, BookValueCol = 6, HasDepreciationArea = true, DepreciationRowLabel = "扣减累计摊销余额", SubjectNameCol = 2 },

        new() { SheetName = "4-16开发支出", TopicName = "开发支出", AccountPrefixes = new[] { "1711" }, DataStartRow = 7, BookValueCol = 4, SubjectNameCol = 2 },
        new() { SheetName = "4-17商誉", TopicName = "商誉", AccountPrefixes = new[] { "1712" }, DataStartRow = 7, BookValueCol = 4, SubjectNameCol = 2 },
        new() { SheetName = "4-18长期待摊费用", TopicName = "长期待摊费用", AccountPrefixes = new[] { "1801", "1811" }, DataStartRow = 7, OriginalValueCol = 4, BookValueCol = 6, HasDepreciationArea = true, DepreciationRowLabel = "扣减累计摊销余额", SubjectNameCol = 2 },
        new() { SheetName = "4-19递延所得税资产", TopicName = "递延所得税资产", AccountPrefixes = new[] { "1812", "1901", "1911" }, DataStartRow = 7, BookValueCol = 4, SubjectNameCol = 2 },
        new() { SheetName = "4-20其他非流动资产", TopicName = "其他非流动资产", AccountPrefixes = new[] { "1901", "1991" }, DataStartRow = 7, BookValueCol = 4, SubjectNameCol = 2 },

        new() { SheetName = "5-1短期借款", TopicName = "短期借款", AccountPrefixes = new[] { "2001" }, DataStartRow = 7, BookValueCol = 8, SubjectNameCol = 2, HasAuxDetail = true },
        new() { SheetName = "5-2交易性金融负债", TopicName = "交易性金融负债", AccountPrefixes = new[] { "2101" }, DataStartRow = 7, BookValueCol = 5, SubjectNameCol = 2 },
        new() { SheetName = "5-3衍生金融负债", TopicName = "衍生金融负债", AccountPrefixes = new[] { "2102", "2121" }, DataStartRow = 7, BookValueCol = 6, SubjectNameCol = 2 },
        new() { SheetName = "5-4应付票据", TopicName = "应付票据", AccountPrefixes = new[] { "2201" }, DataStartRow = 7, BookValueCol = 6, SubjectNameCol = 2, HasAuxDetail = true },
        new() { SheetName = "5-5应付账款", TopicName = "应付账款", AccountPrefixes = new[] { "2202" }, DataStartRow = 7, BookValueCol = 5, SubjectNameCol = 2, HasAuxDetail = true, VoucherDateCol = 3, VoucherContentCol = 4 },
        new() { SheetName = "5-6预收账款", TopicName = "预收账款", AccountPrefixes = new[] { "2203", "2011" }, DataStartRow = 7, BookValueCol = 5, SubjectNameCol = 2, HasAuxDetail = true, VoucherDateCol = 3, VoucherContentCol = 4 },
        new() { SheetName = "5-7合同负债", TopicName = "合同负债", AccountPrefixes = new[] { "2203", "2011" }, DataStartRow = 7, BookValueCol = 5, SubjectNameCol = 2, HasAuxDetail = true, VoucherDateCol = 3, VoucherContentCol = 4 },
        new() { SheetName = "5-8职工薪酬", TopicName = "应付职工薪酬", AccountPrefixes = new[] { "2211" }, DataStartRow = 7, BookValueCol = 4, SubjectNameCol = 2 },
        new() { SheetName = "5-9应交税费", TopicName = "应交税费", AccountPrefixes = new[] { "2221" }, DataStartRow = 7, BookValueCol = 5, SubjectNameCol = 2, HasAuxDetail = true },
        new() { SheetName = "5-10应付利息", TopicName = "应付利息", AccountPrefixes = new[] { "2231" }, DataStartRow = 7, BookValueCol = 7, SubjectNameCol = 2 },
        new() { SheetName = "5-11应付股利（利润）", TopicName = "应付股利(利润)", AccountPrefixes = new[] { "2232" }, DataStartRow = 7, BookValueCol = 5, SubjectNameCol = 2, HasAuxDetail = true },
        new() { SheetName = "5-12其他应付款", TopicName = "其他应付款", AccountPrefixes = new[] { "2241" }, DataStartRow = 7, BookValueCol = 5, SubjectNameCol = 2, HasAuxDetail = true, VoucherDateCol = 3, VoucherContentCol = 4 },
        new() { SheetName = "5-13持有待售负债", TopicName = "持有待售负债", AccountPrefixes = new[] { "2271", "2281", "2291" }, DataStartRow = 7, BookValueCol = 5, SubjectNameCol = 2, HasAuxDetail = true },
        new() { SheetName = "5-14一年到期非流动负债", TopicName = "一年内到期的非流动负债", AccountPrefixes = new[] { "2311" }, DataStartRow = 7, BookValueCol = 6, SubjectNameCol = 2 },
        new() { SheetName = "5-15其他流动负债", TopicName = "其他流动负债", AccountPrefixes = new[] { "2401", "2411" }, DataStartRow = 7, BookValueCol = 5, SubjectNameCol = 2, HasAuxDetail = true },

        new() { SheetName = "6-1长期借款", TopicName = "长期借款", AccountPrefixes = new[] { "2501" }, DataStartRow = 7, BookValueCol = 8, SubjectNameCol = 2, HasAuxDetail = true },
        new() { SheetName = "6-2应付债券", TopicName = "应付债券", AccountPrefixes = new[] { "2502" }, DataStartRow = 7, BookValueCol = 7, SubjectNameCol = 2, HasAuxDetail = true },
        new() { SheetName = "6-3租赁负债", TopicName = "租赁负债", AccountPrefixes = new[] { "2511", "2521", "2531" }, DataStartRow = 7, BookValueCol = 6, SubjectNameCol = 2 },
        new() { SheetName = "6-4长期应付款", TopicName = "长期应付款", AccountPrefixes = new[] { "2701", "2711" }, DataStartRow = 8, BookValueCol = 5, BookValueSubCol = 7, SubjectNameCol = 2, HasAuxDetail = true },
        new() { SheetName = "6-5专项应付款", TopicName = "专项应付款", AccountPrefixes = new[] { "2721" }, DataStartRow = 7, BookValueCol = 5, SubjectNameCol = 2, HasAuxDetail = true },
        new() { SheetName = "6-6预计负债", TopicName = "预计负债", AccountPrefixes = new[] { "2811" }, DataStartRow = 7, BookValueCol = 5, SubjectNameCol = 2, HasAuxDetail = true },
        new() { SheetName = "6-7递延所得税负债", TopicName = "递延所得税负债", AccountPrefixes = new[] { "2901" }, DataStartRow = 7, BookValueCol = 4, SubjectNameCol = 2 },
        new() { SheetName = "6-8其他非流动负债", TopicName = "其他非流动负债", AccountPrefixes = new[] { "2911" }, DataStartRow = 7, BookValueCol = 5, SubjectNameCol = 2, HasAuxDetail = true },
    };
}
