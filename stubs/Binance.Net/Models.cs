// Stand-in for Binance.Net (not served here): the data the calls return, with the members the
// callers read. The local exchange (LocalExchange.cs) keeps the futures orders, fills and income
// rows in these same types in its state file. See README.md.
using System;
using System.Collections.Generic;
using Binance.Net.Enums;

namespace Binance.Net.Interfaces
{
    /// <summary>One candle.</summary>
    public interface IBinanceKline
    {
        DateTime OpenTime { get; set; }
        decimal OpenPrice { get; set; }
        decimal HighPrice { get; set; }
        decimal LowPrice { get; set; }
        decimal ClosePrice { get; set; }
        decimal Volume { get; set; }
        DateTime CloseTime { get; set; }
        decimal QuoteVolume { get; set; }
        int TradeCount { get; set; }
        decimal TakerBuyBaseVolume { get; set; }
        decimal TakerBuyQuoteVolume { get; set; }
    }
}

namespace Binance.Net.Objects.Models
{
    using Binance.Net.Interfaces;

    /// <summary>One candle as read from a kline CSV file.</summary>
    public class BinanceKline : IBinanceKline
    {
        public DateTime OpenTime { get; set; }
        public decimal OpenPrice { get; set; }
        public decimal HighPrice { get; set; }
        public decimal LowPrice { get; set; }
        public decimal ClosePrice { get; set; }
        public decimal Volume { get; set; }
        public DateTime CloseTime { get; set; }
        public decimal QuoteVolume { get; set; }
        public int TradeCount { get; set; }
        public decimal TakerBuyBaseVolume { get; set; }
        public decimal TakerBuyQuoteVolume { get; set; }
    }
}

namespace Binance.Net.Objects.Models.Spot
{
    /// <summary>Base of the symbol filters.</summary>
    public abstract class BinanceSymbolFilter
    {
    }

    public class BinanceSymbolLotSizeFilter : BinanceSymbolFilter
    {
        public decimal MinQuantity { get; set; }
        public decimal StepSize { get; set; }
    }

    public class BinanceSymbolMinNotionalFilter : BinanceSymbolFilter
    {
        public decimal MinNotional { get; set; }
    }

    public class BinanceSymbolPriceFilter : BinanceSymbolFilter
    {
        public decimal TickSize { get; set; }
    }

    public class BinanceSymbol
    {
        public string Name { get; set; }
        public BinanceSymbolFilter[] Filters { get; set; }
        /// <summary>
        /// Here LotSizeFilter is a plain settable property. It stays null unless set, and nothing
        /// keeps it in step with Filters. In Binance.Net it is read-only and returns the first
        /// lot-size filter found in Filters.
        /// </summary>
        public BinanceSymbolLotSizeFilter LotSizeFilter { get; set; }
    }

    public class BinanceExchangeInfo
    {
        public BinanceSymbol[] Symbols { get; set; }
    }

    public class BinanceBalance
    {
        public string Asset { get; set; }
        public decimal Available { get; set; }
        public decimal Total { get; set; }
    }

    public class BinanceAccountInfo
    {
        public BinanceBalance[] Balances { get; set; }
    }

    public class BinancePrice
    {
        public decimal Price { get; set; }
    }

    /// <summary>A spot order.</summary>
    public class BinanceOrder
    {
        public long Id { get; set; }
        public string ClientOrderId { get; set; }
        public string Symbol { get; set; }
        public OrderSide Side { get; set; }
        public SpotOrderType Type { get; set; }
        public OrderStatus Status { get; set; }
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
        public decimal QuantityFilled { get; set; }
    }

    /// <summary>A spot fill.</summary>
    public class BinanceTrade
    {
        public long Id { get; set; }
        public long OrderId { get; set; }
        public string Symbol { get; set; }
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
        public decimal QuoteQuantity { get; set; }
        public decimal Fee { get; set; }
        public string FeeAsset { get; set; }
        public bool IsBuyer { get; set; }
        public DateTime Timestamp { get; set; }
    }
}

namespace Binance.Net.Objects.Models.Futures
{
    using Binance.Net.Objects.Models.Spot;

    /// <summary>A regular USD-M futures order (market, limit, stop and take-profit).</summary>
    public class BinanceUsdFuturesOrder
    {
        public long Id { get; set; }
        public string ClientOrderId { get; set; }
        public string Symbol { get; set; }
        public OrderSide Side { get; set; }
        public PositionSide PositionSide { get; set; }
        public FuturesOrderType Type { get; set; }
        public OrderStatus Status { get; set; }
        public decimal Price { get; set; }
        public decimal AveragePrice { get; set; }
        public decimal? StopPrice { get; set; }
        public decimal Quantity { get; set; }
        public decimal QuantityFilled { get; set; }
        public bool ReduceOnly { get; set; }
        public bool ClosePosition { get; set; }
        public DateTime UpdateTime { get; set; }
    }

    /// <summary>
    /// A conditional (algo) order: waits with Status New until the price reaches TriggerPrice, then
    /// fills and becomes Finished. TpPrice/SlPrice hold the price it fills at (its limit price, or the
    /// fill price once finished); TpTriggerPrice/SlTriggerPrice the trigger, by order kind.
    /// </summary>
    public class BinanceFuturesConditionalOrder
    {
        public long Id { get; set; }
        public long AlgoId => Id;
        public long ConditionalOrderId => Id;
        public string ClientOrderId { get; set; }
        public string Symbol { get; set; }
        public OrderSide Side { get; set; }
        public PositionSide PositionSide { get; set; }
        public FuturesOrderType Type { get; set; }
        public FuturesOrderType OrderType => Type;
        public WorkingType WorkingType { get; set; }
        public AlgoOrderStatus Status { get; set; }
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
        public decimal? TriggerPrice { get; set; }
        public decimal? TpPrice { get; set; }
        public decimal? SlPrice { get; set; }
        public decimal? TpTriggerPrice { get; set; }
        public decimal? SlTriggerPrice { get; set; }
        public bool ReduceOnly { get; set; }
        public bool ClosePosition { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime UpdateTime { get; set; }
    }

    /// <summary>The answer to a conditional order cancel.</summary>
    public class BinanceFuturesCancelAlgoOrderResult
    {
        public long AlgoId { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public class BinanceFuturesPositionMode
    {
        public bool IsHedgeMode { get; set; }
    }

    public class BinanceFuturesInitialLeverageChangeResult
    {
        public string Symbol { get; set; }
        public int Leverage { get; set; }
    }

    public class BinanceFuturesChangeMarginTypeResult
    {
        public string Symbol { get; set; }
        public FuturesMarginType MarginType { get; set; }
    }

    /// <summary>A position as the V3 positions endpoint reports it.</summary>
    public class BinancePositionV3
    {
        public string Symbol { get; set; }
        public PositionSide PositionSide { get; set; }
        public decimal PositionAmt { get; set; }
        public decimal EntryPrice { get; set; }
        public decimal BreakEvenPrice { get; set; }
        public decimal LiquidationPrice { get; set; }
        public decimal UnrealizedProfit { get; set; }
        public decimal InitialMargin { get; set; }
        public decimal PositionInitialMargin { get; set; }
        public decimal MaintenanceMargin { get; set; }
        public decimal? Leverage { get; set; }
    }

    /// <summary>A position as the position information endpoint reports it.</summary>
    public class BinancePositionDetailsUsdt
    {
        public string Symbol { get; set; }
        public PositionSide PositionSide { get; set; }
        public decimal Quantity { get; set; }
        public decimal EntryPrice { get; set; }
    }

    /// <summary>A futures fill.</summary>
    public class BinanceFuturesUsdtTrade
    {
        public long Id { get; set; }
        public long OrderId { get; set; }
        public string Symbol { get; set; }
        public OrderSide Side { get; set; }
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
        public decimal QuoteQuantity { get; set; }
        public decimal Fee { get; set; }
        public string FeeAsset { get; set; }
        public decimal RealizedPnl { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>One row of the futures income history.</summary>
    public class BinanceFuturesIncomeHistory
    {
        public string Symbol { get; set; }
        public string Asset { get; set; }
        public decimal Income { get; set; }
        public IncomeType IncomeType { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class BinanceUsdFuturesAccountBalance
    {
        public string Asset { get; set; }
        public decimal WalletBalance { get; set; }
        public decimal AvailableBalance { get; set; }
        public decimal? CrossUnrealizedPnl { get; set; }
    }

    public class BinanceFuturesAccountInfoAsset
    {
        public string Asset { get; set; }
        public decimal WalletBalance { get; set; }
    }

    public class BinanceFuturesAccountInfoV3
    {
        public IEnumerable<BinanceFuturesAccountInfoAsset> Assets { get; set; }
        public decimal TotalUnrealizedProfit { get; set; }
    }

    public class BinanceFuturesUsdtSymbol
    {
        public string Name { get; set; }
        /// <summary>
        /// LotSizeFilter and PriceFilter are plain settable properties here and stay null unless
        /// set. In Binance.Net they are read-only and are taken from the symbol's Filters array,
        /// which this stub class does not have.
        /// </summary>
        public BinanceSymbolLotSizeFilter LotSizeFilter { get; set; }
        public BinanceSymbolPriceFilter PriceFilter { get; set; }
    }

    public class BinanceFuturesUsdtExchangeInfo
    {
        public BinanceFuturesUsdtSymbol[] Symbols { get; set; }
    }
}

// Namespaces the callers import without using a type from them.
namespace Binance.Net.Objects { internal static class NamespaceMarker { } }
namespace Binance.Net.Objects.Models.Futures.Socket { internal static class NamespaceMarker { } }
namespace Binance.Net.Objects.Models.Spot.Socket { internal static class NamespaceMarker { } }
namespace Binance.Net.Objects.Models.Spot.Futures { internal static class NamespaceMarker { } }
namespace Binance.Net.Interfaces.Clients { internal static class NamespaceMarker { } }
namespace Binance.Net.Interfaces.Clients.SpotApi { internal static class NamespaceMarker { } }
namespace Binance.Net.Interfaces.Clients.UsdFuturesApi { internal static class NamespaceMarker { } }
