/*
 * Fronts a Binance USDT futures account for the trading bot. The constructor unprotects the stored
 * API key pair and builds the exchange service, price tracker, simulation objects and trade-flow
 * store. The DCA, sell, stop-loss and trailing-stop services are created afterwards, either from
 * defaults or from stored levels. Most async methods pass straight through to the exchange
 * service. The open and close paths add ordering around it: they check the live position first and
 * remove leftover conditional TP/SL orders before an open and after a successful close. Successful
 * opens and scale-ins are recorded in FuturesTracker, whose record id links later scale-ins to the
 * original entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GallaVia;
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Futures;
using CryptoExchange.Net.CommonObjects;
using CryptoExchange.Net.Objects;
using BridaVio.Advisory;
using MeldaNo.Logger;



namespace GallaVia
{
    public partial class TBotController
    {
        private const bool LOG_BOT_DEBUG = true;

        private TBinanceService binance;
        private TDcaService dca;
        private TBridaVioLicenseManager cryptoLicenseManager;
        private TSellService sellService;
        private TStopLossService stopLossService;
        private TTrailingStopService traiStopService;
        private TPriceTracker priceTracker;
        private TTradeFlowManager tradeFlows;
        private TMonteCarloTrade monteCarloSimulator;
        private TMonteCarloSetting monteCarloSetting;
        private string fEmailRecipient;
        public string EmailRecipient=> fEmailRecipient;

        public TDcaService DCA => dca;
        public TPriceTracker PriceTracker => priceTracker;
        public TSellService SellService => sellService;
        public TStopLossService StopLossService => stopLossService;
        public TTrailingStopService TrailingStopService => traiStopService;
        /// <summary>
        /// Each read runs mGetDcaSell and waits on its task, so the calling thread blocks until the
        /// result arrives.
        /// </summary>
        public TDcaSellData DcaSelldata => mGetDcaSell().Result;

        public TTradeFlowManager Trades => tradeFlows;
        public TMonteCarloTrade MonteCarloSimulator => monteCarloSimulator;

        public TMonteCarloSetting MonteCarloSetting => monteCarloSetting;

        public int MaxAllowTradesPerDay {
            get; set;
        }

        public decimal CryptoPlatformCost {
            get; set;
        } 
        public decimal VolatilityThreshold { get; set; }

        private TVolatilityAnalyzer.VolatilityThresholdSmoother _volSmoother;
        private decimal LastBuyPrice;
        private decimal _maxcashInvestment;
        /// <summary>
        /// The constructor always assigns priceTracker, so after construction this returns the
        /// tracker's PositionSize. If the field were null, .Value on the empty nullable would throw
        /// InvalidOperationException.
        /// </summary>
        public decimal PositionSizeUSD => (priceTracker?.PositionSize).Value;
        public decimal MaxCashInvestment
        {
            get { return _maxcashInvestment; }
            set { _maxcashInvestment= value; }
        }
        
        public DateTime StartupDate { get; set; }
        public DateTime TradingStartDate { get; set; }
        public decimal SellThreshold { get; set; } = 0;
        public decimal BuyThreshold { get; set; } = 0;
        public string LicenseyKey { get; set; }
        public string EmailAdvisory { get; set; }
        public bool BlockByRemoteAdmin { get; set; } = false;
        public string BlockRemoteReason { get; set; }
        
        
        /// <summary>
        /// Check the current price of the given symbol
        /// </summary>
        public async Task<decimal?> mCheckPrice(string symbol)
        {
            return await binance.mGetCurrentBtcPriceAsync(symbol);
        }

        /// <summary>
        /// Converts raw exchange fills into exposure fills ordered oldest first. A null sequence
        /// gives an empty list, and null entries are dropped.
        /// </summary>
        private static List<TFuturesExposureFill> mNormalizeUserTrades(IEnumerable<BinanceFuturesUsdtTrade> trades)
        {
            if (trades == null)
            {
                return  [];
                    
            }

            // Non-UTC timestamps, including Unspecified ones, go through ToUniversalTime, which
            // treats them as local time. Quantity is made positive and the direction is kept only
            // in IsBuy. For example, a sell fill with quantity -0.5 at 60000 becomes IsBuy false,
            // Quantity 0.5, Price 60000. OrderBy keeps fills with equal times in their incoming
            // order.
            return trades
                .Where(x => x != null)
                .Select(x => new TFuturesExposureFill
                {
                    TimeUtc = x.Timestamp.Kind == DateTimeKind.Utc ? x.Timestamp : x.Timestamp.ToUniversalTime(),
                    IsBuy = x.Side == OrderSide.Buy,
                    Quantity = Math.Abs(x.Quantity),
                    Price = x.Price,
                    OrderId = x.OrderId
                })
                .OrderBy(x => x.TimeUtc)
                .ToList();
        }

        public TFuturesTradeTracker FuturesTracker { get; }= new TFuturesTradeTracker();
        /// <summary>
        /// Starts with one free slot, so at most one caller can hold it at a time.
        /// </summary>
        private readonly SemaphoreSlim _futuresStateGate = new SemaphoreSlim(1, 1);
        
        List<decimal> _positive_trends = new();
        private readonly object _lockCandles = new();
        private List<TCandle> _recentCandles = [];
        private DateTime _lastCandleRefreshUtc = DateTime.MinValue;
        private readonly object _candleCacheLock = new();
        /// <summary>
        /// Keys compare ordinal and case-insensitively, so "btcusdt" and "BTCUSDT" share one cache
        /// entry. The semaphore dictionary below uses the same comparer so that both stay keyed
        /// alike.
        /// </summary>
        private readonly Dictionary<string, CandleCacheEntry> _candleCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, SemaphoreSlim> _candleCacheSemaphores = new(StringComparer.OrdinalIgnoreCase);
       
       /// <summary>
       /// Requires a license manager with a logged-in user and throws a plain Exception otherwise.
       /// The constructor loads dca, sellService, stopLossService and traiStopService from the
       /// saved level files (mLoadTriggers); mInitDefaultTriggers replaces them with defaults.
       /// </summary>
       public TBotController(TBridaVioLicenseManager vcryptoLicenseManager)
        {

            cryptoLicenseManager = vcryptoLicenseManager;
            if ((cryptoLicenseManager== null) || (cryptoLicenseManager.BridaVioUser == null))
                throw new Exception("You need to have a valid Renlevex CryptoUser. \nGo to Renlevex CryptoUser Info Screen and create a user if not created yet or login to your account");
            // The stored keys are base64 text of protected bytes. Each is decoded and then
            // unprotected through TDpapiHelper before the exchange service is built with them.
            string decApiKey = TDpapiHelper.mUnprotect(Convert.FromBase64String(cryptoLicenseManager.BridaVioUser.BAKey));
            string decApiSecret = TDpapiHelper.mUnprotect(Convert.FromBase64String(cryptoLicenseManager.BridaVioUser.BSKey));
            var UserEmail = cryptoLicenseManager.BridaVioUser.UserEmail;
            binance = new TBinanceService(decApiKey, decApiSecret, false);
            priceTracker = new TPriceTracker();
            monteCarloSetting = new TMonteCarloSetting();
            monteCarloSimulator = new TMonteCarloTrade(monteCarloSetting);
            MeldaNo.Logger.TLogger.mLog("Loading Level Storage");
            mLoadTriggers();
            // The trade-flow manager shares the same priceTracker instance. It loads its saved
            // state here, so that state is in place before any trading call.
            tradeFlows = new  TTradeFlowManager(priceTracker);
            tradeFlows.mLoad();
            fEmailRecipient = UserEmail;
            MeldaNo.Logger.TLogger.mLog("Binance Service Initialized");
            
            MeldaNo.Logger.TLogger.mLog("Service Ready");
        }

        /// <summary>
        /// Initialize default trigger values
        /// </summary>
        public void mInitDefaultTriggers()
        {
            // Every trigger service gets a fresh default level set. This replaces any services
            // built earlier.
            var dcaLevels = TriggerDefaultsHelper.mGetDefaultDcaLevels();
            var sellLevels = TriggerDefaultsHelper.mGetDefaultSellLevels();
            var stopLossLevels = TriggerDefaultsHelper.mGetDefaultStopLossLevels();
            var trailingStops = TriggerDefaultsHelper.mGetDefaultTrailingStops();
            
            

            TDcaSellData dcaselldata=new TDcaSellData();
            dcaselldata.LastHigh = 0;
            dcaselldata.LastLow = 0;
            dcaselldata.DcaLevels = dcaLevels;
            dcaselldata.SellLevels = sellLevels;
            
            // Both the DCA and sell services start from a reference value of 0 and receive this
            // controller as their owner.
            dca = new TDcaService(0,  dcaLevels, this);
            sellService = new TSellService(0, sellLevels, this);
            stopLossService = new TStopLossService(stopLossLevels);
            traiStopService = new TTrailingStopService(trailingStops);
        }

        /// <summary>
        /// Load trigger values from file
        /// </summary>
        public void mLoadTriggers()
        {
            var dcaSell=LevelStorage.mLoadDcaSell();
            var stopLosses = LevelStorage.mLoadStopLoss();
            var trailStops = LevelStorage.mLoadTrailStop();
            
            // Initialize in correct order
            dca = new TDcaService(dcaSell.LastHigh,  dcaSell.DcaLevels, this);
            sellService = new TSellService(dcaSell.LastLow,  dcaSell.SellLevels, this);
            stopLossService = new TStopLossService(stopLosses);
            traiStopService = new TTrailingStopService(trailStops);
        }

        /// <summary>
        /// Save the current bot state to file
        /// </summary>
        public void mSaveRunningState(bool isRunning, string currentSymbol)
        {
           // Position size is read from priceTracker at save time, and the other values come from
           // this controller's properties.
           TBotStateManager.mSaveRunningState(isRunning, currentSymbol, priceTracker.PositionSize,  MaxAllowTradesPerDay, MaxCashInvestment, TradingStartDate, BuyThreshold, SellThreshold, LicenseyKey, EmailAdvisory);
        }

        /// <summary>
        /// Tuple elements are positional and match the save order. The ninth value saved is
        /// LicenseyKey, and it returns here as confidenceFactorKey.
        /// </summary>
        public (bool isRunning, string currentSymbol, decimal positionSize, int maxtradesPerDay, decimal maxCashInvestment, DateTime tradingStartDate, decimal buyThreshold, decimal sellThreshold, string confidenceFactorKey, string email) mLoadRunningState()
        {
            var bstate= TBotStateManager.mLoadRunningState();
            return bstate;
        }


        public async Task<bool> mProbeLivePartialCloseOnceAsync(string symbol, bool enableRealOrder = false)
        {
           
          return await binance.mProbeLivePartialCloseOnceAsync(symbol, enableRealOrder);
            
        }

        public async Task<bool> mProbeLivePartialCloseOnceAsyncV2(string symbol, bool enableRealOrder = false)
        {
           
            return await binance.mProbeLivePartialCloseOnceAsync(symbol, enableRealOrder);
            
        }


     
        public async Task<BinancePositionV3?> mGetFirstOpenPosition(string symbol)
        {
            // A blank symbol returns null without a call to the exchange.
            if (string.IsNullOrWhiteSpace(symbol))
                return null;

            var positions = await this.binance.GetPositionInformationAsync(symbol);
            

            // A failed or empty response also yields null, so callers cannot tell a failed query
            // apart from a flat symbol.
            if(positions==null || !positions.Success || positions.Data==null)
            {
                TLogger.mLog("[Position] Unable to verify exchange position for " + symbol);
                return null;
            }
            // Symbol matching ignores case, and only entries with a nonzero amount count. If
            // several entries match, as with separate long and short entries, the first one
            // returned by the exchange wins.
            return positions.Data
                .FirstOrDefault(p => p != null
                                     && string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase)
                                     && p.PositionAmt != 0);
        
        }
        
        public async Task<bool> mHasOpenPositions(string symbol)
        {
           var result= await this.binance.GetPositionInformationAsync(symbol);
           // A failed query reports false, the same answer as a flat symbol.
           if(result.Success==false || result.Data==null)
            {
                return false; // No open position
            }
           else{
                // Any entry in the per-symbol response with a nonzero amount counts, whether long
                // or short.
                foreach(var position in result.Data)
                {
                    if(Math.Abs(position.PositionAmt)>0)
                    {
                        return true; // Found an open position
                    }
                }
                return false; // No open position for the specified symbol
           }
        }


        public async Task<(bool exists, decimal qty)> IsPositionOpenOnExchangeAsync(string symbol)
        {
            // Queries positions for every symbol and filters locally. Unlike the other position
            // checks, a failed query throws here, and mOpenFuturesTPSL relies on that throw to
            // abort an open.
            var response= await this.binance.GetPositionInformationAsync(null);

            if (response == null || !response.Success || response.Data == null)
                throw new Exception($"GetPositionInformationAsync failed: {response?.Error?.ToString() ?? "null"}");

            // Only the first entry whose symbol matches, ignoring case, and whose amount is nonzero is examined.
            var pos = response.Data.FirstOrDefault(x =>
                x.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase) && x.PositionAmt != 0m);

            if (pos == null)
                return (false, 0m);

            decimal qty = pos.PositionAmt; // signed: >0 long, <0 short

            // For example, a short of 0.02 returns (true, -0.02), and a matched entry with amount
            // 0 returns (false, 0).
            return (qty != 0m, qty);
        }


       
        
        public async Task<bool> mClosePositionMarketAsync(string symbol, bool isLong)
        {
           var result=await this.binance.ClosePositionMarketAsync(symbol, isLong);
            return result;
        }

        /// <summary>
        /// Closes at market only and leaves any TP/SL orders on the exchange. Use
        /// ClosePositionAndCleanupAsync when those orders must go as well.
        /// </summary>
        public async Task<bool> mCloseOnlyPositionAsync(string symbol, bool isLong)
        {
            
            // For live trading, call the actual ClosePositionMarketAsync method
            var result = await binance.ClosePositionMarketAsync(symbol, isLong);
            if (!result)
            {
                return false;
            }

            // Return success with live trading data
            return true;
        }

        /// <summary>
        /// Returns true only when the symbol ends flat with its conditional orders cancelled. Any
        /// exception from the position lookup or the close is caught by the outer handler and
        /// reported as false.
        /// </summary>
        public async Task<bool> ClosePositionAndCleanupAsync(string symbol, bool isLong)
        {
            
            try
            {
                var (positionQty, _, posIsLong) = await binance.GetCurrentPositionAsync(symbol);

                // A flat symbol counts as success once leftover conditional orders are cancelled.
                // A failure of that cancel propagates to the outer catch and gives false.
                if (positionQty == 0m)
                {
                    TLogger.mLog($"[Close+Cleanup] {symbol} already flat. Cleaning orphan TP/SL orders.");
                    await binance.CancelOrphanConditionalTpSlAsync(symbol);
                    return true;
                }

                // A side mismatch returns false without closing or cancelling anything, so a
                // position opposite to the expected one stays as it is.
                if (posIsLong != isLong)
                {
                    TLogger.mLog(
                        $"[Close+Cleanup] Direction mismatch {symbol}. " +
                        $"Expected={(isLong ? "LONG" : "SHORT")}, Actual={(posIsLong ? "LONG" : "SHORT")}, " +
                        $"Qty={positionQty}");
                    return false;
                }

                // Close the position first. TP/SL cleanup is only done after the
                // market close succeeded.
                bool closed = await binance.ClosePositionMarketAsync(symbol, isLong);
                if (!closed)
                {
                    TLogger.mLog($"[Close+Cleanup] Market close failed for {symbol}. Protective orders not intentionally cancelled.");
                    return false;
                }

                try
                {
                    await binance.CancelOrphanConditionalTpSlAsync(symbol);
                    TLogger.mLog($"[Close+Cleanup] {symbol} closed successfully. TP/SL cleanup completed.");
                }
                catch (Exception ex2)
                {
                    // False here means the position is already closed but protective orders may
                    // remain. A retry will take the flat branch and cancel them.
                    TLogger.mLog($"[Close+Cleanup] {symbol} position closed, but TP/SL cleanup failed: {ex2.Message}");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                TLogger.mLog($"[Close+Cleanup] ERROR {symbol}: {ex}");
                return false;
            }
        }



        /// <summary>
        /// The market close is attempted even when the symbol was already flat. Cancel failures are
        /// only logged, so the return value reflects the close call alone.
        /// </summary>
        public async Task<bool> ClosePositionAndCleanupAsyncOld(string symbol, bool isLong)
        {
            // 1) If already flat, cancel orphan TP/SL orders first
            try
            {


                var (positionQty, _, posIsLong) = await binance.GetCurrentPositionAsync(symbol);

                if (positionQty <= 0)
                {
                    await binance.CancelOrphanConditionalTpSlAsync(symbol);
                }
            }
            catch (Exception ex)
            {
                TLogger.mLog(
                    $"[Close+Cleanup] Warning: could not cancel TP/SL orders for {symbol}: {ex.Message}");
                // We still proceed to market close, even if cancel failed
            }

            // 2) Close the position (market)
            bool closeResult = await binance.ClosePositionMarketAsync(symbol, isLong);

            if (closeResult==false)
            {
                return false;
            }

            // 3) Close successful → clean up remaining conditional orders on exchange
            try
            {
                await binance.CancelOrphanConditionalTpSlAsync(symbol);
            }
            catch (Exception ex)
            {
                TLogger.mLog(
                    $"[Close+Cleanup] Warning (post-close): could not cancel TP/SL orders for {symbol}: {ex.Message}");
            }

            return true;
        }
      
        public async Task<List<BinanceFuturesUsdtTrade>> mGetAllUserTrades(
                  string symbol,
                  DateTime startUtc,
                  DateTime endUtc,
                  CancellationToken ct = default,
                  TimeSpan? freshNess = null)
        {
           
            return await binance.mGetAllUserTradesAsync(symbol, startUtc, endUtc,  ct, freshNess);
           
        }


        public async Task<List<BinanceFuturesIncomeHistory>> mGetAllIncome(
              IncomeType type,
              DateTime startUtc,
              DateTime endUtc,
              CancellationToken ct)
        {
           
            return await binance.mGetAllIncomeAsync(type, startUtc, endUtc, ct);
           
        }
        
        public async Task<TBinancePnlSummaryDto> mGetSummary(
                  string? symbol,
                  DateTime startUtc,
                  DateTime endUtc,
                  bool includeFeesFunding,
                  TimeZoneInfo? tz,
                  CancellationToken ct)
        {
            return await binance.mGetSummaryAsync(symbol, startUtc, endUtc, includeFeesFunding, tz, ct);
        }
        /// <summary>
        /// Scale in to an open future position with TP/SL
        /// </summary>
        public async Task<TFuturesExecResult> mScaleInFuturesTPSL( Guid positionRecordId,string symbol, bool isLong, int leverage, decimal addQuantity,  decimal takeProfitPrice, decimal stopLossPrice)
        {
            TFuturesExecResult result= new TFuturesExecResult();
           
             var executionResult = await binance.ProcessOpenFuturesPositionAsync(symbol, isLong, addQuantity, leverage, takeProfitPrice, stopLossPrice);
           
            if (executionResult.Success)
            {
                // The tracker records the exchange's fill price but the requested addQuantity. It
                // is updated only after the exchange reports success.
                FuturesTracker.mRecordScaleIn(
                    recordId: positionRecordId,
                    scaleInEntryPrice: executionResult.EntryPrice,
                    addQuantity: addQuantity,
                    leverage: leverage,
                    takeProfitPrice: executionResult.TakeProfitPrice,
                    stopLossPrice: executionResult.StopLossPrice,
                    openOrderId: executionResult.OpenOrderId,
                    tpOrderId: executionResult.TpOrderId,
                    slOrderId: executionResult.SlOrderId
                );
                

                result.Success = true;
                result.Message = "Scale-in executed successfully.";
                result.PositionSide= executionResult.IsLong ? "Long" : "Short";
                result.OrderId = executionResult.OpenOrderId.ToString();

               
            }
            else
            {
                // On failure nothing is recorded. PositionSide comes from the requested direction
                // rather than from the exchange result.
                TLogger.mLog("Failed to scale-in future trade: " + executionResult.Error);
                result.Success = false;
                result.Message = executionResult.Error;
                result.PositionSide = isLong ? "Long" : "Short";
                result.OrderId = executionResult.OpenOrderId.ToString();
            }

            return result;
        }
        /// <summary>
        /// Open a future trade with TP/SL
        /// </summary>
        public async Task<TFuturesExecResult> mOpenFuturesTPSL( string symbol, bool isLong, int leverage,  decimal quantity,  decimal takeProfitPrice, decimal stopLossPrice)
        {
            
            TFuturesExecResult _result = new TFuturesExecResult();

            // Exchange guard: skip if a position is already open on Binance for this symbol.
            // Uses the exchange as the single source of truth — no disk state needed.
            try
            {
                var (alreadyOpen, existingQty) = await IsPositionOpenOnExchangeAsync(symbol);
                if (alreadyOpen)
                {
                    _result.Success = false;
                    _result.Message = $"Position already open on exchange for {symbol} (qty={existingQty}). Not opening a new one.";
                    // The reported side comes from the sign of the existing amount. For example,
                    // -0.02 gives "Short" even when a long was requested.
                    _result.PositionSide = existingQty > 0 ? "Long" : "Short";
                    _result.OrderId = "";
                    return _result;
                }
            }
            catch (Exception exCheck)
            {
                TLogger.mLog($"[Futures Open] Cannot verify open position: {exCheck.Message}");
                _result.Success = false;
                _result.Message = $"Cannot verify exchange position: {exCheck.Message}";
                _result.PositionSide = isLong ? "Long" : "Short";
                _result.OrderId = "";
                return _result;
            }

            // Set isolated margin and leverage before opening
            try
            {
                // Exceptions from these two calls are swallowed. The open then proceeds with
                // whatever margin type and leverage the symbol already has on the exchange.
                await this.binance.ChangeMarginTypeAsync(symbol, FuturesMarginType.Isolated);
                await this.binance.ChangeLeverage(symbol, leverage);
            }
            catch
            {
            }

            try
            {
                // Leftover conditional orders are removed before opening, so old TP/SL orders
                // cannot trigger against the new position. A failure of either cancel aborts the
                // open.
                await this.binance.CancelOrphanConditionalTpSlAsync(symbol);
                await this.binance.CancelOrphanConditionalTpSlAsync(symbol);
            }
            catch (Exception ex)
            {
                TLogger.mLog("Failed to Open Future Trade in Platform - Orphan Order still open. Could not cancel [" + ex.Message + "]");
                _result.Success = false;
                _result.Message = ex.Message;
                _result.PositionSide = isLong ? "Long" : "Short";
                _result.OrderId = "";
                return _result;
            }

            var openResult = await this.binance.OpenFuturesPositionWithTpSlAsync(symbol, isLong, quantity, leverage, takeProfitPrice, stopLossPrice);
            if (openResult.Success)
            {


                // The tracker stores the exchange's reported values. When the exchange returns no
                // TP or SL price, it falls back to the requested price.
                var record = FuturesTracker.mRecordEntry(
                      openResult.Symbol,
                      openResult.IsLong,
                      openResult.EntryPrice,
                      openResult.Quantity,
                      openResult.Leverage,
                      openResult.TakeProfitPrice.GetValueOrDefault(takeProfitPrice),
                      openResult.StopLossPrice.GetValueOrDefault(stopLossPrice),
                      openResult.OpenOrderId,
                      openResult.TpOrderId,
                      openResult.SlOrderId);

                // set the positionId from the tracker record so we can link to future scale ins and tp/sl management
                openResult.PositionId = record.Id;
                _result.Success = true;
                _result.Message = "";
                _result.PositionSide = openResult.IsLong ? "Long" : "Short";
                _result.OrderId = openResult.OpenOrderId.ToString();

            }
            else
            {
                TLogger.mLog("Failed to Open Future Trade in Platform" + openResult.Error);
                _result.Success = false;
                _result.Message = openResult.Error;
                _result.PositionSide = openResult.IsLong ? "Long" : "Short";
                // On failure PositionSide comes from openResult.IsLong rather than from the isLong
                // argument.
                _result.OrderId = openResult.OpenOrderId.ToString();

            }

            return _result;
        }



       
        /// <summary>
        /// Looks at positions across all symbols and returns the unrealized profit of the first one
        /// with a nonzero amount. Null means either that the query failed or that no position is
        /// open.
        /// </summary>
        public async Task<decimal?> mGetFuturePositionUNPL()
        {
            var positionInfo = await this.binance.GetPositionInformationAsync(null);
            if (positionInfo == null || !positionInfo.Success || positionInfo.Data == null)
            {
                TLogger.mLog($"[Futures Sync] Error: {(positionInfo == null ? "Null response" : Convert.ToString(positionInfo.Error))}");
                return null;
            }

            var position = positionInfo.Data.FirstOrDefault(p => p != null && p.PositionAmt != 0);
            return position?.UnrealizedProfit;

        }


        /// <summary>
        /// Passes straight through to the exchange service for the given symbol.
        /// </summary>
        public async Task<List<BinanceFuturesConditionalOrder>?> mGetActiveProtectiveOrdersAsync(string symbol)
        {
            return await binance.mGetActiveProtectiveOrdersAsync(symbol);
        }



    }
}
