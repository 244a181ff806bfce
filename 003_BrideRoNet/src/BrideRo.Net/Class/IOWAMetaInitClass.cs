/*
 * Builds two depreciation curves for one grade and an age that is a ratio of an average service
 * life. PercentQuery looks up the grade's table in IOWA_standard and interpolates a percentage for
 * a given age. The constructor computes the percentage at the current age first, then steps
 * forward one year at a time. At each step it stores the raw percentage in SeriesStand, keyed by
 * absolute age. It also stores the value rescaled so the current age equals 100 in SeriesSpeac,
 * keyed by years from the modifier offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrideRo.Net;

/// <summary>
/// Iowa测试推荐控制类
/// </summary>
public class IOWAMetaInitClass
{
    /// <summary>
    /// 调整年数
    /// </summary>
    public double ModifierYear { get; set; }
    /// <summary>
    /// 平均年数
    /// </summary>
    public double AverageYear { get; set; }
    /// <summary>
    /// 当前年数
    /// </summary>
    public double CurrectYear { get; set; }
    /// <summary>
    /// 等级
    /// </summary>
    public string IowaLevel { get; set; }
    /// <summary>
    /// 计算所用标准
    /// </summary>
    public Dictionary<string, double[]> IOWA_standard { get; set; }
    /// <summary>
    /// 标准结果
    /// </summary>
    public Dictionary<double, double> SeriesStand { get; set; }
    /// <summary>
    /// 常规结果
    /// </summary>
    public Dictionary<double, double> SeriesSpeac { get; set; }
    /// <summary>
    /// 计算结果中
    /// </summary>
    private double PercentQuery(Dictionary<string, double[]> iOWA_standard, string iowaLevel, double currectYear, double averageYear)
    {
        // The table is read as one entry for each 10% of the average life: index k stands for age
        // = k × 10% of averageYear.
        try
        {
            // a and b are the table points just below and above the age, as percent of average.
            // For current 12.5 and average 10 the ratio × 10 is 12.5, so a = 120 and b = 130, and
            // the lookups read indices 12 and 13.
            var a = Math.Floor(currectYear / averageYear * 10.0) * 10.0;
            var b = Math.Ceiling(currectYear / averageYear * 10.0) * 10.0;
            var a_ = iOWA_standard[iowaLevel][(int)a / 10];
            var b_ = iOWA_standard[iowaLevel][(int)b / 10];
            // a_b is the exact age in the same percent unit. With a_b = 125 the weight is (125 −
            // 120) / 10 = 0.5, giving the midpoint of a_ and b_.
            var a_b = currectYear / averageYear * 100.0;
            // When the ratio lands exactly on a table point, a equals b and the interpolation
            // would divide by zero, so that entry is returned directly.
            if (b - a == 0)
            {
                return Math.Round(a_, 2, MidpointRounding.AwayFromZero);
            }
            return Math.Round(a_ + (b_ - a_) * ((a_b - a) / (b - a)), 2, MidpointRounding.AwayFromZero);
        }
        catch (Exception)
        {

            // Any lookup failure, such as an unknown level key or an age past the end of the
            // array, yields 0 instead of throwing.
            return 0.0;
        }

    }
    public string IaName { get; set; } = string.Empty;
    /// <summary>
    /// 初始化计算
    /// </summary>
    public IOWAMetaInitClass(double modifierYear, double averageYear, double currectYear, string iowaLevel, Dictionary<string, double[]> iOWA_standard)
    {
        ModifierYear = modifierYear;
        AverageYear = averageYear;
        CurrectYear = currectYear;
        IowaLevel = iowaLevel;
        IOWA_standard = iOWA_standard;

        SeriesSpeac = new Dictionary<double, double>();
        SeriesStand = new Dictionary<double, double>();

        // This base percentage is the divisor for every rescaled value in SeriesSpeac.
        double standPercent_in = PercentQuery(IOWA_standard, IowaLevel, CurrectYear, AverageYear);
        // Offset 0 is pinned at 100%. If ModifierYear is 0, the first loop pass reassigns this
        // same key with the same ratio.
        SeriesSpeac[0] = 100.0;
        SeriesStand[CurrectYear] = standPercent_in;
        var stepNum = IOWA_standard[IowaLevel].Length;
        for (int i = 0; i < stepNum; i++)
        {
            var xVal = CurrectYear + ModifierYear + i;
            // Stops once the age reaches 3.1 × average (310%), so the loop may end well before
            // stepNum passes.
            if (xVal / AverageYear * 10.0 >= 31) break;
            var thisPercent = PercentQuery(IOWA_standard, IowaLevel, xVal, AverageYear);
            // Rescales against the current age. For example, a base of 80 and a later 60 give 75.
            var thisStandPercent = Math.Round(thisPercent / standPercent_in * 100.0, 2, MidpointRounding.AwayFromZero);
            SeriesStand[xVal] = thisPercent;
            SeriesSpeac[ModifierYear + i] = thisStandPercent;
        }
        // Both dictionaries are rebuilt from entries sorted by key, so consumers enumerate them in
        // ascending age.
        SeriesSpeac = SeriesSpeac
                .OrderBy(o => o.Key)
                .ToDictionary(o => o.Key, o => o.Value);
        SeriesStand = SeriesStand
                .OrderBy(o => o.Key)
                .ToDictionary(o => o.Key, o => o.Value);

    }
}
