/*
 * Exposes a finance depreciation calculation as an API method. Execute reads the dynamic
 * parameters and keeps only asset rows that have a "序号" value. It parses the two dates through
 * ParseParameterDate and moves both to the last day of their month. Rows, dates, discount rate and
 * flag then go to GreetClass, and the resulting table is wrapped by SuccessResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using BrideRo.Net.Finance;

namespace BrideRo.Net.ApiMethods
{
    [ApiMethod("Depreciation", Description = "Depreciation table calculation", Module = "Finance")]
    public class DepreciationApiMethod : ApiMethodBase
    {
        private static DateTime ParseParameterDate(object rawDate, string parameterName)
        {
            string? dateText = rawDate?.ToString();
            // Null, empty or whitespace-only input is rejected before any parse is attempted.
            if (string.IsNullOrWhiteSpace(dateText))
            {
                throw new ArgumentException($"{parameterName} 不能为空");
            }

            // Parsing runs from strictest to loosest: an exact yyyy-MM-dd string wins first, then
            // an invariant-culture general parse.
            if (DateTime.TryParseExact(
                dateText,
                "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var exactDate))
            {
                return exactDate;
            }

            if (DateTime.TryParse(
                dateText,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var invariantDate))
            {
                return invariantDate;
            }

            // The last fallback uses the current culture, so ambiguous strings can parse
            // differently on differently configured machines.
            if (DateTime.TryParse(dateText, out var localDate))
            {
                return localDate;
            }

            throw new ArgumentException($"{parameterName} 格式不正确: {dateText}");
        }

        public override object Execute(string workroot, object parameters)
        {
            dynamic args = parameters;
            
            List<Dictionary<string, object>> assetRows = ((JToken)new JArray(((JArray)JArray.FromObject(args.jsonData))
                .Where(j => {
                    string? name = j["序号"]?.ToString();
                    // Rows whose "序号" key is missing, null or empty are dropped; a whitespace-only
                    // value is kept.
                    return name != null && !string.IsNullOrEmpty(name);
                }))).ToObject<List<Dictionary<string, object>>>()
                ?? throw new ArgumentException("Invalid jsonData format");
            
            DateTime baselineDate = ParseParameterDate(args.baselineDate, "baselineDate");
            DateTime forecastEndDate = ParseParameterDate(args.forecastEndDate, "forecastEndDate");
            
            // Only year and month survive, so any day in a 30-day month becomes day 30.
            baselineDate = new DateTime(baselineDate.Year, baselineDate.Month, DateTime.DaysInMonth(baselineDate.Year, baselineDate.Month));
            forecastEndDate = new DateTime(forecastEndDate.Year, forecastEndDate.Month, DateTime.DaysInMonth(forecastEndDate.Year, forecastEndDate.Month));
            
            double rate = Convert.ToDouble(args.projectDiscountRate);
            // The @ prefix is needed because checked is a C# keyword.
            bool includeRemainingValue = Convert.ToBoolean(args.@checked);

            GreetClass greetClass = new GreetClass();
            List<DtailItemClass> depreciationTable = greetClass.DepreciationTableCalcPublic(assetRows, baselineDate, forecastEndDate, rate, includeRemainingValue);
            
            return SuccessResult(depreciationTable);
        }
    }
}
