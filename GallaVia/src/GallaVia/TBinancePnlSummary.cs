/*
 * Holds profit and loss totals for Binance account results and turns enum values into the strings
 * an exchange API expects. The conversion reads the CryptoExchange.Net Map attribute on the enum
 * member by reflection. It falls back to the member name whenever no usable mapping exists.
 */
using System;
using System.Linq;
using System.Reflection;
using CryptoExchange.Net.Attributes;

namespace GallaVia
{
    public class TBinancePnlSummaryDto
    {
        public decimal TotalProfit { get; set; }          // Sum of all profit (REALIZED_PNL > 0)
        public decimal TotalLoss { get; set; }            // Sum of all loss as (positive number, e.g. 16700.48)
        /// <summary>
        /// Computed on each read. Because TotalLoss is stored as a positive number it is
        /// subtracted, so a profit of 500 and a loss of 200 give 300.
        /// </summary>
        public decimal NetProfit
        {
            get { return TotalProfit - TotalLoss; }
        }

        public decimal TradingVolume { get; set; }

        public decimal WinRatePct { get; set; }           // Win rate in percent (0–100)
        public int WinningDays { get; set; }              // Days with net pnl > 0
        public int LosingDays { get; set; }               // Days with net pnl < 0
        public int BreakevenDays { get; set; }            // Days with net pnl == 0

        public decimal AvgProfit { get; set; }            // Average profit per winning day
        public decimal AvgLoss { get; set; }              // Average loss per losing day
        public decimal ProfitLossRatio { get; set; }      // AvgProfit / AvgLoss

        public decimal NetAfterCosts { get; set; }        // Placeholder if you subtract fees yourself
    }

    public static class IncomeTypeHelper
    {
        /// <summary>
        /// Non-enum structs return their ToString text unchanged. For enums, the member name is
        /// looked up as a public static field; combined flag values or undefined numbers produce
        /// text that matches no field, so that text is returned as it is.
        /// </summary>
        public static string ToApiString<TEnum>(TEnum value) where TEnum : struct
        {
            Type t = typeof(TEnum);
            if (!t.IsEnum)
            {
                return value.ToString();
            }

            string name = value.ToString();
            FieldInfo field = t.GetField(name, BindingFlags.Public | BindingFlags.Static);
            if (field == null)
            {
                return name;
            }

            // The attribute is matched by its type name, then cast to MapAttribute, and the first
            // entry of its Values is used; a blank entry falls back to the member name.
            object attr = field
                .GetCustomAttributes(false)
                .FirstOrDefault(a => a.GetType().Name == "MapAttribute");

            if (attr == null)
            {
                return name;
            }

            MapAttribute mapAttr = attr as MapAttribute;
            string apiName = mapAttr.Values[0];

            if (!String.IsNullOrWhiteSpace(apiName))
            {
                return apiName;
            }

            return name;
        }
            
        private static string ExtractFirstString(object attr)
        {
            // Prefer a string property if it exists
            Type attrType = attr.GetType();
            PropertyInfo[] props = attrType.GetProperties(
                BindingFlags.Public | BindingFlags.Instance);

            PropertyInfo strProp = props
                .FirstOrDefault(p => p.PropertyType == typeof(string) && p.CanRead);

            if (strProp != null)
            {
                return strProp.GetValue(attr, null) as string;
            }

            // Fallback: maybe they used a string field
            FieldInfo[] fields = attrType.GetFields(
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

            FieldInfo strField = fields
                .FirstOrDefault(f => f.FieldType == typeof(string));

            if (strField != null)
            {
                return strField.GetValue(attr) as string;
            }

            return null;
        }
    }
}
