/*
 * Builds the RenlevexIntegrationBindings that the new UI calls. Each entry is wired to a method of
 * this class or directly to the signal tracker or scheduler, and the dashboard launcher is left
 * null. The constructor keeps the runtime and settings provider, while the bot controller, PnL
 * service and license manager are read from the runtime on every access, so Configure must run
 * after the runtime has created them. Configure replaces RenlevexIntegrationBindings.Current as a
 * whole. This part also holds license package listing, connection and price checks, balance and
 * portfolio figures, the trade cycle call and manual market orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using GallaVia;
using BridaVio.Advisory;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using MeldaNo.Logger;
using ElveTro.Integration;

namespace BridaVio.Futures.Integration.RuntimeHost
{
    /// <summary>
    /// Explicit, non-reflection binding layer for the new UI.
    /// This class is plain code and is intended to be edited directly.
    ///
    /// It should not try to discover RENLEVEX commands dynamically. Bind only the exact
    /// methods the new UI exposes once reviewed against the current RENLEVEX runtime.
    /// </summary>
    public sealed partial class RenlevexStandaloneBindingConfigurator
    {
        private readonly RenlevexStandaloneRuntime _runtime;
        private readonly Func<TradingSettings> _settingsProvider;

        /// <summary>
        /// These pass-throughs read the runtime on every access, so they reflect whatever it holds
        /// at that moment. That is why they are null-checked in Configure and not in the
        /// constructor.
        /// </summary>
        private TBotController _botCtrl => _runtime.BotController;
        private TFuturesTradeTracker.TFuturesLivePnlService _pnlService => _runtime.PnlService;
        private TBridaVioLicenseManager licenseManager => _runtime.LicenseManager;
        private readonly ITradingScheduler _scheduler;
        private readonly string currentVersion;
        public RenlevexStandaloneBindingConfigurator(RenlevexStandaloneRuntime runtime, Func<TradingSettings> settingsProvider,String version,ITradingScheduler vscheduler)
        {
            _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
            _settingsProvider = settingsProvider ?? throw new ArgumentNullException(nameof(settingsProvider));
            // A blank version is stored as "unknown"; the value is passed to signal recovery
            // during a rebuild.
            currentVersion = string.IsNullOrWhiteSpace(version) ? "unknown" : version;
            // The scheduler is stored as given and is used only to run the signal purge
            // exclusively.
            _scheduler = vscheduler;

        }

        public RenlevexStandaloneRuntime RuntimeHost => _runtime;

        public void Configure()
        {
            // All checks run before any binding is built, so a failed check leaves the previous
            // Current bindings in place.
            if (licenseManager == null)
                throw new InvalidOperationException("RENLEVEX integration cannot be configured before licenseManager is initialized.");

            if (_botCtrl == null)
                throw new InvalidOperationException("RENLEVEX integration cannot be configured before _botCtrl is initialized.");

            if (_pnlService == null)
                throw new InvalidOperationException("RENLEVEX integration cannot be configured before _pnlService is initialized.");

            // The whole bindings object is replaced in one assignment, and several UI entries
            // share one method. Buy and Sell force the side through the bool argument, while
            // ExecuteManualFuture and PlaceOrder pass null so the request's own side decides. The
            // purge runs through the scheduler's exclusive run under the label "signal history
            // purge".
            RenlevexIntegrationBindings.Current = new RenlevexIntegrationBindings
            {
                RunFuturesAnalysisAsync = ct =>
                    mBindingTradeCycleAsync(ct),

                BuyNowAsync = request =>
                    mBindingPlaceManualOrderAsync(request, true),

                SellNowAsync = request =>
                    mBindingPlaceManualOrderAsync(request, false),

                ExecuteManualFutureAsync = request =>
                    mBindingPlaceManualOrderAsync(request, null),

                GetCurrentBinanceSummaryAsync = () =>
                    mBindingGetBinanceSummaryAsync(DateTime.UtcNow.AddDays(-7), DateTime.UtcNow),

                GeneratePerformanceSummaryAsync = (from, to, perspective) =>
                    mBindingGeneratePerformanceSummaryAsync(from, to, perspective),

                GetReconciliationFunnelAsync = (from, to) =>
                    mBindingGetReconciliationFunnelAsync(from, to),

                // RENLEVEX exposes rebuild through its existing signal tracker. Keep the
                // dashboard label, but bind it to the confirmed maintenance routine.
                RebuildSignalsAsync = () => mBindingRebuildSignalsAsync(),

                // No approved RENLEVEX broker dashboard launcher yet.
                OpenBinanceDashboard = null,
                RepairFuturesHistoryAsync = (from, to) => mBindingRepairFuturesHistoryAsync(from,to),

                TestConnectionAsync = () => mBindingTestConnectionAsync(),
                GetBalancesAsync = () => mBindingGetBalancesAsync(),
                GetPortfolioSummaryAsync = () => mBindingGetPortfolioSummaryAsync(),
                GetPriceAsync = symbol => mBindingGetPriceAsync(symbol),
                PlaceOrderAsync = request => mBindingPlaceManualOrderAsync(request, null),
                ClosePositionAsync = positionId => mBindingClosePositionAsync(positionId),
                GetIncomeHistoryAsync = (from, to) => mBindingGetIncomeHistoryAsync(from, to),
                GetBinanceSummaryAsync = (from, to) => mBindingGetBinanceSummaryAsync(from, to),
                RebuildClosedTradesFromFillsAsync = () => mBindingRebuildSignalsAsync(),

                GetOpenPositionsAsync = () => mBindingGetOpenPositionsAsync(),
                GetClosedPositionsAsync = (from, to) => mBindingGetClosedPositionsAsync(from, to),
                GetExecutedTradesAsync = (from, to) => mBindingGetExecutedTradesAsync(from, to),

                GeneratePositionDashboardAsync = () =>
                    mBindingGeneratePerformanceSummaryAsync(DateTime.MinValue, DateTime.UtcNow, PerspectiveMode.Bot),

                ExportPositionsCsvAsync = path => mBindingExportPositionsCsvAsync(path),
                SavePositionsAsync = () => mBindingSavePositionsAsync(),
                LoadPositionsAsync = () => mBindingLoadPositionsAsync(),

                GetAllSignalsAsync = () => mBindingGetAllSignalsAsync(),
                GetSignalsForLastHoursAsync = hours => mBindingGetSignalsForLastHoursAsync(hours),
                GetActiveSignalAsync = (symbol, side) => mBindingGetActiveSignalAsync(symbol, side),
                GetSignalAsync = signalId => mBindingGetSignalAsync(signalId),
                ExportSignalsCsvAsync = (csvPath, olderThan) => mBindingExportSignalsCsvAsync(csvPath, olderThan),
                LoadSignalsAsync = () =>
                {
                    // The signal load and save entries run synchronously on the caller's thread
                    // and return an already completed task.
                    TAdvisorySignalTracker.mLoadFromDisk(true);
                    return Task.CompletedTask;
                },
                SaveSignalsAsync = () =>
                {
                    TAdvisorySignalTracker.mSaveToDisk();
                    return Task.CompletedTask;
                },
                PreviewSignalPurgeAsync = options =>
                    Task.FromResult(TAdvisoryTrackerExtension.mPreviewSignalPurge(options)),
                PurgeSignalsAsync = (options, approvedCandidateIds, approvedTotal) =>
                    _scheduler.RunExclusiveAsync(
                        () => Task.FromResult(
                            TAdvisoryTrackerExtension.mPurgeSignalsOnScheduler(options, approvedCandidateIds, approvedTotal)),
                        "signal history purge"),

                GetLicenseInfoAsync = () =>
                    Task.FromResult(mBindingMapLicenseInfo()),

                GetPackagesAsync = () => mBindingGetPackagesAsync(),
                LoadLicenseFileAsync = (filePath, password) =>  mBindingLoadLicenseFileAsync(filePath, password),
                RequestLicenseAsync = tradeInToken => mBindingRequestLicenseAsync(tradeInToken), 
                LoginAsync = (username, password) => mBindingLoginAsync(username, password),

                GetProfileAsync = () => Task.FromResult(mBindingGetProfile()),

                SaveProfileAsync = profile => mBindingSaveProfileAsync(profile),

                ChangePasswordAsync = (oldPassword, newPassword) => mBindingChangePasswordAsync(oldPassword, newPassword),

                GetCredentialsInfoAsync =() => Task.FromResult(mBindingGetCredentialsInfo()),

                UpdateBinanceKeysAsync = (newKey, newSecretKey) => mBindingUpdateBinanceKeysAsync(newKey, newSecretKey),

                VerifyPasswordAsync = (password) => Task.FromResult(mBindingVerifyPassword(password)),
                CheckForUpdatesAsync = () => mBindingCheckForUpdatesAsync(),
                DownloadAndInstallAsync = (updateInfo, progress) =>  mBindingDownloadAndInstallAsync(updateInfo, progress),
                GetUpdateHistoryAsync = () => mBindingGetUpdateHistoryAsync(),

            };
          
            TLogger.mLog("[NewUI] RenlevexIntegrationBindings configured against the existing RENLEVEX runtime.");
        }

        private decimal mResolveLicensePackagePrice(int index, BridaVio.Futures.Core.Models.MessageChannel.RenlevexPackagePricingPayload messagePricing)
        {
            // Without pricing from the message channel, every index uses the locally read price.
            // With it, indexes 0 to 3 come from the payload and any other index still falls back
            // to the local price.
            if (messagePricing == null)
                return mReadLicensePackagePrice(index);

            switch (index)
            {
                case 0: // Demo-Trial
                    return messagePricing.Trial;

                case 1: // Subscription-1 Month
                    return messagePricing.Subscription1Month;

                case 2: // Subscription-3 Months
                    return messagePricing.Subscription3Months;

                case 3: // Subscription-12 Months
                    return messagePricing.Subscription12Months;
                default:
                    return mReadLicensePackagePrice(index);
            }


        }
        private Task<IReadOnlyList<LicensePackage>> mBindingGetPackagesAsync()
        {
            var items = new List<LicensePackage>();
            // A null list of price tags yields no packages. Each name becomes one package, and its
            // position in the list is the index used for its price and period.
            var packageNames = licenseManager.subscription_price_tag ?? new string[0];
            // Message-channel pricing is used only when a processor exists. Its
            // CurrentPackagePricing may still be null, in which case local prices are used.
            var messagePricing = _runtime.MessageChannelProcessor != null
                ? _runtime.MessageChannelProcessor.CurrentPackagePricing
                : null;

            for (int i = 0; i < packageNames.Length; i++)
            {
                var name = packageNames[i];

                var price = mResolveLicensePackagePrice(i, messagePricing);

                // A package is marked selected when the logged-in user's license subscription
                // equals its name, ignoring case; with no user or no license info, none is
                // selected.
                var package = new LicensePackage
                {
                    Name = name,
                    Period = mPackagePeriod(name, i),
                    PriceUsdt = price,
                    Selected = licenseManager.BridaVioUser != null
                        && licenseManager.BridaVioUser.LicenseInfo != null
                        && string.Equals(
                            licenseManager.BridaVioUser.LicenseInfo.Subscription,
                            name,
                            StringComparison.OrdinalIgnoreCase)
                };


                items.Add(package);
            }

            return Task.FromResult((IReadOnlyList<LicensePackage>)items);
        }

        /// <summary>
        /// Determines if the Binance controller and external authentications are working by:
        /// - testing connecton to the binance, then
        /// - Binance Controller if the current symbol has a current price
        ///    if the current price exists, then it returns true;
        /// otherwise, returns false.
        /// </summary>
        /// <returns></returns>
        /// 
        private async Task<bool> mBindingTestConnectionAsync()
        {
            try
            {
                var symbol = mBindingGetCurrentSymbol();
                var price = await _botCtrl.mCheckPrice(symbol);

                // A missing or zero price counts as a failed connection, the same as an exception.
                return price.HasValue && price.Value > 0m;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, and the failure is returned as false
                // instead of being thrown.
                TLogger.mLog("[NewUI] Binance connection test failed: " + ex.Message);
                return false;
            }
        }

        private async Task<decimal> mBindingGetPriceAsync(string symbol)
        {
            // A blank symbol falls back to the currently selected one, and a missing price is
            // returned as 0.
            if (string.IsNullOrWhiteSpace(symbol))
                symbol = mBindingGetCurrentSymbol();

            var price = await _botCtrl.mCheckPrice(symbol);
            return price.HasValue ? price.Value : 0m;
        }

        private async Task<IReadOnlyList<AssetBalance>> mBindingGetBalancesAsync()
        {
            // Item1 is used as the wallet balance and Item2 as unrealized PnL, as the mapping
            // below shows.
            var bal = await _botCtrl.mGetFutureUsdtBalance();

            var trackerPositions = _botCtrl.FuturesTracker.Positions ?? new List<TFuturesPositionRecord>();

            var openRecords = trackerPositions
                .Where(p => p != null && p.IsOpen)
                .ToList();

            // Margin in use comes from the locally tracked open records, not from the exchange.
            decimal usedMargin = openRecords.Sum(p => p.MarginUsed);
            // Example: a wallet of 1000 with 250 margin in use gives 750 available; with 1200 in
            // use, the result is floored at 0.
            decimal available = Math.Max(0m, bal.Item1 - usedMargin);

            return new List<AssetBalance>
            {
                new AssetBalance
                {
                    // A single USDT row is returned, with its USD value equal to wallet balance
                    // plus unrealized PnL.
                    Asset = "USDT",
                    WalletBalance = bal.Item1,
                    Available = available,
                    InMargin = usedMargin,
                    UnrealizedPnl = bal.Item2,
                    UsdValue = bal.Item1 + bal.Item2
                }
            };
        }

        private async Task<PortfolioSummary> mBindingGetPortfolioSummaryAsync()
        {
            var balance = await _botCtrl.mGetFutureUsdtBalance();

            var trackerPositions =
                (_botCtrl.FuturesTracker.Positions ?? new List<TFuturesPositionRecord>())
                .Where(p => p != null && p.IsOpen)
                .ToList();

            decimal margin = trackerPositions.Sum(p => p.MarginUsed);
            // Notional is the absolute value of entry price times quantity, summed over the open
            // records.
            decimal notional = trackerPositions.Sum(p => Math.Abs(p.EntryPrice * p.Quantity));

            // Equity includes unrealized PnL, while the available amount ignores it.
            decimal equity = balance.Item1 + balance.Item2;
            decimal available = Math.Max(0m, balance.Item1 - margin);

            // Portfolio trend/history.
            // NOTE: This is a visual account-balance trend, not broker NAV.
            // It starts from current wallet balance and subtracts realized income day-by-day going backward.
            var toUtc = DateTime.UtcNow;
            var fromUtc = toUtc.AddDays(-30);

            var history = new List<KeyValuePair<DateTime, decimal>>();

            try
            {
                // The income comes from mBindingGetIncomeHistoryAsync, so it covers only the
                // current symbol's realized PnL and ends two minutes before now.
                var incomeRows = await mBindingGetIncomeHistoryAsync(fromUtc, toUtc);

                // Income is summed per UTC calendar day.
                var realizedByDay = (incomeRows ?? new List<IncomeRecord>())
                    .GroupBy(x => x.TimeUtc.Date)
                    .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

                // Walking backward, each earlier point is the later balance minus that later day's
                // income. With a balance of 1000, +50 today and -20 yesterday, the points are 1000
                // today, 950 yesterday and 970 the day before.
                decimal running = balance.Item1;
                var cursorDay = toUtc.Date;

                var temp = new List<KeyValuePair<DateTime, decimal>>();
                temp.Add(new KeyValuePair<DateTime, decimal>(cursorDay, running));

                // Thirty steps plus the starting point give 31 points, which are then sorted
                // oldest first.
                for (int i = 0; i < 30; i++)
                {
                    decimal dayIncome = 0m;
                    realizedByDay.TryGetValue(cursorDay, out dayIncome);

                    running -= dayIncome;
                    cursorDay = cursorDay.AddDays(-1);

                    temp.Add(new KeyValuePair<DateTime, decimal>(cursorDay, running));
                }

                history = temp.OrderBy(x => x.Key).ToList();

                TLogger.mLog(
                    "[Portfolio] Balance history generated. " +
                    "IncomeRows=" + (incomeRows == null ? 0 : incomeRows.Count) +
                    " HistoryPoints=" + history.Count +
                    " From=" + fromUtc.ToString("yyyy-MM-dd") +
                    " To=" + toUtc.ToString("yyyy-MM-dd") +
                    " StartBalance=" + (history.Count > 0 ? history[0].Value : 0m) +
                    " CurrentBalance=" + balance.Item1);
            }
            catch (Exception ex)
            {
                TLogger.mLog("[Portfolio] Failed rebuilding balance history: " + ex.Message);

                // Any failure leaves a single point holding today's wallet balance, so the summary
                // is still returned.
                history = new List<KeyValuePair<DateTime, decimal>>
            {
                new KeyValuePair<DateTime, decimal>(DateTime.UtcNow.Date, balance.Item1)
            };
            }

            // Example: equity of 2000 with 400 margin and 5000 notional gives a MarginRatioPct of
            // 20 and an EffectiveExposure of 2.5; non-positive equity reports 0 for both.
            return new PortfolioSummary
            {
                Equity = equity,
                WalletBalance = balance.Item1,
                Available = available,
                MarginUsed = margin,
                UnrealizedPnl = balance.Item2,
                MarginRatioPct = equity > 0m ? (double)(margin / equity * 100m) : 0,
                OpenNotional = notional,
                EffectiveExposure = equity > 0m ? (double)(notional / equity) : 0,
                BalanceHistory = history
            };
        }

        private async Task<TradingCycleResult> mBindingTradeCycleAsync(CancellationToken ct)
        {
            // The cancellation token is passed straight to the runtime's trading cycle, and its
            // result is returned unchanged.
            TradingCycleResult result = await _runtime.TradingCycle.RunAsync(ct);

            return result;
        }

        /// <summary>
        /// Places a manual market futures order with take-profit and stop-loss prices
        /// through the existing controller.
        /// </summary>
        private async Task<ManualOrderResult> mBindingPlaceManualOrderAsync(ManualOrderRequest request,bool? forcedLong)
        {
            // Validation runs in order and the first failing rule is returned as a rejection, so
            // an invalid request never reaches the controller.
            if (request == null)
                return mRejectedOrder("Manual order request is null.");

            if (string.IsNullOrWhiteSpace(request.Symbol))
                return mRejectedOrder("Symbol is required.");

            if (request.Quantity <= 0m)
                return mRejectedOrder("Quantity must be greater than zero.");

            if (request.Leverage <= 0)
                return mRejectedOrder("Leverage must be greater than zero.");

            // Limit requests are refused outright, so only market orders reach the controller.
            if (request.IsLimit)
                return mRejectedOrder(
                    "Limit orders are not bound to the confirmed legacy controller method. " +
                    "Use Market or bind the legacy limit-order method explicitly.");

            // A forced side takes precedence. Otherwise the request's Side text is compared to
            // "Long" ignoring case, and any other value opens a short.
            bool isLong = (forcedLong != null) ? forcedLong.GetValueOrDefault() :string.Equals(request.Side.ToString(), "Long", StringComparison.OrdinalIgnoreCase);
            // Missing take-profit or stop-loss values are passed to the controller as 0.
            decimal tp = request.TakeProfit.GetValueOrDefault();
            decimal sl = request.StopLoss.GetValueOrDefault();

            try
            {
                object result = await _botCtrl.mOpenFuturesTPSL(
                    request.Symbol,
                    isLong,
                    request.Leverage,
                    request.Quantity,
                    tp,
                    sl);

                // The controller's result is read by member name, and the order id, price and
                // message reads are each given a second candidate name, such as OpenOrderId
                // alongside OrderId.
                var success = mReadBool(result, "Success");
                var orderId = mReadString(result, "OrderId", "OpenOrderId");
                var price = mReadDecimal(result, "FillPrice", "EntryPrice");
                var msg = mReadString(result, "Message", "Error");

                // A blank message is replaced by a default that matches the success flag.
                if (string.IsNullOrWhiteSpace(msg))
                    msg = success ? "Order accepted by the existing RENLEVEX futures controller." : "Order was not accepted.";

                return new ManualOrderResult
                {
                    Accepted = success,
                    OrderId = orderId,
                    FillPrice = price,
                    Message = msg
                };
            }
            catch (Exception ex)
            {
                // The full exception is logged, but the caller receives only its message.
                TLogger.mLog("[NewUI] Manual futures order failed: " + ex);
                return mRejectedOrder(ex.Message);
            }
        }
    }
}
