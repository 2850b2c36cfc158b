/*
 * Keeps a rolling window of the latest prices and turns it into trading signals. Each tick is
 * stored through AddPrice, either directly or via Update or one of the UpdateNew variants. That
 * step moves the high/low markers and fills the 60-price window, the chart point list and the
 * index-to-time map. The UpdateNew variants then extend the EMA and MACD series and combine them
 * with balance, position and threshold inputs into a buy/sell decision, a trade quantity and a
 * percent threshold. Executed trades come back through the mAddBuyEvent/mAddSellEvent overloads,
 * which update the event lists, PositionSize, the last trade prices and the VWAP tracker, so the
 * next decision sees the new exposure. Volatility and variation histories are filled separately by
 * ComputeVolatilityVariation and read by the average and deviation getters.
 */
using BridaVio.Advisory;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GallaVia
{
    /// <summary>
    /// One instance carries the state of one price stream; every list below is changed in place,
    /// and several are handed out by reference through the Get methods.
    /// </summary>
    public class TPriceTracker
    {
        /// <summary>
        /// Kept apart from the property so the setter can also capture the first balance as
        /// OriginalInvestment.
        /// </summary>
        private decimal _cashbalance; // Backing field
        /// <summary>
        /// Multiple of ATR used for the ATR-based threshold in the three-argument UpdateNew and as
        /// the trailing-stop distance below price in every UpdateNew variant.
        /// </summary>
        private decimal ATRScalingFactor = 2.4m;
        /// <summary>
        /// MACD periods: the short and long EMA lengths, then the EMA length applied to the MACD
        /// line to form the signal line; no EMA value is produced until the window holds that many
        /// prices.
        /// </summary>
        private int ShortEMAPeriod = 12;
        private int LongEMAPeriod = 26;
        private int SignalLinePeriod = 9;
        /// <summary>
        /// Number of recent true ranges averaged when the three-argument UpdateNew computes its
        /// ATR.
        /// </summary>
        private int ATRWindow = 14;
        /// <summary>
        /// Caps both priceHistory and volatilityHistory, so every price-based indicator here sees
        /// at most the last 60 prices.
        /// </summary>
        private const int VolatilityPeriod = 60;
        /// <summary>
        /// Cap on priceAll; going past it also moves _baseIndex and trims the buy and sell events.
        /// </summary>
        private const int MAX_POINTS = 5000;

        /// <summary>
        /// The trailing stop arms only once price exceeds LastBuyPrice by this factor, e.g. 1.05 ×
        /// 40,000 = 42,000.
        /// </summary>
        private decimal ProfitTargetMultiplier = 1.05m;

        /// <summary>
        /// One value is appended per UpdateEMAs call once enough prices exist; only mHardReset
        /// clears these series, so they grow on every qualifying tick.
        /// </summary>
        private List<decimal> shortTermEMA = new List<decimal>();
        private List<decimal> longTermEMA = new List<decimal>();
        /// <summary>
        /// macdLine gains one entry per UpdateMACD call once both EMA series have values;
        /// signalLine holds EMAs of the whole macdLine.
        /// </summary>
        private List<decimal> macdLine = new List<decimal>();
        private List<decimal> signalLine = new List<decimal>();

        /// <summary>
        /// Raw price window of at most VolatilityPeriod entries, feeding the EMAs, ATR, moving
        /// averages and volatility.
        /// </summary>
        private readonly List<decimal> priceHistory = new List<decimal>();
        /// <summary>
        /// Chart points tagged with their absolute tick index; both AddPrice methods store the
        /// third field as 1.
        /// </summary>
        private readonly List<(int index, decimal Value, decimal EMA)> priceAll = new List<(int, decimal, decimal)>();
        /// <summary>
        /// Lowest tick index still covered by priceAll after trimming; events below it are removed.
        /// </summary>
        private int _baseIndex = 1; // absolute start of current window

        /// <summary>
        /// readonly fixes only the list reference, so callers can still add or remove entries.
        /// </summary>
        public readonly List<decimal> volatilityHistory = new List<decimal>();
        public readonly List<decimal> variationHistory = new List<decimal>();

        /// <summary>
        /// Tuples of (tick index, price, quantity); the index ties an event to the priceAll and
        /// timeIndex numbering.
        /// </summary>
        private List<(int index, decimal Value, decimal Q)> buyEvents = new List<(int index, decimal price, decimal q)>();
        private List<(int index, decimal Value, decimal Q)> sellEvents = new List<(int index, decimal price, decimal q)>();
        /// <summary>
        /// Absolute tick counter; AddPrice increments it before use, so after the constructor sets
        /// it to 0 the first price gets index 1.
        /// </summary>
        private int indexseq = 1;
        /// <summary>
        /// Maps each tick index to the UTC time AddPrice stored it.
        /// </summary>
        private readonly Dictionary<int, DateTime> timeIndex = new Dictionary<int, DateTime>();
        /// <summary>
        /// Tracks held quantity and volume-weighted average entry from buy and sell fills.
        /// </summary>
        private readonly TPositionVWAPTracker _posVwap = new TPositionVWAPTracker();
        /// <summary>
        /// Zero marks LastHigh and LastLow as unset, so the first update call seeds both with its
        /// price.
        /// </summary>
        public TPriceTracker()
        {
            LastHigh = (decimal)0;
            LastLow = (decimal)0;
            indexseq = 0;
        }
        /// <summary>
        /// Read through to the VWAP tracker; this is separate from PositionSize, which only the
        /// decimal event overloads and direct sets change.
        /// </summary>
        public decimal PositionQty => _posVwap.Quantity;
        public decimal PositionVWAP => _posVwap.Value;
        
        public decimal LastHigh { get; private set; }
        public decimal LastLow { get; private set; }
        public decimal LastBuyPrice { get; set; }
        public decimal LastSellPrice { get; set; }
        public decimal TotalProfit { get; set; }
        public decimal OriginalInvestment { get; set; }
        public bool IsInitialized { get; set; }
        public decimal CurrentBalance
        {
            get => _cashbalance;
            // A set to 0 leaves OriginalInvestment at 0, so the next non-zero set still counts as
            // the first one; Reset does not clear OriginalInvestment.
            set
            {
                _cashbalance = value;

                // The first balance set becomes the original investment
                if (OriginalInvestment == 0m)
                    OriginalInvestment = value;
            }
        }
        
        
        /// <summary>
        /// Held quantity as kept by the decimal-only event overloads; the UpdateNew variants
        /// compare it with percentages of CurrentBalance to gate buys and sells.
        /// </summary>
        public decimal PositionSize { get; set; }

        /// <summary>
        /// Only Update sets this; the UpdateNew variants leave it unchanged.
        /// </summary>
        public decimal LastPrice { get; private set; }

        /// <summary>
        /// Runs Reset, then empties the price window, chart points and all EMA/MACD series, so
        /// UpdateNew gives no signal until LongEMAPeriod new prices arrive; variationHistory, the
        /// events, timeIndex and the VWAP tracker are kept.
        /// </summary>
        public void mHardReset()
        {
            Reset();
            LastBuyPrice = (decimal)(0);
            LastSellPrice = (decimal)(0);
            volatilityHistory.Clear();
            priceHistory.Clear();
            priceAll.Clear();
            shortTermEMA.Clear();

            longTermEMA.Clear();
            macdLine.Clear();
            signalLine.Clear();
        }

        // --------------------
        // Utility: Take last N items
        // --------------------
        public static IEnumerable<T> TakeLast<T>(IEnumerable<T> source, int n)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            // A non-positive n returns empty without enumerating the source.
            if (n <= 0)
                return Enumerable.Empty<T>();

            // A queue of at most n items slides over the source, dropping its oldest item before
            // each new one once full, so the last n survive in order; e.g. 1, 2, 3, 4 with n = 2
            // yields 3, 4.
            var queue = new Queue<T>(n);
            foreach (var item in source)
            {
                if (queue.Count == n)
                    queue.Dequeue();

                queue.Enqueue(item);
            }

            return queue;
        }
        // --------------------
        // ATR Calculation
        // --------------------
        public decimal CalculateATR(List<decimal> priceHistory, int period = 14)
        {
            // Builds one true range per consecutive pair, so n prices give n − 1 ranges, then
            // averages the last period of them. It needs at least two prices, because Average
            // throws InvalidOperationException on an empty list.
            List<decimal> trueRanges = new List<decimal>();

            for (int i = 1; i < priceHistory.Count; i++)
            {
                // With one price per step, high and low are the same value, so tr1 is 0 and the
                // range is the absolute move from the previous price; e.g. 100, 102, 101 gives
                // ranges 2 and 1 and an ATR of 1.5.
                decimal high = priceHistory[i];        // assuming you have only close prices
                decimal low = priceHistory[i];
                decimal prevClose = priceHistory[i - 1];

                decimal tr1 = Math.Abs(high - low);
                decimal tr2 = Math.Abs(high - prevClose);
                decimal tr3 = Math.Abs(low - prevClose);

                trueRanges.Add(Math.Max(tr1, Math.Max(tr2, tr3)));
            }

            // Simple moving average of TR for ATR
            decimal atr = TakeLast(trueRanges, period).Average();
            return atr;
        }
        public decimal GetProfitTargetMultiplier()
        {
            return ProfitTargetMultiplier;
        }
        // --------------------
        // Update EMAs
        // --------------------
        private void UpdateEMAs()
        {
            // Each call recomputes the EMA over the whole current window and appends it, so a
            // second call on the same tick adds a duplicate point; UpdateMACD reads these values
            // and must run after this.
            if (priceHistory.Count >= ShortEMAPeriod)
            {
                decimal shortEMA = CalculateEMA(priceHistory, ShortEMAPeriod);
                shortTermEMA.Add(shortEMA);
            }

            if (priceHistory.Count >= LongEMAPeriod)
            {
                decimal longEMA = CalculateEMA(priceHistory, LongEMAPeriod);
                longTermEMA.Add(longEMA);
            }
        }
        // --------------------
        // Update MACD
        // --------------------
        private void UpdateMACD()
        {
            // Because the short period is the smaller one, the short series always has values once
            // the long one does; the signal line starts after SignalLinePeriod MACD values.
            if (shortTermEMA.Count > 0 && longTermEMA.Count > 0)
            {
                decimal macd = shortTermEMA.Last() - longTermEMA.Last();
                macdLine.Add(macd);

                // Calculate signal line (EMA of MACD)
                if (macdLine.Count >= SignalLinePeriod)
                {
                    decimal signal = CalculateEMA(macdLine, SignalLinePeriod);
                    signalLine.Add(signal);
                }
            }
        }
        // --------------------
        // Calculate Exponential Moving Average (EMA)
        // --------------------
        private decimal CalculateEMA(List<decimal> priceHistory, int period)
        {
            // A list shorter than period returns its last value instead of an average.
            if (priceHistory.Count < period)
                return priceHistory.Last();

            // Seeds with the simple average of the first period values, then smooths each later
            // value; e.g. period 3 gives multiplier 0.5, and 1, 2, 3, 4 seed at 2 and end at (4 −
            // 2) × 0.5 + 2 = 3. The input is the trimmed window, so the seed moves forward as old
            // prices drop out.
            decimal multiplier = 2.0m / (period + 1);
            decimal ema = priceHistory.Take(period).Average();

            for (int i = period; i < priceHistory.Count; i++)
            {
                ema = (priceHistory[i] - ema) * multiplier + ema;
            }

            return ema;
        }

        // --------------------
        // Safe ATR Wrapper
        // --------------------
        public decimal CalculateATR(int period = 14)
        {
            // Reads the instance window, so at least two stored prices are required.
            return CalculateATR(priceHistory, period);
        }

        public bool IsAboveMovingAverage(int period)
        {
            // Too few prices counts as not above; otherwise the newest price is compared with the
            // simple average of the last period prices.
            if (priceHistory.Count < period)
                return false;

            decimal ma = ComputeMovingAverage(period);

            return priceHistory.LastOrDefault() > ma;
        }
        // --------------------
        // Helper: Simple Moving Average
        // --------------------
        public decimal ComputeMovingAverage(int period)
        {
            // Returns 0 instead of an average when the window is shorter than period; e.g. period
            // 3 over ..., 10, 11, 12 gives 11.
            if (priceHistory.Count < period)
                return 0m;

            return priceHistory
                .Skip(priceHistory.Count - Math.Min(period, priceHistory.Count))
                .Average();
        }



        // --------------------
        // Price update logic
        // --------------------
        public void Update(decimal currentPrice)
        {
            // Zero is the unset marker; after the first price the extremes only widen, across the
            // whole session until Reset rather than just the 60-price window.
            if (LastHigh == 0 || currentPrice > LastHigh)
                LastHigh = currentPrice;

            if (LastLow == 0 || currentPrice < LastLow)
                LastLow = currentPrice;

            LastPrice = currentPrice; // <--- Important!

            // AddPrice runs after LastHigh is updated, so a new high lies 0 away from LastHigh and
            // is not added to the chart points.
            AddPrice(currentPrice);
        }

        
        /// <summary>
        /// Decision path that uses its own close-to-close ATR from the price window; it returns no
        /// signal and zero amounts until the window holds LongEMAPeriod prices. Its riskFactor
        /// grows with TotalProfit divided by the number of stored prices. The tuple's third element
        /// carries the ATR and the fourth the risk factor.
        /// </summary>
        public (bool buy, bool sell, decimal volatility, decimal atr, decimal dynamicAmount, decimal dynamicThreshold)
    UpdateNew(decimal currentPrice, decimal buyThreshold, decimal sellThreshold)
        {
            if (LastHigh == 0 || currentPrice > LastHigh)
                LastHigh = currentPrice;

            if (LastLow == 0 || currentPrice < LastLow)
                LastLow = currentPrice;

            bool shouldBuy = false, shouldSell = false;

            // The price is stored before the count check, so it takes part in this call's
            // indicators.
            AddPrice(currentPrice);

            // Default initialization
            decimal atr = 0, riskFactor = 0, dynamicAmount = 0, dynamicThreshold = 0;

            // The window is capped at 60, so once 26 prices have arrived this branch runs on every
            // tick.
            if (priceHistory.Count >= LongEMAPeriod)
            {
                UpdateEMAs();
                UpdateMACD();

                decimal currentMACD = macdLine.LastOrDefault();
                decimal currentSignal = signalLine.LastOrDefault();

                // This ATR is in price units: the average absolute move over the last ATRWindow
                // ticks.
                atr = CalculateATR(ATRWindow);  // your ATR function

                // Exposure scaling factor for position sizing
                riskFactor = 1m + (TotalProfit / Math.Max(1, priceHistory.Count)) * 0.5m;

                decimal positionTarget = atr > 0 ? (0.002m * CurrentBalance) * riskFactor / (ATRScalingFactor * atr) : 0m;

                // --- Dynamic trade amount / threshold ---
                decimal minTradeSize = Math.Max(15, CurrentBalance * 0.001m); // $15 floor
                // Scales the minimum trade by 1 plus ATR as a percent of price, clamped to 0.5–2;
                // e.g. balance 10,000 gives 15, ATR 200 at 40,000 is 0.5%, factor 1.5, amount 15 ×
                // 1.5 / 40,000 = 0.0005625 units.
                decimal dynamicATRFactor = Math.Min(2.0m, Math.Max(0.5m, (1 + (atr / currentPrice) * 100))); // clamp
                 dynamicAmount = minTradeSize * dynamicATRFactor / currentPrice;

                // Threshold is the scaled ATR as a percent of the last buy price, or of the
                // current price before any buy; e.g. 2.4 × 200 / 40,000 × 100 = 1.2.
                if (LastBuyPrice == 0)
                    dynamicThreshold = (ATRScalingFactor * atr / currentPrice) * 100;
                else
                    dynamicThreshold = (ATRScalingFactor * atr / LastBuyPrice) * 100;

                // Scales the threshold by (TotalProfit + CurrentBalance) / CurrentBalance, e.g.
                // profit 500 on 10,000 turns 1.2 into 1.26. CurrentBalance must be non-zero here,
                // or the division throws.
                decimal FinalTotal = (TotalProfit + CurrentBalance) * dynamicThreshold / CurrentBalance;
                if (TotalProfit == 0)
                    FinalTotal = (CurrentBalance) * dynamicThreshold / CurrentBalance;

                // Turns that percent into a quantity: 1.2 × 2.4 × 1 × 10,000 / 40,000 = 0.72 units
                // with risk factor 1.
                decimal dynamicAmount2 = FinalTotal * ATRScalingFactor * riskFactor * CurrentBalance / currentPrice;

                decimal FakeTotalBalance = CurrentBalance / currentPrice;

                // The larger alternative is capped at what the whole balance buys, then compared
                // with the ATR-scaled minimum; in the example min(0.25, 0.72) = 0.25 beats
                // 0.0005625.
                dynamicAmount = Math.Max(dynamicAmount,
                                   Math.Min(FakeTotalBalance, dynamicAmount2));

                // --- Buy decision ---
                if (PositionSize <= CurrentBalance * (buyThreshold / 100m) || PositionSize == 0)
                {
                    // Requires MACD above its signal and price above the newest short EMA; an
                    // empty signal line reads as 0 through LastOrDefault.
                    if (currentMACD > currentSignal && currentPrice > shortTermEMA.LastOrDefault())
                    {
                        shouldBuy = true;
                        // Cancels a buy within 0.5% of the last buy price, e.g. 40,000 against
                        // 40,150 is 0.37%; with LastBuyPrice 0 the gap is 100%, so the first buy
                        // passes.
                        decimal divergencePercent = Math.Abs(LastBuyPrice - currentPrice) / currentPrice * 100;
                        if (divergencePercent < 0.5m)
                            shouldBuy = false;
                    }
                }

                // --- Sell decision ---
                if (PositionSize >= CurrentBalance * (sellThreshold / 100m))
                    if (currentMACD < currentSignal && currentPrice < longTermEMA.LastOrDefault())
                        shouldSell = true;

                // --- Trailing stop based on ATR ---
                if (PositionSize <= 0)
                    TrailingStop = 0m;
                if (PositionSize > 0 && currentPrice > LastBuyPrice * ProfitTargetMultiplier)
                    TrailingStop = Math.Max(TrailingStop, currentPrice - (ATRScalingFactor * atr));

                // Math.Max makes the stop a ratchet that only rises once armed; e.g. buy 40,000,
                // price 42,100, ATR 200 sets 42,100 − 480 = 41,620, and any later price at or
                // below that sells.
                if (PositionSize > 0 && currentPrice <= TrailingStop)
                    shouldSell = true;
            }

            // Return all useful info
            return (shouldBuy, shouldSell, atr, riskFactor, dynamicAmount, dynamicThreshold);
        }

        /// <summary>
        /// Persists across calls and is shared by all UpdateNew variants; only their Math.Max lines
        /// assign it, apart from the three- and five-argument UpdateNew clearing it while no
        /// position is held.
        /// </summary>
        private decimal TrailingStop = 0m;




        /// <summary>
        /// Decision path driven by a market snapshot. The snapshot's ATR_Pct, or 0 without a
        /// snapshot, replaces the window ATR as both the threshold base and the trailing-stop
        /// distance, while the EMA and MACD series still come from the price window. The third
        /// tuple element carries that ATR_Pct and the fourth the risk factor.
        /// </summary>
        public (bool buy, bool sell, decimal volatility, decimal atr, decimal dynamicAmount, decimal dynamicThreshold)
    UpdateNew(
        decimal currentPrice,
        decimal buyThreshold,
        decimal sellThreshold,
        decimal vCryptoPlatformCost,
        TMarketStateEvaluator.MarketSnapshot market = null
    )
        {

            // -------------------- ORIGINAL VARIABLES (UNTOUCHED) --------------------
            if (LastHigh == 0 || currentPrice > LastHigh)
                LastHigh = currentPrice;

            if (LastLow == 0 || currentPrice < LastLow)
                LastLow = currentPrice;

            bool shouldBuy = false;
            bool shouldSell = false;

            AddPrice(currentPrice);

            // --- preserve snapshot but DO NOT let Vol_Final overwrite it ---
            decimal atr = (market != null) ? market.ATR_Pct : 0m;
            decimal vol = atr;

            // -------------------- DYNAMIC VARIABLES --------------------
            decimal riskFactor = 1.0m;                    // always defined
            decimal dynamicAmount = 0m;
            decimal dynamicThreshold = 0m;

            // -------------------- ORIGINAL BUY / SELL LOGIC (EMA + MACD) --------------------
         
            if (priceHistory.Count < LongEMAPeriod)
                return (shouldBuy, shouldSell, atr, riskFactor, dynamicAmount, dynamicThreshold);

            UpdateEMAs();
            UpdateMACD();

            decimal currentMACD = macdLine.LastOrDefault();
            decimal currentSignal = signalLine.LastOrDefault();

            // Both checks are false while their EMA series is empty, so no trend is read from
            // missing data.
            bool priceAboveShortEMA = shortTermEMA.Count > 0 && currentPrice > shortTermEMA.LastOrDefault();
            bool priceAboveLongEMA = longTermEMA.Count > 0 && currentPrice > longTermEMA.LastOrDefault();
            bool macdUpTrend = currentMACD > currentSignal;

            // Profit as a fraction of the first balance, clamped to ±50%, keeps riskFactor between
            // 0.75 and 1.25; e.g. 1,000 profit on 10,000 gives 0.1 and 1.05.
            decimal profitPercent = OriginalInvestment > 0
                ? MathUtils.Clamp(TotalProfit / OriginalInvestment, -0.5m, 0.5m)
                : 0m;

            riskFactor = 1.0m + profitPercent * 0.5m;

            // base threshold derived from market volatility
            decimal baseThreshold = atr * 1.5m;

            // minimum floor derived from platform cost
            decimal minThreshold = Math.Max(vCryptoPlatformCost + 0.15m, 0.8m);

            // Clamps the ATR-based threshold between the cost floor and 3 percent; e.g. ATR_Pct
            // 1.2 and cost 0.1 give 1.8 within [0.8, 3].
            dynamicThreshold = MathUtils.Clamp(baseThreshold, minThreshold, 3.0m);

            // Full bullish alignment narrows the threshold by 10% (1.8 → 1.62) and full bearish
            // alignment widens it by 10%; mixed signals leave it unchanged.
            if (priceAboveShortEMA && priceAboveLongEMA && macdUpTrend)
            {
                dynamicThreshold *= 0.9m;                   // narrow slightly when strong trend is going up
            }
            else if (!priceAboveShortEMA && !priceAboveLongEMA && !macdUpTrend)
            {
                dynamicThreshold *= 1.1m;                   // widen slightly when strong trend is going down
            }
            // Re-clamping keeps the trend adjustment inside the band, e.g. 0.8 × 0.9 goes back up
            // to 0.8.
            dynamicThreshold = MathUtils.Clamp(dynamicThreshold, minThreshold, 3.0m);

            // --- Dynamic position sizing ---
            decimal riskBudget = CurrentBalance * 0.002m * riskFactor;
            // Trade value is 0.2% of balance times riskFactor, at least 15; e.g. 10,000 and 1.05
            // give 21, so 21 / 40,000 = 0.000525 units.
            decimal tradeValue = Math.Max(15, riskBudget);
            dynamicAmount = currentPrice > 0 ? tradeValue / currentPrice : 0m;
            decimal maxAffordable = currentPrice > 0 && CurrentBalance > 0 ? CurrentBalance / currentPrice : 0m;
            // Caps the quantity at what the whole balance buys; a non-positive balance or price
            // forces it to 0.
            dynamicAmount = Math.Min(dynamicAmount, maxAffordable);

            // --- BUY / SELL logic ---
            decimal positionValue = currentPrice > 0 && PositionSize > 0 ? PositionSize * currentPrice : 0m;
            // Exposure is the position's money value against buyThreshold percent of balance; e.g.
            // 0.1 units at 40,000 is 4,000, allowed with buyThreshold 50 on 10,000.
            bool exposureAllowsBuy = PositionSize == 0 || positionValue <= CurrentBalance * (buyThreshold / 100m);
            bool trendAllowsBuy = macdUpTrend && priceAboveShortEMA;

            // Only buy again once price has dropped at least dynamicThreshold below the last buy
            bool dropAllowsBuy = true;
            // After a buy, another buy needs price at least dynamicThreshold percent below
            // LastBuyPrice, and any price at or above it is refused; e.g. 40,000 and 1.62 need
            // 39,352 or lower.
            if (LastBuyPrice > 0)
            {
                if (currentPrice >= LastBuyPrice)
                    dropAllowsBuy = false;
                else if ((LastBuyPrice - currentPrice) / LastBuyPrice * 100m < dynamicThreshold)
                    dropAllowsBuy = false;
            }

            if (exposureAllowsBuy && trendAllowsBuy && dropAllowsBuy)
                shouldBuy = true;

            // Sells need an open position worth at least sellThreshold percent of balance, MACD
            // below signal and price not above the long EMA.
            if (PositionSize > 0 && positionValue >= CurrentBalance * (sellThreshold / 100m) && !macdUpTrend && !priceAboveLongEMA)
                shouldSell = true;

            // The stop distance here is ATRScalingFactor times the snapshot's ATR_Pct taken as a
            // percent of price, and the stop arms only when a last buy price exists.
            if (PositionSize <= 0)
                TrailingStop = 0m;
            if (PositionSize > 0 && LastBuyPrice > 0 && currentPrice > LastBuyPrice * ProfitTargetMultiplier)
                TrailingStop = Math.Max(TrailingStop, currentPrice - (ATRScalingFactor * vol * currentPrice / 100m));

            // TrailingStop > 0 keeps a stop that was never armed from firing.
            if (PositionSize > 0 && TrailingStop > 0 && currentPrice <= TrailingStop)
                shouldSell = true;

            // -------------------- FINAL RETURN (UNCHANGED) --------------------
            return (shouldBuy, shouldSell, vol, riskFactor, dynamicAmount, dynamicThreshold);
        }
        /// <summary>
        /// Uses the same threshold and sizing rules as the five-argument UpdateNew, but exposure
        /// compares the raw PositionSize with buyThreshold percent of balance. Once a position or a
        /// last buy exists, price must sit at least dynamicThreshold percent below both LastHigh
        /// and LastBuyPrice, and a price at or above either reference passes that half of the
        /// check.
        /// </summary>
        public (bool buy, bool sell, decimal volatility, decimal atr, decimal dynamicAmount, decimal dynamicThreshold)
    UpdateNewOld2(
        decimal currentPrice,
            decimal buyThreshold,
            decimal sellThreshold,
            decimal vCryptoPlatformCost,
            TMarketStateEvaluator.MarketSnapshot market = null
    )
        {

            // -------------------- ORIGINAL VARIABLES (UNTOUCHED) --------------------
            if (LastHigh == 0 || currentPrice > LastHigh)
                LastHigh = currentPrice;

            if (LastLow == 0 || currentPrice < LastLow)
                LastLow = currentPrice;

            bool shouldBuy = false;
            bool shouldSell = false;

            AddPrice(currentPrice);

            // --- preserve snapshot but DO NOT let Vol_Final overwrite it ---
            decimal atr = (market != null) ? market.ATR_Pct : 0m;
            decimal vol = atr;

            // -------------------- DYNAMIC VARIABLES --------------------
            decimal riskFactor = 1.0m;                    // always defined
            decimal dynamicAmount = 0m;
            decimal dynamicThreshold = 0m;

            // -------------------- ORIGINAL BUY / SELL LOGIC (EMA + MACD) --------------------

            if (priceHistory.Count < LongEMAPeriod)
                return (shouldBuy, shouldSell, atr, riskFactor, dynamicAmount, dynamicThreshold);

            UpdateEMAs();
            UpdateMACD();

            decimal currentMACD = macdLine.LastOrDefault();
            decimal currentSignal = signalLine.LastOrDefault();

            bool priceAboveShortEMA = shortTermEMA.Count > 0 && currentPrice > shortTermEMA.LastOrDefault();
            bool priceAboveLongEMA = longTermEMA.Count > 0 && currentPrice > longTermEMA.LastOrDefault();
            bool macdUpTrend = currentMACD > currentSignal;

            decimal profitPercent = OriginalInvestment > 0
                ? MathUtils.Clamp(TotalProfit / OriginalInvestment, -0.5m, 0.5m)
                : 0m;

            riskFactor = 1.0m + profitPercent * 0.5m;

            // base threshold derived from market volatility
            decimal baseThreshold = atr * 1.5m;

            // minimum floor derived from platform cost
            decimal minThreshold = Math.Max(vCryptoPlatformCost + 0.15m, 0.8m);

            dynamicThreshold = MathUtils.Clamp(baseThreshold, minThreshold, 3.0m);

            if (priceAboveShortEMA && priceAboveLongEMA && macdUpTrend)
            {
                dynamicThreshold *= 0.9m;                   // narrow slightly when strong trend is going up
            }
            else if (!priceAboveShortEMA && !priceAboveLongEMA && !macdUpTrend)
            {
                dynamicThreshold *= 1.1m;                   // widen slightly when strong trend is going down
            }

            dynamicThreshold = MathUtils.Clamp(dynamicThreshold, minThreshold, 3.0m);

            // --- Dynamic position sizing ---
            decimal riskBudget = CurrentBalance * 0.002m * riskFactor;
            decimal tradeValue = Math.Max(15, riskBudget);
            dynamicAmount = currentPrice > 0 ? tradeValue / currentPrice : 0m;
            decimal maxAffordable = currentPrice > 0 && CurrentBalance > 0 ? CurrentBalance / currentPrice : 0m;
            dynamicAmount = Math.Min(dynamicAmount, maxAffordable);

            // --- Original BUY / SELL logic ---
            bool exposureAllowsBuy = PositionSize <= CurrentBalance * (buyThreshold / 100m) || PositionSize == 0;
            bool trendAllowsBuy = macdUpTrend && priceAboveShortEMA;
            bool dynamicChangeAllowed = true;

            if (PositionSize > 0 || LastBuyPrice > 0)
            {
                // Ensure price is at least dynamicThreshold below the profit high
                bool priceNotAtProfitHigh = true;
                // LastHigh already includes this price, so a new high is an equal price and
                // passes; e.g. high 42,000 and threshold 1.62 need 41,319.6 or lower.
                if (LastHigh > 0 && currentPrice < LastHigh)
                {
                    decimal dropFromProfitHigh = (LastHigh - currentPrice) / LastHigh * 100m;
                    priceNotAtProfitHigh = dropFromProfitHigh >= dynamicThreshold;
                }

                // Ensure price is at least dynamicThreshold below the last buy price
                bool priceBelowBuyThreshold = true;
                // A price above LastBuyPrice passes here; e.g. last buy 40,000 and price 39,500 is
                // a 1.25% drop, which fails a 1.62 threshold.
                if (LastBuyPrice > 0 && currentPrice < LastBuyPrice)
                {
                    decimal dropFromBuy = (LastBuyPrice - currentPrice) / LastBuyPrice * 100m;
                    priceBelowBuyThreshold = dropFromBuy >= dynamicThreshold;
                }

                // Only allow dynamic changes if both conditions are met
                dynamicChangeAllowed = priceNotAtProfitHigh && priceBelowBuyThreshold;
            }

            if (exposureAllowsBuy && trendAllowsBuy && dynamicChangeAllowed)
                shouldBuy = true;

            // Compares the quantity directly with sellThreshold percent of balance, together with
            // the bearish MACD and long-EMA conditions.
            if (PositionSize >= CurrentBalance * (sellThreshold / 100m) && !macdUpTrend && !priceAboveLongEMA)
                shouldSell = true;

            if (PositionSize > 0 && LastBuyPrice > 0 && currentPrice > LastBuyPrice * ProfitTargetMultiplier)
                TrailingStop = Math.Max(TrailingStop, currentPrice - (ATRScalingFactor * vol));

            if (PositionSize > 0 && TrailingStop > 0 && currentPrice <= TrailingStop)
                shouldSell = true;

            // -------------------- FINAL RETURN (UNCHANGED) --------------------
            return (shouldBuy, shouldSell, vol, riskFactor, dynamicAmount, dynamicThreshold);
        }

        /// <summary>
        /// Builds its threshold band from the snapshot. The floor comes from platform cost and
        /// ATR_Pct and is adjusted by StableUp, StableDown and Vol_Final, while the cap comes from
        /// ATR_Pct. Trade size is the larger of an ATR-scaled minimum and a risk-scaled target.
        /// Without a snapshot, ATR, Vol_Final and both flags read as 0 or false.
        /// </summary>
        public (bool buy, bool sell, decimal volatility, decimal atr, decimal dynamicAmount, decimal dynamicThreshold)
UpdateNewOld(
    decimal currentPrice,
    decimal buyThreshold,
    decimal sellThreshold,
    decimal vCryptoPlatformCost,
    TMarketStateEvaluator.MarketSnapshot market = null
)
{

    // -------------------- ORIGINAL VARIABLES (UNTOUCHED) --------------------
    if (LastHigh == 0 || currentPrice > LastHigh)
        LastHigh = currentPrice;

    if (LastLow == 0 || currentPrice < LastLow)
        LastLow = currentPrice;

    bool shouldBuy = false;
    bool shouldSell = false;

    AddPrice(currentPrice);

    // --- preserve snapshot but DO NOT let Vol_Final overwrite it ---
    decimal atr = market != null ? market.ATR_Pct : 0m;

    // -------------------- DYNAMIC VARIABLES --------------------
    decimal riskFactor = 1.0m;                    // always defined
    decimal dynamicAmount = 0m;
    decimal dynamicThreshold = 0m;

    // -------------------- ORIGINAL BUY / SELL LOGIC (EMA + MACD) --------------------
    if (priceHistory.Count >= LongEMAPeriod)
    {
        UpdateEMAs();
        UpdateMACD();

        decimal currentMACD = macdLine.LastOrDefault();
        decimal currentSignal = signalLine.LastOrDefault();

        // Market-based indicators
        decimal atrOriginal = market != null ? market.ATR_Pct : 0m;

        // --- Risk scaling ---
        decimal profitPercent = OriginalInvestment > 0
            ? MathUtils.Clamp(TotalProfit / OriginalInvestment, -0.5m, 0.5m)
            : 0m;

        riskFactor = 1.0m + profitPercent * 0.5m;

        // --- Dynamic base height derived from ATR ---
        dynamicThreshold = atrOriginal * 1.8m;

        // --- Market-state influence ---
        bool stableUp = market != null && market.StableUp;
        // Vol_Final is used only with a snapshot; otherwise the ATR_Pct fallback applies.
        bool stableDown = market != null && market.StableDown;
        decimal MarketVolOrAtr = market != null ? market.Vol_Final : atrOriginal;

        // --- Compute defensive minimum (never below safe bound) ---
        decimal GoodMinimum = vCryptoPlatformCost + (vCryptoPlatformCost / 2) + 0.1m;
        // The floor is the larger of 1.5 × cost + 0.1 and 1.2 × ATR_Pct; e.g. cost 0.1 and ATR_Pct
        // 1.0 give 1.2, lowered to 1.08 in a calm uptrend or raised to 1.38 when StableDown or
        // Vol_Final above 2.
        decimal BaseMinimal = atrOriginal * 1.2m;
        decimal minRequired = Math.Max(GoodMinimum, BaseMinimal);

        // --- Market-adjusted minimum ---
        if (stableUp && MarketVolOrAtr < 1.0m)
            minRequired *= 0.9m;   // less buffer in calm uptrend
        else if (stableDown || MarketVolOrAtr > 2.0m)
            minRequired *= 1.15m;  // more buffer in turbulence

        // --- Dynamic max cap ---
        decimal superMaxWanted = 2.2m;
        // The cap is 2.2 plus 1.5 × ATR_Pct limited to 1.3, clamped between floor + 0.2 and 3.5;
        // with ATR_Pct 1.0 that is 3.5.
        decimal avgBasedMaxCap = Math.Min(atrOriginal * 1.5m, 1.3m);
        decimal maxAllowed = MathUtils.Clamp(
            superMaxWanted + avgBasedMaxCap,
            minRequired + 0.2m,
            3.5m
        );

        // --- Trend alignment adjustments ---
        bool priceAboveShortEMA = shortTermEMA.Count > 0 ? currentPrice > shortTermEMA.LastOrDefault() : false;
        bool priceAboveLongEMA = longTermEMA.Count > 0 ? currentPrice > longTermEMA.LastOrDefault() : false;
        bool MacdUpTrend = currentMACD > currentSignal;

        // Starting from 1.8 × ATR_Pct, full bullish alignment multiplies by 0.9 and full bearish
        // alignment by 1.15; both cannot hold at once.
        if (priceAboveShortEMA && priceAboveLongEMA && MacdUpTrend)
        {
            dynamicThreshold *= 0.9m;                   // narrow slightly when strong trend is going up
        }
        if (!priceAboveShortEMA && !priceAboveLongEMA && !MacdUpTrend)
        {
            dynamicThreshold *= 1.15m;                  // widen slightly when strong trend is going down
        }

        // --- Final guarded clamp ---
        if (LastBuyPrice > 0 && Math.Abs(currentPrice - LastBuyPrice) / LastBuyPrice * 100m < 0.40m)
        {
            // Within 0.40% of the last buy, the threshold is lifted to at least floor + 0.1, e.g.
            // 1.3 with the 1.2 floor.
            dynamicThreshold = Math.Max(dynamicThreshold, minRequired + 0.1m);
        }

        // Keeps the trend and proximity adjustments inside the band; e.g. 1.8 stays 1.8 within
        // [1.2, 3.5].
        dynamicThreshold = MathUtils.Clamp(dynamicThreshold, minRequired, maxAllowed);

        // --- Dynamic position sizing ---
        decimal minTradeSize = Math.Max(15, CurrentBalance * 0.001m);
        // ATR_Pct is divided by 100 before adding 1, so a 1% ATR gives 1.01, and the clamp binds
        // only below −50 or above 100. The minimum is then 15 × 1.01 / 40,000 ≈ 0.000379 units,
        // with prices below 1 treated as 1.
        decimal dynamicAtrMultiplier = MathUtils.Clamp(1 + atrOriginal / 100, 0.5m, 2.0m);

        decimal finalAmount = minTradeSize * dynamicAtrMultiplier / Math.Max(1m, currentPrice);

        decimal positionCalc = (0.002m * CurrentBalance) * riskFactor;
        // The risk budget is divided by 0.5 + ATR_Pct/100, e.g. 20 / 0.51 ≈ 39.22, then converted
        // to units: 39.22 / 40,000 ≈ 0.00098.
        if (atrOriginal > 0)
            positionCalc /= (0.5m + atrOriginal / 100);

        decimal positionTarget = currentPrice > 0 ? positionCalc / currentPrice : 0m;
        decimal affordableTarget = currentPrice > 0 ? CurrentBalance / currentPrice : 0m;

        // The target is capped at what the balance buys, then the larger of it and the minimum
        // wins; 0.00098 beats 0.000379 in the example.
        dynamicAmount = Math.Max(finalAmount, Math.Min(affordableTarget, positionTarget));

        // --- Original BUY / SELL logic ---
        if ((PositionSize <= CurrentBalance * (buyThreshold / 100m) || PositionSize == 0)
            && MacdUpTrend && priceAboveShortEMA)
        {
            shouldBuy = true;

            // Drops a buy within 0.35% of the last buy price, measured against the current price;
            // the first buy passes because LastBuyPrice is 0.
            if (LastBuyPrice > 0 && Math.Abs(LastBuyPrice - currentPrice) / currentPrice * 100 < 0.35m)
                shouldBuy = false;
        }

        if (PositionSize >= CurrentBalance * (sellThreshold / 100m)
            && !MacdUpTrend && !priceAboveLongEMA)
            shouldSell = true;

        // The stop distance here is ATRScalingFactor times ATR_Pct.
        if (PositionSize > 0 && LastBuyPrice > 0
            && currentPrice > LastBuyPrice * ProfitTargetMultiplier)
            TrailingStop = Math.Max(TrailingStop, currentPrice - (ATRScalingFactor * atr));

        if (PositionSize > 0 && TrailingStop > 0 && currentPrice <= TrailingStop)
            shouldSell = true;
    }

    // -------------------- FINAL RETURN (UNCHANGED) --------------------
    return (shouldBuy, shouldSell, atr, riskFactor, dynamicAmount, dynamicThreshold);
}








        /// <summary>
        /// Clears the high/low and last trade markers and TotalProfit. The price window,
        /// indicators, events, PositionSize, OriginalInvestment, the VWAP tracker and the tick
        /// counter are kept, so later ticks continue the index numbering.
        /// </summary>
        public void Reset()
        {
            LastHigh = (decimal)0;
            LastLow = (decimal)0;
            LastSellPrice = 0m;
            LastBuyPrice = 0m;
            TotalProfit = (decimal)0;
        }
        /// <summary>
        /// Empties both event lists without touching PositionSize or the VWAP tracker.
        /// </summary>
        public void mInitBuySellEvents()
        {
            buyEvents.Clear();
            sellEvents.Clear();
        }


        /// <summary>
        /// Called once per tick by every update path; the order is append, number, timestamp, chart
        /// point, then trim the 60-price window and the 5000-point list.
        /// </summary>
        public void AddPrice(decimal price)
        {
            priceHistory.Add(price);

            // Increment index
            indexseq++;
            // Indexer assignment overwrites an existing key instead of throwing.
            timeIndex[indexseq] = DateTime.UtcNow;

            // Add significant price points
            if (Math.Abs(price - LastHigh) > 20)
            {
                // Records only prices more than 20 price units from LastHigh; with LastHigh
                // 40,000, 39,975 is stored as 39975 and 39,990 is skipped.
                priceAll.Add((indexseq, Math.Round(price, 0),1));
            }

            // Maintain rolling volatility window
            if (priceHistory.Count > VolatilityPeriod)
                priceHistory.RemoveAt(0);

            // Maintain rolling history window
            if (priceAll.Count > MAX_POINTS)
            {
                // At most one point is added per call, so removing one keeps the list at
                // MAX_POINTS. Its timestamp goes too, with those of earlier uncharted ticks, and
                // Math.Max stops _baseIndex from moving back.
                int removedIndex = priceAll[0].index;
                priceAll.RemoveAt(0);
                timeIndex.Remove(removedIndex);

                // Advance the window start
                for (int i = _baseIndex; i < removedIndex; i++)
                    timeIndex.Remove(i);
                _baseIndex = Math.Max(_baseIndex, removedIndex);

                // Trim buy/sell events that fall before the window start
                buyEvents.RemoveAll(b => b.index < _baseIndex);
                sellEvents.RemoveAll(s => s.index < _baseIndex);
            }
        }
        
        /// <summary>
        /// Stores the same data without event trimming or _baseIndex upkeep; Dictionary.Add throws
        /// ArgumentException if the index is already present.
        /// </summary>
        public void AddPriceOld(decimal price)
        {
            priceHistory.Add(price);

            indexseq = indexseq + 1;
            if (Math.Abs(price - LastHigh) > 20)
            {
                priceAll.Add((indexseq, Math.Round(price, 0),1));
            }
            timeIndex.Add(indexseq, DateTime.UtcNow);

            if (priceHistory.Count > VolatilityPeriod)
            {
                priceHistory.RemoveAt(0);
            }

            if (priceAll.Count > MAX_POINTS)
            {
                timeIndex.Remove(priceAll[0].index);
                priceAll.RemoveAt(0);
            }



        }
        /// <summary>
        /// Pairs the current percent-change volatility with an ATR over period ticks, scaled by
        /// VolatilityThreshold percent; e.g. ATR 150 and threshold 10 give variation 15. The window
        /// needs at least two prices.
        /// </summary>
        public void ComputeVolatilityVariation(int period, decimal VolatilityThreshold)
        {
            decimal volatility = GetVolatility();
            decimal atr = CalculateATR(period);
            // dynamic variation threshold settings 
             decimal variation = atr * (VolatilityThreshold / 100);
            AddVolatilityVariation(volatility, variation);
        }
        public void AddVolatilityVariation(decimal volatility,decimal variation)
        {
            // A non-positive volatility is stored as 0.1, so every call adds one entry and later
            // percent changes never divide by 0; a non-positive variation is not stored, so the
            // two lists can differ in length.
            if (volatility > 0)
                volatilityHistory.Add(volatility);
            else
                volatilityHistory.Add(0.1m);

            if (variation > 0)
                variationHistory.Add(variation);

            // Trimming keys on volatilityHistory: past 60 entries, the oldest of each list is
            // dropped, which through this method keeps variationHistory no longer than
            // volatilityHistory.
            if (volatilityHistory.Count > VolatilityPeriod)
            {
                volatilityHistory.RemoveAt(0);
                if (variationHistory.Count > 0)
                    variationHistory.RemoveAt(0);
            }

        }
        public decimal GetVariationDeviation()
        {
            if (variationHistory.Count < 2)
                return 0;

            List<decimal> percentChanges = new List<decimal>();

            // Builds consecutive percent changes; e.g. 10, 11, 9.9 give 10 and −10, mean 0,
            // squared sum 200 over 1, result about 14.14.
            for (int i = 1; i < variationHistory.Count; i++)
            {
                decimal prev = variationHistory[i - 1];
                decimal curr = variationHistory[i];

                // Percentage change between consecutive variation values
                decimal change = ((curr - prev) / prev) * 100;
                percentChanges.Add(change);
            }

            // Compute standard deviation of percentage changes
            decimal averageChange = percentChanges.Average();
            decimal stdDev = 0;
            try
            {
                // With exactly two entries the divisor Count − 1 is 0, the DivideByZeroException
                // is caught and 0 is returned, so a non-zero result needs three entries.
                stdDev = (decimal)Math.Sqrt((double)(percentChanges.Sum(c => (c - averageChange) * (c - averageChange)) / (percentChanges.Count - 1)));
            }
            catch
            {
                return 0;
            }

            return stdDev;
        }
        public decimal GetVariationAvg()
        {
            // Fewer than two entries return 0, the same value as a zero average.
            if (variationHistory.Count < 2)
                return 0;

            return variationHistory.Average();

        }
        public decimal GetVolatilityAvg()
        {
            if (volatilityHistory.Count < 2)
                return 0;

            return volatilityHistory.Average();

        }
        public decimal GetVolatiltyDeviation()
        {
            if (volatilityHistory.Count < 2)
                return 0;

            List<decimal> percentChanges = new List<decimal>();

            for (int i = 1; i < volatilityHistory.Count; i++)
            {
                decimal prev = volatilityHistory[i - 1];
                decimal curr = volatilityHistory[i];

                // Percentage change between consecutive volatility values
                decimal change = 0;
                // A zero previous value makes decimal division throw; the catch records that step
                // as a 0 change.
                try

                {
                    change = ((curr - prev) / prev) * 100;
                }catch
                {
                    change = 0;
                }
                percentChanges.Add(change);
            }

            // Compute standard deviation of percentage changes
            decimal averageChange = percentChanges.Average();
            decimal stdDev = 0;
            try
            {
                // Same rule as GetVariationDeviation: one change means a zero divisor, caught and
                // returned as 0.
                stdDev = (decimal)Math.Sqrt((double)(percentChanges.Sum(c => (c - averageChange) * (c - averageChange)) / (percentChanges.Count - 1)));
            }
            catch
            {
                return 0;
            }

            return stdDev;
        }
        public bool IsStableProfitZone(decimal entryPrice, decimal currentPrice, decimal gainPercent, int window = 5)
        {
            if (priceHistory.Count < window)
                return false;

            // Returns true when all of the last window prices exceed entryPrice and their range is
            // above 0.4% of it; e.g. entry 100 with 101 to 101.6 is 0.6%, so true.
            var recent = priceHistory.Skip(priceHistory.Count - window).ToList();
            decimal minRecent = recent.Min();
            decimal maxRecent = recent.Max();

            bool sustained = recent.All(p => p > entryPrice);
            bool stable = (maxRecent - minRecent) / entryPrice * 100 <= 0.4m;

            return sustained && !stable; // profit exists but volatile → don't sell yet
        }

        public bool IsStableBuyingZone(decimal entryPrice, decimal currentPrice, decimal gainPercent, int window = 5)
        {
            if (priceHistory.Count < window)
                return false;

            var recent = priceHistory.Skip(priceHistory.Count - window).ToList();
            decimal minRecent = recent.Min();
            decimal maxRecent = recent.Max();

            bool sustained = recent.All(p => p > entryPrice);
            // Returns true when those prices exceed entryPrice within 0.9% of it; e.g. entry 100
            // with 100.5 to 101.2 is 0.7%, so true.
            bool stable = (maxRecent - minRecent) / entryPrice * 100 <= 0.9m;

            return sustained && stable; // prices held above entry within a narrow range
        }
        public bool IsStableUptrend(int lookback = 10, decimal maxVolatility = 1.5m)
        {
            if (priceHistory == null || priceHistory.Count < lookback + 1)
                return false;

            // Take the last `lookback` prices and compute upward momentum
            var recent = priceHistory.Skip(priceHistory.Count - lookback).ToList();
            // The summed differences telescope to last minus first price of the window, so only
            // the endpoints matter; e.g. 100, 99, 103 sums to +3.
            decimal upwardMomentum = 0m;
            for (int i = 1; i < recent.Count; i++)
            {
                upwardMomentum += (recent[i] - recent[i - 1]);
            }

            // Measured over the whole window of up to 60 prices, in percent, so maxVolatility 1.5
            // means a 1.5% standard deviation of tick moves.
            decimal volatility = GetVolatility();

            // Uptrend is considered "stable" when momentum is positive and volatility is low
            return (upwardMomentum > 0) && (volatility < maxVolatility);
        }

        /// <summary>
        /// Standard deviation of the percentage changes between consecutive prices
        /// </summary>
        public decimal GetVolatility()
        {
            if (priceHistory.Count < 2)
                return 0;

            
            
            List<decimal> percentChanges = new List<decimal>();

            for (int i = 1; i < priceHistory.Count; i++)
            {
                decimal prev = priceHistory[i -1 ];
                decimal curr = priceHistory[i];

                // Percentage change between consecutive prices
               decimal change = 0;
                // Pairs whose previous price is not positive are skipped, so no division by zero
                // happens here.
                if (prev > 0)
                {
                    change = ((curr - prev) / prev) * 100;
                    percentChanges.Add(change);
                }
                
            }

            // Compute standard deviation of percentage changes
            decimal averageChange = percentChanges.Average();
            decimal stdDev = 0;
            try
            {
                // Sample formula: e.g. 100, 101, 100 give changes 1 and about −0.990, mean about
                // 0.005, result about 1.407; two prices give a zero divisor, caught and returned
                // as 0.
                stdDev = (decimal)Math.Sqrt((double)(percentChanges.Sum(c => (c - averageChange) * (c - averageChange)) / (percentChanges.Count - 1)));
            }
            catch
            {
                return 0;
            }

            return stdDev;
        }



        /// <summary>
        /// These return the live lists, so callers can read later updates and can also change the
        /// tracker's state through them.
        /// </summary>
        public List<(int index, decimal Value, decimal EMA)> GetPriceHistoryAll() => priceAll;
        public List<decimal> GetVolatilityHistory() => volatilityHistory;
        public List<decimal> GetVariationHistory() => variationHistory;
        public List<(int index, decimal price, decimal q)> GetBuyEvents() => buyEvents;
        public List<(int index, decimal price, decimal q)> GetSellEvents()=> sellEvents;
        // Called when you execute a BUY
        public void mAddBuyEvent(int index, decimal price, int quantity)
        {
            // Stores the event at the caller's index; if nothing was held before, the VWAP tracker
            // restarts from this fill. PositionSize and LastBuyPrice are not changed.
            buyEvents.Add((index, price, quantity));
            if (PositionQty <= 0) { _posVwap.Reset(); }
            _posVwap.OnBuyFill(price, quantity);
        }

        // Called when you execute a SELL
        public void mAddSellEvent(int index, decimal price, decimal quantity)
        {
            // Records the sell at the caller's index and reduces the VWAP tracker; PositionSize
            // and LastSellPrice are not changed.
            sellEvents.Add((index, price, quantity));
            _posVwap.OnSellFill(price, quantity);
        }
        // Expose the dictionary as a public property
        public Dictionary<int, DateTime> TimeIndex => timeIndex;
        public void mAddBuyEvent(decimal price, decimal quantity)
        {
            // Tags the buy with the current indexseq to match the newest price; the event list
            // gets whole-unit values, while PositionSize and the VWAP tracker get exact ones.
            // LastBuyPrice drives re-entry and trailing stops.
            buyEvents.Add((indexseq, Math.Round(price, 0),Math.Round(quantity,0)));
            PositionSize = PositionSize + quantity;
            LastBuyPrice = price;
            if (PositionQty <= 0) { _posVwap.Reset(); }
            _posVwap.OnBuyFill(price, quantity);
        }
        // Called when you execute a SELL
        public void mAddSellEvent(decimal price, decimal quantity)
        {
            // Mirrors the decimal buy overload: whole-unit event at indexseq, PositionSize reduced
            // by the exact quantity, and LastSellPrice recorded.
            sellEvents.Add((indexseq, Math.Round(price, 0), Math.Round(quantity, 0)));
            PositionSize = PositionSize - quantity;
            LastSellPrice = price;
            _posVwap.OnSellFill(price, quantity);
        }
        public decimal GetCurrentPrice()
        {
            // Newest stored price, or 0 when the window is empty; unlike LastPrice it also
            // reflects prices from UpdateNew.
            return priceHistory.LastOrDefault();
        }
    }


}
