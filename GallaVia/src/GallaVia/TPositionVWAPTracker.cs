/*
 * Keeps a running cost basis for an open position. Buys add quantity and dollar cost, and sells
 * remove quantity at the current average so the average stays put. Readers get the held quantity
 * and the average price. Every read and write takes the same lock, so the two fields are always
 * seen together.
 */
using GallaVia;
using Binance.Net.Enums;
using CryptoExchange.Net.CommonObjects;
using System;
using System.Windows.Forms;

namespace GallaVia
{
    /// <summary>
    /// Position VWAP accumulator — tracks cost basis across partial sells.
    /// OnBuyFill accumulates VWAP, OnSellFill treats VWAP as constant cost basis.
    /// Toàn bộ access cùng lock — tránh torn read trên decimal VWAP.
    /// </summary>
    public sealed class TPositionVWAPTracker
    {
        private readonly object _lock = new object();
        private decimal _cumQty = 0m;
        private decimal _cumDollar = 0m;

        public void Reset()
        {
            lock (_lock)
            {
                _cumQty = 0m;
                _cumDollar = 0m;
            }
        }

        /// <summary>
        /// The fee is folded into cost, so buying 2 at 100 with a fee of 1 gives a cost of 201 and
        /// an average of 100.5; non-positive price or quantity is ignored.
        /// </summary>
        public void OnBuyFill(decimal price, decimal qty, decimal feeUsd = 0m)
        {
            if (price <= 0 || qty <= 0) return;
            lock (_lock)
            {
                _cumQty += qty;
                _cumDollar += price * qty + feeUsd;
            }
        }

        public void OnSellFill(decimal price, decimal qty)
        {
            if (qty <= 0) return;
            lock (_lock)
            {
                if (_cumQty <= 0) { _cumQty = 0; _cumDollar = 0; return; }

                decimal qtyToRemove = Math.Min(qty, _cumQty);
                decimal vwapBefore = _cumDollar / _cumQty;       // MUST compute before modifying _cumQty
                // Selling 1 of that position removes 100.5, leaving 1 at 100.5. A sell larger than
                // the holding is capped at the held quantity, which then zeroes both fields.
                _cumDollar -= vwapBefore * qtyToRemove;
                _cumQty    -= qtyToRemove;

                if (_cumQty <= 0) { _cumQty = 0; _cumDollar = 0; }
            }
        }

        public decimal Quantity
        {
            get { lock (_lock) { return _cumQty; } }
        }

        public decimal Value
        {
            get
            {
                lock (_lock)
                {
                    // Returns 0 when nothing is held rather than dividing by zero.
                    return _cumQty > 0 ? _cumDollar / _cumQty : 0m;
                }
            }
        }
    }
}
