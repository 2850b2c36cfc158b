/*
 * Exports, saves and loads the futures tracker's position records, and routes performance-summary
 * requests by perspective. The CSV export copies the tracker's positions, turns each record into
 * one invariant-culture row and writes the text on a worker thread. Save and load both use
 * futures_positions.json beside the application, the same file the historical repair in this class
 * saves to. Save goes through mInvokeTrackerMethod with two candidate method names, while load
 * calls the tracker directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
namespace BridaVio.Futures.Integration.RuntimeHost
{
    public sealed partial class RenlevexStandaloneBindingConfigurator
    {
        private async Task mBindingExportPositionsCsvAsync(string path)
        {
            // A blank path is rejected before any work is done, so no partial file is created.
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Export path is required.", nameof(path));

            // ToList copies the current records up front, so the rows show the positions as they
            // were when the export began.
            List<GallaVia.TFuturesPositionRecord> rows = _botCtrl.FuturesTracker.Positions.ToList();
            StringBuilder sb = new StringBuilder();
            // The header lists 17 columns in the same order as the 17 values appended for each
            // row, so adding or moving a column means changing both places.
            sb.AppendLine("Id,Symbol,Side,EntryPrice,Quantity,Leverage,MarginUsed,TakeProfitPrice,StopLossPrice,OpenOrderId,OpenTimeUtc,CloseTimeUtc,ExitPrice,RealizedPnl,UnrealizedPnl,ExitReason,IsOpen");
            foreach (GallaVia.TFuturesPositionRecord r in rows)
            {
                // Numbers use the invariant culture, so decimals are written with a dot and never
                // with a comma that would clash with the delimiter. Timestamps use the round-trip
                // "o" format, and any missing optional value becomes an empty field.
                sb.AppendLine(string.Join(",",
                    mCsv(r.Id.ToString()),
                    mCsv(r.Symbol),
                    mCsv(r.Side.ToString()),
                    mCsv(r.EntryPrice.ToString(CultureInfo.InvariantCulture)),
                    mCsv(r.Quantity.ToString(CultureInfo.InvariantCulture)),
                    mCsv(r.Leverage.ToString(CultureInfo.InvariantCulture)),
                    mCsv(r.MarginUsed.ToString(CultureInfo.InvariantCulture)),
                    mCsv(r.TakeProfitPrice.HasValue ? r.TakeProfitPrice.Value.ToString(CultureInfo.InvariantCulture) : ""),
                    mCsv(r.StopLossPrice.HasValue ? r.StopLossPrice.Value.ToString(CultureInfo.InvariantCulture) : ""),
                    mCsv(r.OpenOrderId.HasValue ? r.OpenOrderId.Value.ToString(CultureInfo.InvariantCulture) : ""),
                    mCsv(r.OpenTimeUtc.ToString("o")),
                    mCsv(r.CloseTimeUtc.HasValue ? r.CloseTimeUtc.Value.ToString("o") : ""),
                    mCsv(r.ExitPrice.HasValue ? r.ExitPrice.Value.ToString(CultureInfo.InvariantCulture) : ""),
                    mCsv(r.RealizedPnl.HasValue ? r.RealizedPnl.Value.ToString(CultureInfo.InvariantCulture) : ""),
                    mCsv(r.UnRealizedPnl.HasValue ? r.UnRealizedPnl.Value.ToString(CultureInfo.InvariantCulture) : ""),
                    mCsv(r.ExitReason.ToString()),
                    mCsv(r.IsOpen.ToString())));
            }

            // The finished text is written on a thread-pool thread. With Encoding.UTF8 the file
            // starts with a byte order mark, and any existing file at the path is overwritten.
            await Task.Run(delegate
            {
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            });
        }

        private Task mBindingSavePositionsAsync()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "futures_positions.json");
            // Both candidate method names are passed along with the path. The method is not async
            // and returns a completed task, so any exception reaches the caller directly instead
            // of through the task.
            mInvokeTrackerMethod(_botCtrl.FuturesTracker, new[] { "mSavePositionsToFile", "SavePositionsToFile" }, new object[] { path });
            return Task.CompletedTask;
        }

        private Task mBindingLoadPositionsAsync()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "futures_positions.json");
            // Loads from the same file that save writes and, like save, runs synchronously before
            // the completed task is returned.
            _botCtrl.FuturesTracker.LoadPositionsFromFile(path);
            return Task.CompletedTask;
        }

        private async Task<BridaVio.Futures.Core.Models.PerformanceSummary> mBindingGeneratePerformanceSummaryAsync(DateTime fromUtc, DateTime toUtc, BridaVio.Futures.Core.Enums.PerspectiveMode perspective)
        {
            // Only the Binance perspective takes the awaited exchange path; every other
            // perspective value falls through to the synchronous bot summary.
            if (perspective == BridaVio.Futures.Core.Enums.PerspectiveMode.Binance)
                return await mBindingGenerateBinancePerformanceSummaryAsync(fromUtc, toUtc);
            return mBindingGenerateBotPerformanceSummary(fromUtc, toUtc);
        }
    }
}
