// Stand-in for Binance.Net (not served here): the enums the callers use. See README.md.
using CryptoExchange.Net.Attributes;

namespace Binance.Net.Enums
{
    public enum OrderSide { Buy, Sell }

    public enum PositionSide { Both, Long, Short }

    public enum FuturesOrderType { Market, Limit, Stop, StopMarket, TakeProfit, TakeProfitMarket }

    /// <summary>Types of conditional (algo) orders; each triggers an order of the same FuturesOrderType.</summary>
    public enum ConditionalOrderType { StopMarket, TakeProfit, TakeProfitMarket }

    public enum SpotOrderType { Market, Limit }

    /// <summary>Status of a regular order. Canceled and Expired are what cancels and unfillable reduce-only orders become.</summary>
    public enum OrderStatus { New, PartiallyFilled, Filled, Canceled, Expired }

    /// <summary>Status of a conditional order: New while waiting, Finished once triggered and filled.</summary>
    public enum AlgoOrderStatus { New, Finished, Canceled, Expired }

    public enum TimeInForce { GoodTillCanceled }

    public enum WorkingType { Mark, Contract }

    public enum FuturesMarginType { Isolated, Cross }

    public enum IncomeType
    {
        [Map("REALIZED_PNL")] RealizedPnl,
        [Map("COMMISSION")] Commission,
        [Map("FUNDING_FEE")] FundingFee
    }

    public enum KlineInterval
    {
        OneMinute,
        ThreeMinutes,
        FiveMinutes,
        FifteenMinutes,
        ThirtyMinutes,
        OneHour,
        TwoHour,
        FourHour,
        SixHour,
        TwelveHour,
        OneDay
    }
}
