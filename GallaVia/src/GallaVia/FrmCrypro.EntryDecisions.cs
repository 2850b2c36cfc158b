/*
 * Holds the entry-side trade decision helpers of the main form. The net gate evaluators check an
 * advisory result's direction, TP1/SL, net metrics and thresholds, and score it. Their output can
 * be copied onto a signal. Separate helpers reshape levels: re-entry adjustment moves the stop and
 * TP1, and stop layering derives strategy, soft and hard stops. Early-exit checks decide when an
 * opposite signal should close a losing position. The scale-in path adds to a profitable
 * same-direction position and updates the tracked signal's counters. Advisor tick entry points
 * share the _engineAnalyzeRunning flag so that a tick arriving mid-run is skipped.
 */
using System;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows.Forms;

using Binance.Net;
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Futures;
using Binance.Net.Objects.Models.Futures.Socket;

using CryptoExchange.Net.CommonObjects;
using CryptoExchange.Net.Objects;

using BridaVio;

using Newtonsoft.Json;
using static BridaVio.Advisory.TAdvisoryEngine;
using BridaVio.Advisory;

using BridaVioNetLibrary;

using MeldaNo;

using LiveCharts;
using LiveCharts.Wpf;

using static System.Net.WebRequestMethods;

using Formatting = Newtonsoft.Json.Formatting;

namespace GallaVia
{
  public partial class FrmCrypro : Form
  {

    #region ENTRY

    // ------------------------------------------------------------
    // Gate evaluator: never rejects due to "IsBlocked" etc.
    // TradeDecisionEngine.TryBuild() is the single source of truth
    // ------------------------------------------------------------
    private NetGate EvaluateNetGateOld2(
      TAdvisoryResult res,
      decimal confThreshold,
      bool highVol,
      bool vwapShock,
      decimal rrNetMin,
      decimal tp1FloorPct)
    {
      // Starts as a default NetGate. Every early return sets Ok=false and a Reason, and only the
      // pass path fills the net fields and Quality, so callers must check Ok before reading them.
      NetGate g = new NetGate();

      // Appends lines to g.Detail separated by newlines and ignores blank messages, so Detail
      // collects a diagnostic trace while Reason holds only the verdict.
      void AddDetail(string msg)
      {
        if (string.IsNullOrWhiteSpace(msg)) return;
        g.Detail = string.IsNullOrWhiteSpace(g.Detail)
          ? msg
          : g.Detail + Environment.NewLine + msg;
      }

      // Entry must be positive because it is the divisor in the fallback TP1 percentage below; a
      // null result also stops here.
      if (res == null || res.Entry <= 0m)
      {
        g.Ok = false;
        g.Reason = "Invalid signal: res/entry.";
        return g;
      }

      // Recommendation is made null-safe, trimmed and upper-cased, so " long " matches; anything
      // other than LONG or SHORT becomes no trade.
      string rec = (res.Recommendation ?? "").Trim().ToUpperInvariant();
      if (rec != "LONG" && rec != "SHORT")
      {
        g.Ok = false;
        g.Reason = "NO TRADE.";
        return g;
      }

      // SHORT stricter than LONG: Conf>=75 when EV is strong, otherwise 85
      if (rec == "SHORT")
      {
        // Example: EV 0.35 gives a minimum of 75, so Conf 80 passes; EV 0.20 gives 85, so Conf 80
        // is rejected. This SHORT rule reads the raw ExpectedValue, not the net one.
        decimal minConfShort =
          (res.ExpectedValue >= 0.30m ? 75 : 85);

        if ((decimal)res.Confidence < minConfShort)
        {
          g.Ok = false;
          g.Reason = $"FINAL DECISION :: REJECTED : SHORT requires Conf>={minConfShort:F0} " +
                     $"(EV ={res.ExpectedValue:F2}, rule={(res.ExpectedValue >= 0.30m ? "EV >=3 → 75" : "EV <3 → 85")}).";
          return g;
        }

        AddDetail($"SHORT CONF OVERRIDE :: EV ={res.ExpectedValue:F2} => minConf={minConfShort:F0}");
      }

      if (res.TakeProfit1 <= 0m || res.StopLoss <= 0m)
      {
        g.Ok = false;
        g.Reason = "Missing TP1/SL.";
        return g;
      }

      // A nonzero TP1Pct is used as is; otherwise it is derived from prices. Example: Entry 60000
      // and TP1 60600 give 600 / 60000 * 100 = 1.0 percent. Abs keeps SHORT targets below entry
      // positive too.
      decimal tp1Pct = (res.TP1Pct != 0m)
        ? Math.Abs(res.TP1Pct)
        : Math.Abs(res.TakeProfit1 - res.Entry) / res.Entry * 100m;

      // Net figures are taken as produced upstream and are only checked here, never recomputed.
      decimal evNet = res.ExpectedValueNet;
      decimal rrNet = res.RiskRewardRatioNet;

      // NET metrics should come from Analyze unless they are genuinely zero
      decimal costFromTP = res.TradeCostEstimate;
      decimal winFromTP = res.AvgWinNet;
      decimal lossFromTP = res.AvgLossNet;
      decimal pUsed = res.PUsed;

      AddDetail($"GATE INPUT :: rec={rec}, Conf={res.Confidence:F1}, TP1%={tp1Pct:F3}, highVol={highVol}, vwapShock={vwapShock}");
      AddDetail($"NET METRICS :: EVnet={evNet:F2}, RRnet={rrNet:F2}, WinNet={winFromTP:F2}, LossNet={lossFromTP:F2}, Cost={costFromTP:F2}, p={pUsed:P0}");

      // If NOT valid NET metrics exist, we cannot size/decide properly downstream
      if (res.TradeCostEstimate <= 0m || res.AvgLossNet <= 0m)
      {
        // Both cost and average net loss must be positive, so a zero loss figure rejects even when
        // the other net metrics are filled.
        g.Ok = false;
        g.Reason = "NET metrics not populated.";
        return g;
      }

      // Hard gates (keep them simple)
      // NOTE: For SHORT we already applied dynamic conf above; these base gates remain for LONG.
      if (rec != "SHORT" && (decimal)res.Confidence < confThreshold)
      {
        // Only LONG reaches this threshold; SHORT already passed its own EV-dependent minimum and
        // ignores confThreshold.
        g.Ok = false;
        g.Reason = $"FINAL DECISION :: REJECTED : Conf {res.Confidence:F1} < {confThreshold:F1}.";
        return g;
      }

      // Both sides are in percent units; for example a floor of 0.5 rejects a 0.3 percent target.
      if (tp1Pct < tp1FloorPct)
      {
        g.Ok = false;
        g.Reason = $"FINAL DECISION :: REJECTED : TP1% {tp1Pct:F3} < floor {tp1FloorPct:F3}.";
        return g;
      }

      // This is the real guard
      if (winFromTP <= 0m)
      {
        // A non-positive net win means the TP1 profit left after costs is nothing, so no reward
        // remains to justify the trade.
        g.Ok = false;
        g.Reason = $"FINAL DECISION :: REJECTED : TP1 cannot beat costs (WinNet={winFromTP:F2}, Cost={costFromTP:F2}).";
        return g;
      }

      // Compared directly; for example RRnet 0.9 against a minimum of 1.0 rejects.
      if (rrNet < rrNetMin)
      {
        g.Ok = false;
        g.Reason = $"FINAL DECISION :: REJECTED : RRnet {rrNet:F2} < {rrNetMin:F2}.";
        return g;
      }

      // The final hard gate uses the raw ExpectedValue; evNet is only logged and stored on the
      // gate.
      if (res.ExpectedValue <= 0m)
      {
        g.Ok = false;
        g.Reason = $"FINAL DECISION :: REJECTED : EV {res.ExpectedValue:F2} <= 0.";
        return g;
      }

      // Gentle penalties (soft)
      decimal badShortPenalty = (rec == "SHORT") ? 5m : 0m;
      // Soft penalties lower Quality without rejecting: high volatility costs 8, a VWAP shock 6,
      // and SHORT another 5.
      decimal qPenalty = (highVol ? 8m : 0m) + (vwapShock ? 6m : 0m);

      // Quality uses Conf + EV + net RR.
      decimal Q = (0.55m * (decimal)res.Confidence)
                + (35m * res.ExpectedValue)
                + (12m * (rrNet - 1.0m))
                - qPenalty
                - badShortPenalty;

      // Worked Q: Conf 80, EV 0.40, RRnet 1.5, LONG with highVol only gives 44 + 14 + 6 - 8 = 56.
      // The pass path copies all net figures into the gate so later steps can reuse them.
      g.Ok = true;
      g.TradeCost = costFromTP;
      g.NetWin = winFromTP;
      g.NetLoss = lossFromTP;
      g.RRNet = rrNet;
      g.EVNet = evNet;
      g.TP1Pct = tp1Pct;
      g.P = pUsed;
      g.Quality = Q;
      g.Reason =
        $"FINAL DECISION :: OK (PASS) (Net-from-Analyze): EVnet={evNet:F2}, RRnet={rrNet:F2}, TP1%={tp1Pct:F3}, cost={costFromTP:F2}, Q={Q:F2}.";
      return g;
    }

    /// <summary>
    /// Runs the same gate sequence as EvaluateNetGateOld2 with three differences. confThreshold
    /// applies to both directions. The missing-metrics check rejects only when every net field is
    /// empty. EVnet, rather than raw EV, drives the final gate and the Quality score.
    /// </summary>
    private NetGate EvaluateNetGateOld(
      TAdvisoryResult res,
      decimal confThreshold,
      bool highVol,
      bool vwapShock,
      decimal rrNetMin,
      decimal tp1FloorPct)
    {
      NetGate g = new NetGate();

      if (res == null || res.Entry <= 0m)
      {
        g.Ok = false;
        g.Reason = "Invalid signal: res/entry.";
        return g;
      }

      // IMPORTANT: do NOT look at res.IsBlocked anymore.
      // Blocked is a display-only safety flag and it stays true even when TryBuild() creates a valid signal.
      string rec = (res.Recommendation ?? "").Trim().ToUpperInvariant();
      if (rec != "LONG" && rec != "SHORT")
      {
        g.Ok = false;
        g.Reason = "NO TRADE.";
        return g;
      }

      if (res.TakeProfit1 <= 0m || res.StopLoss <= 0m)
      {
        g.Ok = false;
        g.Reason = "Missing TP1/SL.";
        return g;
      }

      // Same TP1 percentage fallback as above; Entry was already checked as positive, so the
      // division is defined.
      decimal tp1Pct = (res.TP1Pct != 0m)
        ? Math.Abs(res.TP1Pct)
        : Math.Abs(res.TakeProfit1 - res.Entry) / res.Entry * 100m;

      // NEW: trust Analyze outputs (from TryBuild)
      decimal evNet = res.ExpectedValueNet;
      decimal rrNet = res.RiskRewardRatioNet;

      // NEW: cost/win/loss are already “net” from Analyze, so don't recompute them here.
      decimal costFromTP = res.TradeCostEstimate;
      decimal winFromTP = res.AvgWinNet;
      decimal lossFromTP = res.AvgLossNet;
      decimal pUsed = res.PUsed;

      // If something is truly missing (legacy path), skip instead of inventing assumptions.
      if (costFromTP <= 0m && evNet == 0m && rrNet == 0m && winFromTP == 0m && lossFromTP == 0m)
      {
        // Rejects only when cost is non-positive and all other net fields are exactly zero. A
        // partly filled set moves on to the hard gates, where a zero WinNet still rejects it.
        g.Ok = false;
        g.Reason = "NET metrics not populated (ExpectedValueNet/RiskRewardRatioNet/TradeCostEstimate).";
        return g;
      }

      // Hard gates (keep your existing logic style)
      if ((decimal)res.Confidence < confThreshold)
      {
        // Here SHORT and LONG share one confidence threshold; there is no EV-dependent SHORT
        // minimum.
        g.Ok = false;
        g.Reason = $"FINAL DECISION :: REJECTED : Conf {res.Confidence:F1} < {confThreshold:F1}.";
        return g;
      }

      if (tp1Pct < tp1FloorPct)
      {
        g.Ok = false;
        g.Reason = $"FINAL DECISION :: REJECTED : TP1% {tp1Pct:F3} < floor {tp1FloorPct:F3}.";
        return g;
      }

      // This is the real guard you were missing for “TP cannot beat costs”:
      if (winFromTP <= 0m)
      {
        g.Ok = false;
        g.Reason = $"FINAL DECISION :: REJECTED : TP1 cannot beat costs (WinNet={winFromTP:F2}, Cost={costFromTP:F2}).";
        return g;
      }

      if (rrNet < rrNetMin)
      {
        g.Ok = false;
        g.Reason = $"FINAL DECISION :: REJECTED : RRnet {rrNet:F2} < {rrNetMin:F2}.";
        return g;
      }

      // Positivity is required of the net EV here, so a trade that is profitable only before costs
      // is rejected.
      if (evNet <= 0m)
      {
        g.Ok = false;
        g.Reason = $"FINAL DECISION :: REJECTED : EVnet {evNet:F2} <= 0.";
        return g;
      }

      // Optional: gentle penalties (instead of hard NO TRADE for some subtypes)
      decimal badShortPenalty = (rec == "SHORT") ? 5m : 0m;
      decimal qPenalty = (highVol ? 8m : 0m) + (vwapShock ? 6m : 0m);

      // Quality uses NET EV/RR, not “raw/unknown net”
      decimal Q = (0.55m * (decimal)res.Confidence)
                + (35m * evNet)
                + (12m * (rrNet - 1.0m))
                - qPenalty
                - badShortPenalty;

      // Example: Conf 90, EVnet 0.20, RRnet 0.8, SHORT with a VWAP shock gives 49.5 + 7 - 2.4 - 6
      // - 5 = 43.1. RRnet below 1 subtracts, and Q has no floor, so it can go negative.
      g.Ok = true;
      g.TradeCost = costFromTP;
      g.NetWin = winFromTP;
      g.NetLoss = lossFromTP;
      g.RRNet = rrNet;
      g.EVNet = evNet;
      g.TP1Pct = tp1Pct;
      g.P = pUsed;
      g.Quality = Q;
      g.Reason =
        $"FINAL DECISION :: OK (PASS) (Net-from-Analyze): EVnet={evNet:F2}, RRnet={rrNet:F2}, TP1%={tp1Pct:F3}, cost={costFromTP:F2}, Q={Q:F2}.";
      return g;
    }

    /// <summary>
    /// Applies the gate's quality weights to a stored signal's raw Confidence, ExpectedValue and
    /// RiskRewardRatio, with no volatility, VWAP or SHORT penalties. A penalised gate Quality can
    /// therefore read lower for the same inputs. Example: Conf 70, EV 0.3, RR 1.2 gives 38.5 + 10.5
    /// + 2.4 = 51.4. The active signal must not be null.
    /// </summary>
    private static decimal ApproxActiveQuality(TAdvisorySignal active)
    {
      // Keep it aligned with the same spirit as TrySelectBestSignalByQuality :
      // confidence + EV + RR (small constants can be adjusted later)
      decimal conf = (decimal)active.Confidence;
      decimal ev = active.ExpectedValue;
      decimal rr = active.RiskRewardRatio;

      // Weighted quality (same formula you already use in orchestration)
      decimal q =
          0.55m * conf +
          35m * ev +
          12m * (rr - 1.0m);

      return q;
    }

    /// <summary>
    /// Copies the gate's net figures and Quality onto the signal and flags it as gate-evaluated;
    /// does nothing when either argument is null. It does not check gate.Ok, so a failed gate's
    /// values are copied too.
    /// </summary>
    private static void UpdateSignalFromGate(TAdvisorySignal signal, NetGate gate)
    {
      if(signal == null || gate == null) return;
      signal.PUsed = gate.P;
      signal.AvgWinNet = gate.NetWin;
      signal.AvgLossNet = gate.NetLoss;
      signal.TradeCostEstimate = gate.TradeCost;
      signal.RiskRewardRatioNet = gate.RRNet;
      signal.ExpectedValueNet = gate.EVNet;
      signal.TP1Perc = gate.TP1Pct;
      signal.GateEvaluated = true;
      signal.Quality = gate.Quality;
    }

    /// <summary>
    /// For a LONG or SHORT result that is a re-entry or follows a win, moves the stop further from
    /// entry and TP1 closer to it by ATR multiples. It then recomputes amounts and percentages from
    /// a quantity derived from btcUsd and btcPercent. Fresh entries pass through untouched.
    /// </summary>
    private void ApplyReEntryLevelAdjustments(
      TAdvisoryResult res,
      bool isReEntry,
      bool postWinExhaustion,
      decimal btcUsd,
      decimal btcPercent,
      TAdvisoryModelType modelType)
    {
      if(res == null) return;

      string rec = (res.Recommendation ?? "").Trim().ToUpperInvariant();
      if(rec != "LONG" && rec != "SHORT") return;

      // Only tighten on re-entry/post-win exhaustion
      if(!isReEntry && !postWinExhaustion) return;
      // All four inputs must be positive, because ATR scales every adjustment and the levels
      // define risk and target.
      if(res.Entry <= 0m || res.Atr <= 0m || res.StopLoss <= 0m || res.TakeProfit1 <= 0m) return;

      decimal entry = res.Entry;
      decimal PctFromEntry(decimal price) => ((price - entry) / entry) * 100m;

      // Keep BTC size exactly as sizing produced (based on final SL):
      decimal currentQty = (entry > 0m ? (btcUsd / entry) : 0m) * (btcPercent / 100m);
      // Quantity is USD divided by entry, times a percentage. For example btcUsd 1000, entry 50000
      // and btcPercent 100 give 0.02. A zero or negative quantity exits without changing anything.
      if(currentQty <= 0m) return;

      bool isLong = (rec == "LONG");

      decimal slNew = res.StopLoss;
      decimal tp1New = res.TakeProfit1;
      decimal tp2New = res.TakeProfit2;

      // Inputs
      decimal atr = res.Atr;

      decimal riskOld = Math.Abs(entry - slNew);
      if(riskOld <= 0m) return;

      // How much to tighten
      decimal slBufferAtrReEntry = isReEntry ? 0.35m : 0m;
      decimal tp1PullbackAtrReEntry = isReEntry ? 0.20m : 0m;

      // post-win extra
      if(postWinExhaustion)
      {
        // Buffers add up. A re-entry after a win gives 0.60 ATR for the stop and 0.40 ATR for TP1;
        // post-win alone gives 0.25 and 0.20.
        slBufferAtrReEntry += 0.25m;
        tp1PullbackAtrReEntry += 0.20m;
      }

      // SEMI model → slightly conservative (same spirit as your other rules)
      if(modelType == TAdvisoryModelType.Semi)
      {
        // Semi scales both buffers by 0.70, so 0.60 ATR becomes 0.42 ATR.
        slBufferAtrReEntry *= 0.70m;
        tp1PullbackAtrReEntry *= 0.70m;
      }

      // --- SL tighten: compress risk toward entry by pulling SL away from entry ---
      // isLong : newRisk = oldRisk + buffer, newSL = entry - newRisk
      if(slBufferAtrReEntry > 0m)
      {
        // Example LONG: entry 50000, SL 49500, ATR 400 and buffer 0.35 give 140, so SL moves to
        // 50000 - (500 + 140) = 49360. With a positive buffer the stop always moves further from
        // entry.
        decimal bufferUsd = slBufferAtrReEntry * atr;

        if(isLong) slNew = entry - (riskOld + bufferUsd);
        else slNew = entry + (riskOld + bufferUsd);
      }

      // Recompute oldRisk after SL change
      riskOld = Math.Abs(entry - slNew);

      // --- TP1 pullback (optional) ---
      if(tp1PullbackAtrReEntry > 0m)
      {
        // TP1 moves toward entry by the pullback. If that reaches or crosses entry, it is reset to
        // 0.20 ATR on the profit side, then capped so it never passes a set TP2.
        decimal reduceUsd = tp1PullbackAtrReEntry * atr;

        if(isLong)
        {
          tp1New = tp1New - reduceUsd;
          if(tp1New <= entry) tp1New = entry + 0.20m * atr; // ensure still TP

          // cap by TP2 if exists
          if(tp2New > 0m && tp1New > tp2New) tp1New = tp2New;
        }
        else
        {
          tp1New = tp1New + reduceUsd;
          if(tp1New >= entry) tp1New = entry - 0.20m * atr;

          // For shorts TP2 lies below TP1, so the cap uses less-than and TP1 stops at TP2.
          if(tp2New > 0m && tp1New < tp2New) tp1New = tp2New; // for shorts TP2 < TP1
        }
      }

      // --- Commit back to signal + recompute "BTC result" metrics ---
      res.StopLoss = slNew;
      res.TakeProfit1 = tp1New;
      res.TakeProfit2 = tp2New;

      // Amounts are signed by direction: targets come out positive and the stop amount negative
      // for both sides. Example LONG with quantity 0.02 and SL 49360: (49360 - 50000) * 0.02 =
      // -12.8.
      res.TakeProfit1Amount = isLong ? (tp1New - entry) * currentQty : (entry - tp1New) * currentQty;
      res.TakeProfit2Amount = (tp2New > 0m)
        ? (isLong ? (tp2New - entry) * currentQty : (entry - tp2New) * currentQty)
        : 0m;

      res.StopLossAmount = isLong ? (slNew - entry) * currentQty : (entry - slNew) * currentQty;

      // Percentages are negated for SHORT, so TP percentages stay positive and the SL percentage
      // negative in both directions.
      res.TP1Pct = isLong ? PctFromEntry(tp1New) : -PctFromEntry(tp1New);
      res.TP2Pct = (tp2New > 0m) ? (isLong ? PctFromEntry(tp2New) : -PctFromEntry(tp2New)) : 0m;
      res.SLPct = isLong ? PctFromEntry(slNew) : -PctFromEntry(slNew);

      // Log
      res.Rationale.Add($"ReEntryLevelAdjust: reEntry={isReEntry}, postWinExh={postWinExhaustion} → SL/TP1 adjusted.");
      // Rationale must already exist on the result, since lines are appended without a null check.
      res.Rationale.Add($"ReEntryLevelAdjust: SL={res.StopLoss:F2}, TP1={res.TakeProfit1:F2}, TP2={res.TakeProfit2:F2}, TP1%={res.TP1Pct:F3}.");
    }

    /// <summary>
    /// Returns true, with a reason text, only when four conditions hold. The result recommends the
    /// side opposite the open position. The last 15m close has broken the soft stop by a meaningful
    /// ATR distance. The position is in loss. Confidence and EVnet reach the strong or medium mode.
    /// </summary>
    private bool mExitMicroFlip(
      TAdvisoryResult res,
      bool positionIsLong,
      BinancePositionV3 vPos,
      decimal softStopLoss,
      out string vreason)
    {
      vreason = null;

      // Missing inputs or non-positive levels return false, leaving the reason null.
      if(res == null || vPos == null) return false;
      if(softStopLoss <= 0m || res.Entry <= 0m) return false;

      string opposite = (res.Recommendation ?? "")
        .Trim()
        .ToUpperInvariant();

      // Only a recommendation opposite the position counts; a same-side or NO TRADE result never
      // triggers an exit.
      bool oppositeConfirmed =
        (positionIsLong && opposite == "SHORT") ||
        (!positionIsLong && opposite == "LONG");

      if(!oppositeConfirmed) return false;

      // IMPORTANT:
      // Soft SL must be checked against REAL closed candle price, not pending Entry.
      decimal close15 =
        res.ExecLastClose > 0m
          ? res.ExecLastClose
          : res.Entry;

      // LONG is broken at or below the soft stop and SHORT at or above it. When ExecLastClose is
      // not positive, Entry stands in for the close.
      bool softBroken =
        positionIsLong
          ? close15 <= softStopLoss
          : close15 >= softStopLoss;

      if(!softBroken) return false;

      // Break distance filter: trivial close-through-SL helps MicroFlip backtests,
      // but here it would close a trade on a tiny real-time close break.
      decimal breakDistance = Math.Abs(close15 - softStopLoss);

      // Example: ATR 300 requires a close at least 30 beyond the soft stop, so a close 20 past it
      // is ignored. With no ATR the filter is skipped.
      if(res.Atr > 0m &&
          breakDistance < 0.10m * res.Atr)
      {
        return false;
      }

      // Measured from the exchange position's entry to the 15m close. Example: LONG entered at
      // 50000 with a close of 49500 gives -1.0 percent; break-even or profit returns false.
      decimal pnlPct =
        positionIsLong
          ? (close15 - vPos.EntryPrice) / vPos.EntryPrice * 100m
          : (vPos.EntryPrice - close15) / vPos.EntryPrice * 100m;

      // MicroFlip only before real SL was economically useful
      if(pnlPct >= 0m) return false;

      // Defaults to true, so missing mid-timeframe closes never block the medium mode.
      bool midConfirms = true;

      if(res.MidLastClose > 0m &&
          res.MidLastLastClose > 0m)
      {
        // LONG needs the latest mid close below the one before it; SHORT needs it above.
        midConfirms =
          positionIsLong
            ? res.MidLastClose < res.MidLastLastClose
            : res.MidLastClose > res.MidLastLastClose;
      }

      // Strong mode (Conf at least 84 and EVnet at least 0) needs no mid confirmation. Medium mode
      // needs Conf at least 78, EVnet above -0.10 and the mid confirmation. Example: Conf 80,
      // EVnet -0.05 and a confirming mid close pass as medium.
      bool strongMode =
        res.Confidence >= 84 &&
        res.ExpectedValueNet >= 0m;

      bool mediumWithConfirmation =
        res.Confidence >= 78 &&
        res.ExpectedValueNet > -0.10m &&
        midConfirms;

      if(!strongMode && !mediumWithConfirmation)
        return false;

      string mode =
        strongMode
          ? "Strong opposite signal"
          : "Medium opposite signal + 4h confirmation";

      vreason =
        "SOFT_SL_MICRO_FLIP: " +
        (positionIsLong ? "LONG" : "SHORT") +
        " soft SL broken by 15m close. " +
        $"Close15m={close15:F2}, SoftSL={softStopLoss:F2}, BreakDist={breakDistance:F2}, " +
        $"PnL={pnlPct:+0.00;-0.00}%, Opposite={opposite}, Conf={res.Confidence:F1}, " +
        $"EVNet={res.ExpectedValueNet:F2}, MidConfirm={midConfirms}, Mode={mode}.";

      return true;
    }

    /// <summary>
    /// Exits on an opposite recommendation with Confidence of at least 85, positive raw EV and any
    /// loss. The loss is measured at res.Entry rather than a closed candle, and no soft stop is
    /// involved. res and vPos must be non-null.
    /// </summary>
    private bool mExitMicroFlipOld(TAdvisoryResult res,
        bool positionIsLong,
        BinancePositionV3 vPos,
        out string vreason)
    {
      vreason = null;

      string opposite = (res.Recommendation ?? "")
          .Trim()
          .ToUpperInvariant();

      bool oppositeConfirmed =
          (positionIsLong && opposite == "SHORT") ||
          (!positionIsLong && opposite == "LONG");

      if(!oppositeConfirmed) return false;

      if(res.Confidence < 85) return false;
      if(res.ExpectedValue <= 0m) return false;

      decimal pnlPct;
      // Entry stands in for the current price when computing PnL.
      decimal currentPrice = res.Entry;

      if(positionIsLong)
      {
        pnlPct = (currentPrice - vPos.EntryPrice) / vPos.EntryPrice * 100m;
      }
      else
      {
        pnlPct = (vPos.EntryPrice - currentPrice) / vPos.EntryPrice * 100m;
      }

      // Any negative PnL qualifies; no minimum loss size is applied.
      bool pnlInLossBeyondMicroThreshold = pnlPct < 0m;
      if(!pnlInLossBeyondMicroThreshold) return false;

      vreason =
          $"MICRO_FLIP: {(positionIsLong ? "LONG" : "SHORT")} in loss ({pnlPct:+0.00;-0.00}%), " +
          $"opposite {opposite} signal Conf={res.Confidence}, EV={res.ExpectedValue:F2}";

      return true;
    }

    /// <summary>
    /// Delegates to TAdvisoryEngine.mShouldEmergencyExit_MicroFlip. It passes the execution
    /// candles, the last index, the position entry, EMA50, ATR and a fixed set of numeric tuning
    /// arguments, and returns that call's reason.
    /// </summary>
    private bool mExitMicroFlipOldV2080(TAdvisoryResult res,
        bool positionIsLong,
        BinancePositionV3 vPos,
        out string vreason)
    {
      // ExecCandlesUsed must hold at least one candle, otherwise the index passed is -1.
      int vLastIdx = res.ExecCandlesUsed.Count - 1;
      bool vresult = TAdvisoryEngine.mShouldEmergencyExit_MicroFlip(
          res.ExecCandlesUsed.ToArray(),
          vLastIdx,
          positionIsLong,
          entryPrice: vPos.EntryPrice,
          ema50: res.Ema50,
          atr: res.Atr,
          out string? vreason_,
          8,
          10,
          3,
          0.15m,
          0.60m,
          0.05m,
          0.10m,
          0.45m);
      vreason = vreason_;
      return vresult;
    }

    /// <summary>
    /// Adds to an existing same-direction exchange position when the gate passed and an executed
    /// open signal exists that the new signal beats. Unrealized profit must also cover half the
    /// estimated cost, and count, spacing and size caps must allow it. Each rejection sets
    /// ExecutionSkippedReason and a rationale line and returns null; a failed execution returns its
    /// failed result.
    /// </summary>
    private async Task<TFuturesExecResult?> TryScaleInExistingPositionAsync(
    string symbol,
    string tf,
    TAdvisoryResult res,
    TAdvisorySignal signal,
    NetGate gate,
    int leverage)
    {
      if(gate == null || !gate.Ok)
      {
        signal.ExecutionSkippedReason = "ScaleInBlocked_GateFailed";
        res.Rationale.Add("Scale-in blocked: gate failed.");
        return null;
      }

      BinancePositionV3 openPos = await _botCtrl.mGetFirstOpenPosition(symbol);
      if(openPos == null || Math.Abs(openPos.PositionAmt) <= 0m)
      {
        signal.ExecutionSkippedReason = "ScaleInBlocked_NoExchangePosition";
        res.Rationale.Add("Scale-in blocked: no open exchange position found.");
        return null;
      }

      // In one-way mode (PositionSide.Both) the direction comes from the sign of PositionAmt; in
      // hedge mode it comes from the side itself.
      bool openLong = openPos.PositionSide == PositionSide.Both
        ? openPos.PositionAmt > 0m
        : openPos.PositionSide == PositionSide.Long;

      // Any recommendation other than LONG counts as SHORT here; res.Recommendation must not be
      // null.
      bool sameDirection = res.Recommendation.Equals("LONG", StringComparison.OrdinalIgnoreCase)
        ? openLong
        : !openLong;

      if(!sameDirection)
      {
        signal.ExecutionSkippedReason = "ScaleInBlocked_OppositeDirection";
        res.Rationale.Add("Scale-in blocked: open position direction differs from signal.");
        return null;
      }

      TAdvisorySignal? activeSignal =
        TAdvisorySignalTracker.GetLastExecutedOpenSignal(symbol, tf, res.Recommendation);

      if(activeSignal == null)
      {
        signal.ExecutionSkippedReason = "ScaleInBlocked_NoActiveSignal";
        res.Rationale.Add("Scale-in blocked: no active executed signal reference found.");
        return null;
      }

      // The active signal's Id is handed to the scale-in execution as the position reference, so
      // an empty Id stops here.
      if(activeSignal.Id == Guid.Empty)
      {
        signal.ExecutionSkippedReason = "ScaleInBlocked_MissingPositionRecordId";
        res.Rationale.Add("Scale-in blocked: active signal has no PositionRecordId.");
        return null;
      }

      // Example: an active Conf of 80 needs at least 83, plus strictly higher EVnet and RRnet;
      // ties fail.
      bool materiallyBetter =
        res.Confidence >= activeSignal.Confidence + 3 &&
        res.ExpectedValueNet > activeSignal.ExpectedValueNet &&
        res.RiskRewardRatioNet > activeSignal.RiskRewardRatioNet;

      if(!materiallyBetter)
      {
        signal.ExecutionSkippedReason = "ScaleInBlocked_NotBetter";
        res.Rationale.Add("Scale-in blocked: signal is not materially better than active signal.");
        return null;
      }

      decimal currentQty = Math.Abs(openPos.PositionAmt);
      decimal incomingQty = res.BTCToTrade;

      // Uses res.Entry as the current price. Example LONG of 0.02 entered at 50000 with Entry
      // 50300: 300 * 0.02 = 6.
      decimal unrealized =
        openLong
          ? (res.Entry - openPos.EntryPrice) * currentQty
          : (openPos.EntryPrice - res.Entry) * currentQty;

      // Without a positive cost estimate a fixed 1.15 is used, so the required unrealized profit
      // becomes 0.575.
      decimal estimatedFee =
        res.TradeCostEstimate > 0m
          ? res.TradeCostEstimate
          : 1.15m;

      // This threshold only allows scale-ins when the current trade is already
      // profitable enough to cover at least 50% of the estimated trade cost.
      // Lower value = scaling triggers on small profit / Higher value = scaling happens only on strong trades
      if(unrealized < estimatedFee * 0.50m)
      {
        signal.ExecutionSkippedReason = "ScaleInBlocked_UnrealizedTooSmall";
        res.Rationale.Add($"Scale-in blocked: unrealized={unrealized:F2}, required={estimatedFee * 0.50m:F2}.");
        return null;
      }

      // At most two scale-ins per active signal, counted on the tracked signal.
      int maxScaleIns = 2;

      if(activeSignal.ScaleInCount >= maxScaleIns)
      {
        signal.ExecutionSkippedReason = "ScaleInBlocked_MaxScaleIns";
        res.Rationale.Add($"Scale-in blocked: max scale-ins reached {activeSignal.ScaleInCount}/{maxScaleIns}.");
        return null;
      }

      if(activeSignal.LastScaleInPrice > 0m && res.Atr > 0m)
      {
        // Example: last add at 50300, Entry 50500 and ATR 300 give 0.67 ATR, enough. The first
        // scale-in skips this check because LastScaleInPrice is still zero.
        decimal spacingAtr =
          Math.Abs(res.Entry - activeSignal.LastScaleInPrice) / res.Atr;

        if(spacingAtr < 0.50m)
        {
          signal.ExecutionSkippedReason = "ScaleInBlocked_InsufficientSpacing";
          res.Rationale.Add($"Scale-in blocked: spacing {spacingAtr:F2} ATR < 0.50 ATR.");
          return null;
        }
      }

      // Without a recorded base size, the current size acts as the base.
      decimal baseQty =
        activeSignal.BaseQty > 0m
          ? activeSignal.BaseQty
          : currentQty;

      // Caps total size at 1.8 times base and each add at half the current size. Example: base
      // 0.02, current 0.03, incoming 0.02 give limits 0.015 and 0.006, so 0.006 is added; at 0.036
      // no capacity remains.
      decimal maxTotalQty = baseQty * 1.80m;
      decimal maxAddByCurrent = currentQty * 0.50m;
      decimal maxAddToCap = maxTotalQty - currentQty;

      decimal addQty = Math.Min(incomingQty, Math.Min(maxAddByCurrent, maxAddToCap));

      if(addQty <= 0m)
      {
        signal.ExecutionSkippedReason = "ScaleInBlocked_NoCapacity";
        res.Rationale.Add("Scale-in blocked: no remaining exposure capacity.");
        return null;
      }

      // BTCToTrade is swapped to addQty so the scale-in call receives the capped size through res,
      // then restored so the caller sees the original size.
      decimal originalQty = res.BTCToTrade;
      res.BTCToTrade = addQty;

      TFuturesExecResult? scaleExec =
        await mExecuteFutureScaleInSafe(
          activeSignal.Id,
          res,
          openLong,
          leverage,
          symbol,
          tf);

      res.BTCToTrade = originalQty;

      if(scaleExec == null || !scaleExec.Success)
      {
        signal.ExecutionSkippedReason = "ScaleInExecuteFailed";
        res.Rationale.Add("Scale-in failed: " + (scaleExec?.Message ?? "null execution result"));
        return scaleExec;
      }

      // Tracker counters change only after a successful execution, so failed attempts don't use up
      // scale-in slots or spacing.
      activeSignal.ScaleInCount += 1;
      activeSignal.LastScaleInPrice = res.Entry;
      activeSignal.ScaledQty += addQty;

      // Marks the new signal as a scale-in child of the active one, and clears the skip reason set
      // by any earlier attempt.
      signal.IsScaleIn = true;
      signal.ParentSignalId = activeSignal.Id;
      signal.ExecutedOnBinance = true;
      signal.AutoOpenExecuted = true;
      signal.ExecutionSkippedReason = null;

      res.Rationale.Add(
        $"Scale-in executed: AddQty={addQty}, CurrentQtyBefore={currentQty}, " +
        $"IncomingQty={incomingQty}, MaxTotalQty={maxTotalQty}, " +
        $"ScaleInCount={activeSignal.ScaleInCount}/{maxScaleIns}.");

      return scaleExec;
    }

    /// <summary>
    /// Returns true only when the last closed signal for the symbol and timeframe ran in the same
    /// direction, ended as a Win and closed less than two hours ago. Example: a LONG win closed 90
    /// minutes ago blocks a new LONG; a SHORT or a loss does not.
    /// </summary>
    private bool IsPostWinResetBlocked(string symbol, string tf, TAdvisoryResult res)
    {
      TAdvisorySignal? lastClosed =
        TAdvisorySignalTracker.GetLastClosedSignal(symbol, tf);

      if(lastClosed == null || lastClosed.ClosedAt == null)
        return false;

      bool sameDirection =
        string.Equals(
          lastClosed.Direction,
          res.Recommendation,
          StringComparison.OrdinalIgnoreCase);

      if(!sameDirection)
        return false;

      if(lastClosed.Outcome != TAdvisorySignalOutcome.Win)
        return false;

      // ClosedAt is compared against UtcNow, so it is expected in UTC.
      TimeSpan elapsed =
        DateTime.UtcNow - lastClosed.ClosedAt.Value;

      if(elapsed >= TimeSpan.FromHours(2.0))
        return false;

      return true;
    }

    /// <summary>
    /// Derives three stop levels from the current stop. The strategy stop keeps it. The soft stop
    /// widens it to an ATR distance when that is farther. The hard stop sits near liquidation but
    /// is never tighter than soft. Without a liquidation price the hard stop equals the soft stop.
    /// </summary>
    private void PrepareStopLossLayers(TAdvisoryResult res, string rec)
    {
      if(res == null) return;
      if(res.Entry <= 0m || res.StopLoss <= 0m) return;

      bool isLong = rec.Equals(
        "LONG",
        StringComparison.OrdinalIgnoreCase);

      // ---------------------------------------------------------
      // Layer 1 — Strategy SL
      // Internal calculated structural stop from TryBuild()
      // ---------------------------------------------------------
      res.StrategyStopLoss = res.StopLoss;

      // ---------------------------------------------------------
      // Layer 2 — Soft SL
      // Broker-side adaptive protection
      // This can trigger earlier and exit via TAKE_PROFIT_MARKET
      // when close breaks beyond the stop area.
      // ---------------------------------------------------------
      decimal softStop = res.StrategyStopLoss;

      if(res.Atr > 0m)
      {
        // If price memory is weak / trade is poor → tighter soft stop
        decimal atrMult = 1.8m;

        // Example: Conf 86, EVnet 0.35, RRnet 0.7 and no post-win exhaustion give 3.0; Conf 82
        // with EVnet 0.2 gives 2.5; anything else keeps 1.8.
        if(res.Confidence >= 85 &&
            res.ExpectedValueNet >= 0.30m &&
            res.RiskRewardRatioNet >= 0.65m &&
            !res.PostWinExhaustion)
        {
          // If price memory is good → allow more room
          atrMult = 3.0m;
        }
        else if(res.Confidence >= 80 &&
            res.ExpectedValueNet >= 0.15m)
        {
          atrMult = 2.5m;
        }

        decimal atrBuffer = atrMult * res.Atr;

        decimal atrBasedSoftStop =
          isLong
            ? res.Entry - atrBuffer
            : res.Entry + atrBuffer;

        // Use the ATR-based soft stop only when it is farther than the original SL distance
        decimal originalDistance =
          Math.Abs(res.Entry - res.StrategyStopLoss);

        decimal adaptiveDistance =
          Math.Abs(res.Entry - atrBasedSoftStop);

        // Example LONG: entry 50000, strategy SL 49600, ATR 300, multiplier 1.8. The ATR stop at
        // 49460 is 540 away versus 400, so it becomes the soft stop. The soft stop is never closer
        // to entry than the strategy stop.
        if(adaptiveDistance > originalDistance)
          softStop = atrBasedSoftStop;
        else
          softStop = res.StrategyStopLoss;
      }

      res.SoftStopLoss = softStop;

      // ---------------------------------------------------------
      // Layer 3 — Hard exchange safety SL
      // Native Binance STOP_MARKET
      // Only for worst-case/disaster control.
      // ---------------------------------------------------------
      decimal hardStop = res.SoftStopLoss;

      if(res.Liquidation > 0m)
      {
        // Buffer before liquidation only
        decimal liqBuffer = 0.15m;
        // The buffer is 15 percent of the entry-to-liquidation gap. Example LONG: entry 50000 and
        // liquidation 45000 give a buffer of 750 and a hard stop of 45750, below a soft stop of
        // 49460, so it stays.
        decimal hardBuffer = Math.Abs(res.Entry - res.Liquidation) * liqBuffer;

        hardStop =
            isLong
                ? res.Liquidation + hardBuffer
                : res.Liquidation - hardBuffer;

        // Do NOT make the hard stop tighter than Soft SL
        if(isLong)
        {
          // A LONG hard stop above soft is pulled down to soft, then pushed back above liquidation
          // if needed. The liquidation check runs last, so it outranks the soft cap.
          if(hardStop > res.SoftStopLoss)
            hardStop = res.SoftStopLoss;

          // Safety: still leave buffer before liquidation
          if(hardStop <= res.Liquidation)
            hardStop = res.Liquidation + hardBuffer;
        }
        else
        {
          // Mirror of the LONG rule: not below soft, and kept a buffer under liquidation.
          if(hardStop < res.SoftStopLoss)
            hardStop = res.SoftStopLoss;

          if(hardStop >= res.Liquidation)
            hardStop = res.Liquidation - hardBuffer;
        }
      }

      res.HardStopLoss = hardStop;
      // True whenever the hard stop differs from the strategy stop, including when only the soft
      // widening moved it.
      res.HardStopLossApplied =
        res.HardStopLoss != res.StrategyStopLoss;

      res.Rationale.Add(
        $"SL Layers prepared: " +
        $"StrategySL={res.StrategyStopLoss:F2}, " +
        $"SoftSL={res.SoftStopLoss:F2}, " +
        $"HardSL={res.HardStopLoss:F2}, " +
        $"Liq={res.Liquidation:F2}.");
    }

    /// <summary>
    /// Replaces the stop with an ATR-based one using the soft-stop multiplier tiers. It does so
    /// only when the new stop is wider than the existing one and the TP1 distance stays at least
    /// 0.40 of the new stop distance.
    /// </summary>
    private void ApplyAdaptiveAtrStopLossOld(TAdvisoryResult res, string rec)
    {
      if(res == null) return;
      if(res.Atr <= 0m || res.Entry <= 0m || res.TakeProfit1 <= 0m) return;

      bool isLong = rec.Equals("LONG", StringComparison.OrdinalIgnoreCase);

      // ---------------------------------------------------------
      // Adaptive ATR multiplier
      // Higher confidence + better EV/RR → wider SL
      // Weak trade → tighter SL
      // ---------------------------------------------------------

      decimal atrMult = 1.8m;

      if(res.Confidence >= 85 &&
          res.ExpectedValueNet >= 0.30m &&
          res.RiskRewardRatioNet >= 0.65m &&
          !res.PostWinExhaustion)
      {
        atrMult = 3.0m;
      }
      else if(res.Confidence >= 80 &&
          res.ExpectedValueNet >= 0.15m)
      {
        atrMult = 2.5m;
      }

      decimal atrBuffer = atrMult * res.Atr;

      decimal adaptiveStop =
        isLong
          ? res.Entry - atrBuffer
          : res.Entry + atrBuffer;

      decimal tpDist = Math.Abs(res.TakeProfit1 - res.Entry);
      decimal currentSlDist = Math.Abs(res.Entry - adaptiveStop);

      if(currentSlDist <= 0m)
        return;

      // Example: TP1 600 away with ATR 300 and multiplier 3.0 gives 600 / 900 = 0.67, accepted;
      // ATR 800 with multiplier 2.5 gives 600 / 2000 = 0.30, skipped.
      decimal atrRrAfterAdapt = tpDist / currentSlDist;

      if(atrRrAfterAdapt < 0.40m)
      {
        res.Rationale.Add(
          $"Adaptive ATR SL skipped: RR={atrRrAfterAdapt:F2} below minimum.");
        return;
      }

      // Original entry-side stop distance
      decimal originalStopDist = Math.Abs(res.Entry - res.StopLoss);

      // Accept adaptive SL only if it is wider than the current SL,
      // measured by distance from entry

      if(Math.Abs(res.Entry - adaptiveStop) > originalStopDist)
      {
        // Kept only for the rationale line, which reports old and new levels.
        decimal oldSL = res.StopLoss;
        res.StopLoss = adaptiveStop;
        RecomputeSLAmountAndPct(res);

        res.Rationale.Add(
          $"Adaptive ATR SL applied: ATRx={atrMult:F1}, " +
          $"OldSL={oldSL:F2}, NewSL={res.StopLoss:F2}");
      }
      else
      {
        res.Rationale.Add(
          "Adaptive ATR SL skipped: existing SL already wider.");
      }
    }

#if FRMCRYPRO_ADVISOR_OLD // left out of the build: older advisor ticks of another layout (chkAdvisor, lblAdvisorMsg, mCanTrade, AdvisorTickAsyncOlOld113/OlOldB, ... exist nowhere); nothing calls them
    /// <summary>
    /// Runs one advisor tick when the checkbox is on and no run is in progress. It shows a re-entry
    /// note within 6 hours of the last trade and checks balance via mCanTrade. It then runs
    /// AdvisorTickAsyncOlOld113 with the running flag set, so overlapping ticks skip.
    /// </summary>
    async Task AdvisorTickAsyncOld1012()
    {
      if(!chkAdvisor.Checked) return;
      if(_engineAnalyzeRunning)
      {
        lblAdvisorMsg.Text = "Signal skipped: Engine still running / Skipping advise/ wait until next run";
        return;
      }

      // Only informational: the label changes but the tick continues.
      if((DateTime.UtcNow - _lastTradeTime).TotalHours < 6)
      {
        // BeginInvoke posts the label update to the UI thread.
        this.BeginInvoke((Action)(() => lblAdvisorMsg.Text = "Re-entry path (standard < 6h, retest 2–3h, hard block < 1h)."));
      }

      _engineAnalyzeRunning = true;
      bool canTrade;
      try { canTrade = await mCanTrade(); }
      catch { _engineAnalyzeRunning = false; throw; }
      if(!canTrade)
      {
        // The message box shows only while LowBalMsg is false, and setting it keeps later ticks
        // silent.
        if(!LowBalMsg) MessageBox.Show($"chkAdvisor.Checked : {chkAdvisor.Checked}, Balance not enough!");
        LowBalMsg = true;
        _engineAnalyzeRunning = false;
        return;

      }

      try
      {
        // The flag is set inside try and cleared in finally, so an exception cannot leave later
        // ticks permanently skipped.
        _engineAnalyzeRunning = true;

        await AdvisorTickAsyncOlOld113();
      }
      catch(Exception ex)
      {
        // The error is shown on the label instead of being thrown, so the tick ends quietly.
        lblAdvisorMsg.Text = "AdvisorTickAsyncOlOld113 :O_ERROR:" + ex.Message;
      }
      finally { _engineAnalyzeRunning = false; }
    }

    /// <summary>
    /// When trading is allowed, runs AdvisorTickAsyncOlOldB. Otherwise it still monitors open
    /// positions via AdvisorMonitorOpenPositionsAsync, both under the same running flag.
    /// </summary>
    async Task AdvisorTickAsyncOld100()
    {
      if(!chkAdvisor.Checked) return;
      if(_engineAnalyzeRunning)
      {
        lblAdvisorMsg.Text = "Signal skipped: Engine still running / Skipping advise/ wait until next run";
        return;
      }

      _engineAnalyzeRunning = true;
      bool bcanTrade;
      try { bcanTrade = await mCanTrade(); }
      catch { _engineAnalyzeRunning = false; throw; }
      if(bcanTrade)
      {
        try
        {
          _engineAnalyzeRunning = true;

          // Reached only when mCanTrade returned true.
          await AdvisorTickAsyncOlOldB();
        }
        catch(Exception ex)
        {
          lblAdvisorMsg.Text = "AdvisorTickAsyncOlOld:O_ERROR:" + ex.Message;
        }
        finally { _engineAnalyzeRunning = false; }
      }
      else
      {
        try
        {
          _engineAnalyzeRunning = true;

          // Even without enough balance to trade, open positions are still monitored.
          await AdvisorMonitorOpenPositionsAsync();
        }
        catch(Exception ex)
        {
          lblAdvisorMsg.Text = "AdvisorTickAsyncOlOld113:O_ERROR:" + ex.Message;
        }
        finally { _engineAnalyzeRunning = false; }
      }
    }
#endif
    #endregion ENTRY
  }
}
