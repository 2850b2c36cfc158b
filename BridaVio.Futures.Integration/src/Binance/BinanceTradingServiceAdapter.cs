/*
 * Implements IBinanceTradingService by forwarding every call to a delegate held on a
 * RenlevexIntegrationBindings instance. Each member resolves the bindings through the B property
 * and the delegate through RequireDelegate at call time. It then invokes that delegate with the
 * caller's arguments and returns its task unchanged. Only TestConnectionAsync adds behaviour: it
 * awaits the result and records it in Connection, the one piece of state the adapter keeps besides
 * the bindings reference.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Integration.Binance
{
    public sealed class BinanceTradingServiceAdapter : IBinanceTradingService
    {
        private readonly RenlevexIntegrationBindings _bindings;
        /// <summary>
        /// Written only by TestConnectionAsync; it reflects the last test that got as far as
        /// invoking the delegate, and none of the other calls touch it.
        /// </summary>
        public ConnectionState Connection { get; private set; }

        /// <summary>
        /// Chains with null bindings, so every later call passes null to
        /// RenlevexIntegrationBindings.Require.
        /// </summary>
        public BinanceTradingServiceAdapter(): this(null)
        {
        }

        public BinanceTradingServiceAdapter(RenlevexIntegrationBindings bindings)
        {
            _bindings = bindings;
        }

        private RenlevexIntegrationBindings B
        {
            get { return RenlevexIntegrationBindings.Require(_bindings); }
        }

        public async Task<bool> TestConnectionAsync()
        {
            // Resolved before the try block, so a failure while looking up the bindings or the
            // delegate leaves Connection at its previous value.
            var method = RenlevexIntegrationBindings.RequireDelegate(B.TestConnectionAsync, "TestConnectionAsync");

            try
            {
                bool ok = await method().ConfigureAwait(false);
                Connection = ok ? ConnectionState.Connected : ConnectionState.Disconnected;
                return ok;
            }
            catch
            {
                // Any exception from the delegate or from awaiting its task marks the connection
                // as down before it is rethrown unchanged.
                Connection = ConnectionState.Disconnected;
                throw;
            }
        }

        public Task<IReadOnlyList<AssetBalance>> GetBalancesAsync()
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.GetBalancesAsync, "GetBalancesAsync")();
        }

        public Task<PortfolioSummary> GetPortfolioSummaryAsync()
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.GetPortfolioSummaryAsync, "GetPortfolioSummaryAsync")();
        }

        public Task<decimal> GetPriceAsync(string symbol)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.GetPriceAsync, "GetPriceAsync")(symbol);
        }

        public Task<ManualOrderResult> PlaceOrderAsync(ManualOrderRequest request)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.PlaceOrderAsync, "PlaceOrderAsync")(request);
        }

        public Task<ManualOrderResult> ClosePositionAsync(Guid positionId)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.ClosePositionAsync, "ClosePositionAsync")(positionId);
        }

        public Task<IReadOnlyList<IncomeRecord>> GetIncomeHistoryAsync(DateTime fromUtc, DateTime toUtc)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.GetIncomeHistoryAsync, "GetIncomeHistoryAsync")(fromUtc, toUtc);
        }

        public Task<BinanceSummary> GetBinanceSummaryAsync(DateTime fromUtc, DateTime toUtc)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.GetBinanceSummaryAsync, "GetBinanceSummaryAsync")(fromUtc, toUtc);
        }

        public Task<int> RebuildClosedTradesFromFillsAsync()
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.RebuildClosedTradesFromFillsAsync, "RebuildClosedTradesFromFillsAsync")();
        }
    }
}
