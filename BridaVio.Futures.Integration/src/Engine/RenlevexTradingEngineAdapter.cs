/*
 * Implements IRenlevexTradingEngine by resolving the bindings once per call and invoking their
 * RunFuturesAnalysisAsync delegate with the caller's cancellation token, returning its task
 * unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Integration.Engine
{
    public sealed class RenlevexTradingEngineAdapter : IRenlevexTradingEngine
    {
        private readonly RenlevexIntegrationBindings _bindings;
        public RenlevexTradingEngineAdapter(): this(null)
        {
        }

        public RenlevexTradingEngineAdapter(RenlevexIntegrationBindings bindings)
        {
            _bindings = bindings;
        }

        /// <summary>
        /// Unlike the command service adapter, which passes CancellationToken.None, this path lets
        /// the caller cancel the analysis.
        /// </summary>
        public Task<TradingCycleResult> RunFuturesAnalysisAsync(CancellationToken cancellationToken)
        {
            RenlevexIntegrationBindings bindings = RenlevexIntegrationBindings.Require(_bindings);
            return RenlevexIntegrationBindings.RequireDelegate(
                bindings.RunFuturesAnalysisAsync,
                "RunFuturesAnalysisAsync")(cancellationToken);
        }
    }
}
