/*
 * Groups plain data shapes with no behaviour apart from one computed flag: an open or closed
 * futures position with its order ids, protective levels and profit figures, a single income
 * entry, a user's email and machine id, a purchasable license package, and the state of a license.
 */
using BridaVio.Futures.Core.Enums;
using System;

namespace BridaVio.Futures.Core.Models
{
    /// <summary>
    /// Open and closed positions share this shape: the nullable exit price, close time and signal
    /// id can stay unset, and IsOpen is a separate flag rather than derived from CloseTimeUtc.
    /// </summary>
    public class FuturesPosition
    {
        public Guid Id                  { get; set; }
        public string     Symbol              { get; set; }
        public FuturesSide     Side                { get; set; }
        public decimal    EntryPrice          { get; set; }
        public decimal    MarkPrice           { get; set; }
        public decimal    Quantity            { get; set; }
        public int        Leverage            { get; set; }
        public decimal    Margin              { get; set; }
        public decimal    Notional            { get; set; }
        public decimal    LiquidationPrice    { get; set; }
        public decimal    TakeProfit1         { get; set; }
        public decimal    TakeProfit2         { get; set; }
        public decimal    SoftStopLoss        { get; set; }
        public decimal    HardStopLoss        { get; set; }
        public string?    EntryOrderId        { get; set; }
        public string?    TpOrderId           { get; set; }
        public string?    SlOrderId           { get; set; }
        public int        ScaleInCount        { get; set; }
        public decimal    BreakEvenPrice      { get; set; }
        public decimal    UnrealizedPnl       { get; set; }
        public decimal?   ExitPrice           { get; set; }
        public ExitReason ExitReason          { get; set; }
        public decimal    RealizedPnl         { get; set; }
        public bool       IsOpen              { get; set; }
        public DateTime   OpenTimeUtc         { get; set; }
        public DateTime?  CloseTimeUtc        { get; set; }
        public Guid?      SignalId            { get; set; }
        public string?    Json                { get; set; }
    }

    /// <summary>
    /// Symbol is nullable, so an income entry need not belong to one symbol.
    /// </summary>
    public class IncomeRecord
    {
        public DateTime   TimeUtc { get; set; }
        public IncomeType Type    { get; set; }
        public decimal    Amount  { get; set; }
        public string?    Symbol  { get; set; }
    }

    public class UserProfile
    {
        public string Email     { get; set; }
        public string MachineId { get; set; }
    }

    public class LicensePackage
    {
        public string  Name      { get; set; }
        public decimal PriceUsdt { get; set; }
        public string  Period    { get; set; }
        public bool    Selected  { get; set; }
    }

    public class LicenseInfo
    {
        public LicenseStatus Status          { get; set; }
        public DateTime?     ExpiryDate      { get; set; }
        public DateTime?     RequestedDate   { get; set; }
        public string        PackageName     { get; set; }
        public int           DaysRemaining   { get; set; }
        public string        MessageChannel  { get; set; }

        /// <summary>
        /// True only when the status is Valid and seven or fewer days remain: Valid with 7 days
        /// gives true and Valid with 8 gives false. Any other status gives false even at 2 days,
        /// and under Valid a zero or negative count also gives true.
        /// </summary>
        public bool ExpiringSoon =>
            Status == LicenseStatus.Valid && DaysRemaining <= 7;
    }
}
