/*
 * Plain result and request shapes for a trading cycle and for a manual order, with no logic.
 */
using System;
using BridaVio.Futures.Core.Enums;

namespace BridaVio.Futures.Core.Models
{
    /// <summary>
    /// Success, NewSignal and Duration default to false, false and zero; Error, Message and Balance
    /// stay null unless set.
    /// </summary>
    public class TradingCycleResult
    {
        public bool    Success    { get; set; }
        public bool    NewSignal  { get; set; }
        public string? Message    { get; set; }
        public TimeSpan Duration  { get; set; }
        public Exception? Error   { get; set; }
        public decimal? Balance   { get; set; }    // for Test Binance
    }

    public class ManualOrderRequest
    {
        /// <summary>
        /// Defaults to BTCUSDT; LimitPrice, TakeProfit and StopLoss are nullable, while Quantity
        /// and Leverage start at zero.
        /// </summary>
        public string     Symbol     { get; set; } = "BTCUSDT";
        public FuturesSide Side      { get; set; }
        public bool       IsLimit    { get; set; }
        public decimal?   LimitPrice { get; set; }
        public decimal    Quantity   { get; set; }
        public int        Leverage   { get; set; }
        public decimal?   TakeProfit { get; set; }
        public decimal?   StopLoss   { get; set; }
    }

    public class ManualOrderResult
    {
        public bool    Accepted  { get; set; }
        public string? OrderId   { get; set; }
        public decimal FillPrice { get; set; }
        public string? Message   { get; set; }
    }
}
