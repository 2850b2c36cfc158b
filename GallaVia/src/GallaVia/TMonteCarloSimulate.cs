/*
 * Simulates trading days at random: mCompute walks each day and each trade, compares a fresh
 * random draw to WinRate, and passes the outcome to a TMonteCarloResult. That result keeps one
 * running net for the current day. So each day needs a reset, then per-trade updates, then
 * mAddProfit to record it. After all days, mCalculateMaxDrawdown runs once over the recorded list
 * to set the average and worst drawdown. The settings object is only read.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GallaVia {
   public class TMonteCarloSetting {
      public int    DaysToSimulate { get; set; }
      public int    TradesPerDay   { get; set; }
      /// <summary>
      /// Compared against NextDouble, which falls in [0, 1), so 0 never wins and 1 or more always
      /// wins.
      /// </summary>
      public double WinRate        { get; set; }
      public double ProfitPerWin   { get; set; }
      public double LossPerLoss    { get; set; }
      public double feePerTrade    { get; set; }
   }

   public class TMonteCarloResult {
      private List<double> fdailyProfits;
      /// <summary>
      /// Net of the current day only; ResultOutCome reads it, so after a run it reports the last
      /// day.
      /// </summary>
      private double       fnetprofit;

      public int          ProfitableDays     { get; set; }
      public int          LossDays           { get; set; }
      public double       TotalProfit        { get; set; }
      public List<double> DayilyProfits      => fdailyProfits;
      public double       MaxDrawDown        { get; set; }
      public double       AvgDailyProfit     { get; set; }
      public int          TotalSimulatedDays { get; set; }

      public string ResultOutCome {
         get {
            string vOutCome = "EVEN";

            if (fnetprofit < 0.0) {
               vOutCome = "LOSS";
            } else if (fnetprofit == 0.0) {
               vOutCome = "EVEN";
            } else {
               vOutCome = "PROFIT";
            }

            return vOutCome;
         }
      }

      public TMonteCarloResult() {
         fdailyProfits = new List<double>();
      }

      /// <summary>
      /// With ProfitPerWin 10, LossPerLoss 4 and fee 1, a win adds 9 and a loss takes 5.
      /// </summary>
      public void mComputeProfit(bool vWin, TMonteCarloSetting vMCSetting) {
         if (vWin) {
            fnetprofit += vMCSetting.ProfitPerWin - vMCSetting.feePerTrade;
            return;
         }

         fnetprofit -= vMCSetting.LossPerLoss + vMCSetting.feePerTrade;
      }

      /// <summary>
      /// A day that nets exactly zero lands in LossDays, since only a positive net counts as
      /// profitable.
      /// </summary>
      public void mAddProfit() {
         fdailyProfits.Add(fnetprofit);
         TotalProfit += fnetprofit;

         if (fnetprofit > 0.0) {
            ProfitableDays++;
            return;
         }

         LossDays++;
      }

      public void mResetProfit() {
         fnetprofit = 0.0;
      }

      /// <summary>
      /// Peak starts at zero, so losses from the start count as drawdown; daily [5, -8, 2] gives
      /// cumulative 5, -3, -1 and a maximum drawdown of 8.
      /// </summary>
      public double mCalculateMaxDrawdown(int vDaysToSimulate) {
         double vPeak        = 0.0;
         double vMaxDrawDown = 0.0;
         double vCumulative  = 0.0;

         foreach (double vDailyProfit in DayilyProfits) {
            vCumulative += vDailyProfit;

            if (vCumulative > vPeak) {
               vPeak = vCumulative;
            }

            double vDrawDown = vPeak - vCumulative;

            if (vDrawDown > vMaxDrawDown) {
               vMaxDrawDown = vDrawDown;
            }
         }

         AvgDailyProfit = TotalProfit / vDaysToSimulate;
         MaxDrawDown    = vMaxDrawDown;
         return vMaxDrawDown;
      }
   }

   public class TMonteCarloTrade {
      private TMonteCarloSetting _setting;
      private TMonteCarloResult  _result;

      public TMonteCarloTrade(TMonteCarloSetting vSetting) {
         _setting = vSetting;
      }

      public async Task<TMonteCarloResult> mCompute() {
         Random            TRndNumberGenerator = new Random();
         TMonteCarloResult Result              = new TMonteCarloResult();

         Result.TotalSimulatedDays = _setting.DaysToSimulate;

         for (int vDay = 0; vDay < _setting.DaysToSimulate; vDay++) {
            Result.mResetProfit();

            for (int vTrade = 0; vTrade < _setting.TradesPerDay; vTrade++) {
               bool vWin = TRndNumberGenerator.NextDouble() < _setting.WinRate;
               Result.mComputeProfit(vWin, _setting);
            }

            Result.mAddProfit();
         }

         Result.mCalculateMaxDrawdown(_setting.DaysToSimulate);
         return Result;
      }
   }
}
