/*
 * A tooltip turns one trade point into a text line and shows it at the mouse. TTradeFlow carries
 * one trade, and TTradingMetrics walks a list of them in order. It keeps running buy and sell
 * totals, then turns the price sums into averages and derives the rates. It also writes each
 * sell's profit back onto that trade.
 */
using CryptoExchange.Net.CommonObjects;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace GallaVia
{
    public class TTradeTooltip : ToolTip
    {

        public LiveCharts.TooltipSelectionMode? SelectionMode { get; set; } = LiveCharts.TooltipSelectionMode.OnlySender;

        private TTradePoint _data;
        private string _title;
        public TTradeTooltip()
        {
            BackColor = System.Drawing.Color.Black;
        }

        public TTradePoint Data
        {
            get => _data;
            // Setting Data is the only way the title is rebuilt, since Title has no setter.
            set
            {
                _data = value;
                UpdateContent();
            }
        }

        public string Title
        {
            get { return _title; }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
        public override string ToString()
        {
            return _title;
        }
        private void UpdateContent()
        {
            if (Data == null)
            {
                _title = string.Empty;
                return;
            }


            // Divides the point's Quantity by its Y value and shows the result after "Qty:";
            // Quantity 500 with Y 250 prints 2.000000.
            decimal price = (decimal)(Data.Quantity / Data.Y);

            _title = $"Index: {Data.X}, Price: {Data.Y:N2}, Amount : {Data.Quantity:N2} - Qty: {price:N6}";
        }

        /// <summary>
        /// Converts the screen mouse position to the form's client coordinates and shows the
        /// current title there for 3000 ms, so Data must be set first.
        /// </summary>
        public void DoShow(Form vForm)
        {
            System.Drawing.Point vP = System.Windows.Forms.Control.MousePosition;
            this.Show(Title, vForm, vForm.PointToClient(vP), 3000);
        }
    }





    /// <summary>
    /// The metrics read only Action, TradeByBot, Quantity, PricePerUnit, TotalValue and Fee, and
    /// they write Profit back on sells.
    /// </summary>
    public class TTradeFlow
    {
        public long OrderId { get; set; }
        public DateTime Date { get; set; }
        public Boolean TradeByBot { get; set; }
        public string Action { get; set; } // "BUY", "SELL", "REPAY", etc.
        public string SourceAsset { get; set; } // The asset used for the buy/sell, e.g., USDT, BNB, BTC
        public string TargetAsset { get; set; } // The asset being bought/sold, e.g., BNB, BTC
        public decimal Quantity { get; set; } // The quantity of the target asset
        public decimal PricePerUnit { get; set; } // The price per unit of the target asset in the source asset
        public decimal TotalValue { get; set; } // The total value in the source asset
        public decimal CumulativeInvested { get; set; } // Cumulative amount invested in the source asset
        public decimal Fee { get; set; } // The transaction fee
        public decimal CostBasis { get; set; } // The cost basis of the target asset in the source asset
        public string FeeAsset { get; set; } // The asset used for the fee (only for some exchanges -> Binance)
        public bool PendingFee { get; set; }
        public string Status { get; set; }
        public decimal CashBalance { get; set; }    
        public decimal InitialBalance { get; set; }
        public decimal Profit { get; set; }

    }

    public class TTradingMetrics
    {
        /// <summary>
        /// Trades are handled in list order, so the order decides which buys count toward each
        /// sell's cost. Action must be exactly "Buy" or "Sell" (case-sensitive), and anything else
        /// is skipped.
        /// </summary>
        public static TTradeStats mCalculateMetrics(List<TTradeFlow> trades, bool vBotOnly)
        {
            var metrics = new TTradeStats();

            foreach (var trade in trades)
            {
                if (trade.TradeByBot == false && vBotOnly == true)
                    continue; // Bỏ qua những giao dịch không phải từ bot

                switch (trade.Action)
                {
                    case "Buy":
                        // Running quantity and invested cost both include buy fees. AvgBuyPrice
                        // holds a plain sum of buy prices until it is divided after the loop.
                        metrics.TotalQuantity += trade.Quantity;
                        // add total invested USDT
                        metrics.TotalInvested += trade.TotalValue + trade.Fee;
                        //buy avg price
                        if (metrics.TotalQuantity > 0)
                        {
                            // avg buy price: sum / count
                            metrics.AvgBuyPrice += trade.PricePerUnit;
                        }
                        metrics.TotalBuys++;
                        break;

                    case "Sell":
                        // calc trade cost price
                        var costOfGoodsSold = trade.Quantity * (metrics.TotalBuys > 0 ? metrics.AvgBuyPrice / metrics.TotalBuys : 0m);

                        // Cost uses the unweighted mean of the buy prices seen so far, whatever
                        // their quantities. Buys at 100 and 120 give 110, so selling 2 for a
                        // TotalValue of 250 with a fee of 1 yields 250 − 220 − 1 = 29.
                        var tradeProfit = trade.TotalValue - costOfGoodsSold - trade.Fee;
                        metrics.RealizedProfit += tradeProfit;

                        // Quantity can drop below zero when sells exceed the buys counted so far.
                        metrics.TotalQuantity -= trade.Quantity;
                        metrics.TotalInvested -= costOfGoodsSold;
                        metrics.TotalSells++;
                        // Cập nhật lợi nhuận của trade hiện tại
                        trade.Profit = tradeProfit;

                        // AvgSellPrice is also a running sum until after the loop, and a profit of
                        // exactly zero is counted as a loss.
                        metrics.AvgSellPrice += trade.PricePerUnit;

                        // Đếm số lần thắng hoặc thua
                        if (tradeProfit > 0)
                            metrics.Wins++;
                        else
                            metrics.Losses++;
                        break;

                    default:
                        break;
                }
            }

            // Đảm bảo giá trung bình mua và bán đúng với tổng giao dịch
            if (metrics.TotalBuys > 0)
                metrics.AvgBuyPrice = metrics.AvgBuyPrice / metrics.TotalBuys;

            // Both averages stay at 0 when there were no buys or no sells.
            if (metrics.TotalSells > 0)
                metrics.AvgSellPrice = metrics.AvgSellPrice / metrics.TotalSells;

            // Cập nhật giá trị lợi nhuận cuối cùng
            metrics.CurrentHoldingValue = metrics.TotalQuantity * metrics.AvgBuyPrice;
            // The open quantity is valued at the average buy price, not a market price, so
            // FinalPnL is realized profit plus that cost-valued holding.
            metrics.FinalPnL = metrics.RealizedProfit + metrics.CurrentHoldingValue;

            // Tính tỷ lệ thắng và tỷ lệ thua
            metrics.WinRate = metrics.TotalSells > 0 ? (decimal)metrics.Wins / metrics.TotalSells * 100 : 0;
            // Rates are percentages of sells, so 3 wins in 4 sells gives 75 and 25; every sell is
            // either a win or a loss, so the two always total 100 when there are sells.
            metrics.LossRate = metrics.TotalSells > 0 ? (decimal)metrics.Losses / metrics.TotalSells * 100 : 0;

            return metrics;
        }
    }
}
