/*
 * Builds a logistic-regression win classifier from advisory signals and writes it to modelPath.
 * Each signal becomes a feature row through TFuturesLogitFeatureBuilder, and rows that come back
 * null are dropped. The rest are split class by class into train and test sets, so both keep the
 * original win/loss mix. Only the train part is then rebalanced by trimming the majority class.
 * The ML.NET pipeline is fitted on that part and checked on the untouched test part before saving.
 * One seeded Random drives every shuffle, so the same signals in the same order give the same
 * split.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BridaVio.Advisory;
using MeldaNo.Logger;
using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.Trainers;
using Microsoft.ML.Transforms;

public static class TFuturesLogitTrainer
{
    /// <summary>
    /// Throws when there are fewer than minSamples usable rows or when one class is missing.
    /// testFraction is the share of each class sent to test, and seed feeds both the shuffles and
    /// MLContext.
    /// </summary>
    public static void TrainAndSave(
        IEnumerable<TAdvisorySignal> signals,
        string modelPath,
        int minSamples = 300,
        float testFraction = 0.25f,
        int seed = 42)
    {
        if (signals == null) throw new ArgumentNullException(nameof(signals));

        var samples = new List<TFuturesLogitInput>();
        foreach (var s in signals)
        {
            var x = TFuturesLogitFeatureBuilder.FromSignalForTraining(s);
            if (x != null) samples.Add(x);
        }

        // The count is taken after null rows are discarded, so a large input can still fail here.
        if (samples.Count < minSamples)
            throw new InvalidOperationException($"[ML] Not enough samples. Need {minSamples}, have {samples.Count}.");

        var winsAll = samples.Count(r => r.Label);
        var lossAll = samples.Count - winsAll;
        TLogger.mLog($"[ML] Dataset: total={samples.Count}, wins={winsAll}, losses={lossAll}");

        // A single-class set can neither be stratified nor trained as a binary classifier, so the
        // method stops before any splitting.
        if (winsAll == 0 || lossAll == 0)
            throw new InvalidOperationException(
                "[ML] Training aborted: dataset contains only one class (all wins or all losses).");

        // ---- Stratified split ----
        var rnd = new Random(seed);

        // Shuffling each class on its own before Take/Skip makes the test rows a random sample
        // within their class.
        var winRows = samples.Where(r => r.Label).OrderBy(_ => rnd.Next()).ToList();
        var lossRows = samples.Where(r => !r.Label).OrderBy(_ => rnd.Next()).ToList();

        // Math.Round uses banker's rounding by default, so 2 losses at 0.25 give 0.5, which rounds
        // to 0 test rows. Example: 400 wins and 200 losses give winTest=100 and lossTest=50,
        // leaving 300 and 150 for training.
        int winTest = (int)Math.Round(winRows.Count * testFraction);
        int lossTest = (int)Math.Round(lossRows.Count * testFraction);

        var testList = new List<TFuturesLogitInput>();
        testList.AddRange(winRows.Take(winTest));
        testList.AddRange(lossRows.Take(lossTest));

        var trainList = new List<TFuturesLogitInput>();
        trainList.AddRange(winRows.Skip(winTest));
        trainList.AddRange(lossRows.Skip(lossTest));

        // Reshuffles so the rows are not grouped as all wins followed by all losses.
        trainList = trainList.OrderBy(_ => rnd.Next()).ToList();
        testList = testList.OrderBy(_ => rnd.Next()).ToList();

        TLogger.mLog(
            $"[ML] Stratified split: " +
            $"Train={trainList.Count} (W={trainList.Count(r => r.Label)}, L={trainList.Count(r => !r.Label)}), " +
            $"Test={testList.Count} (W={testList.Count(r => r.Label)}, L={testList.Count(r => !r.Label)})"
        );

        // ---- Partial balance TRAIN: keep all minority, compress majority to target maj:min ----
        var nWin = trainList.Count(r => r.Label);
        var nLoss = trainList.Count - nWin;

        // Выбираем реальное мажоритарное/миноритарное в TRAIN
        List<TFuturesLogitInput> majList;
        List<TFuturesLogitInput> minList;
        // On a tie, wins take the majority role.
        if (nWin >= nLoss) { majList = trainList.Where(r => r.Label).ToList(); minList = trainList.Where(r => !r.Label).ToList(); }
        else { majList = trainList.Where(r => !r.Label).ToList(); minList = trainList.Where(r => r.Label).ToList(); }

        // Guards the case where every minority row went to test, which would make targetMajCnt
        // zero and leave TRAIN with one class.
        if (minList.Count == 0)
            throw new InvalidOperationException("[ML] Training aborted: TRAIN set lost minority class.");

        // Target majority:minority ratio depends on how skewed TRAIN is:
        // strongly skewed -> 1:1, moderately skewed -> 1.5:1, otherwise 2:1.
        var ttl = (float)nWin / trainList.Count;
        // ttl is the win share of TRAIN, so skew toward either class counts. Example: 800 wins and
        // 100 losses give ttl≈0.89, ratio 1.0 and targetMajCnt=100, so wins are cut to 100. 300
        // wins and 150 losses give ttl≈0.67, ratio 2.0 and a target of 300, so nothing is trimmed.
        float targetMaj_Min = (ttl >= 0.80f || ttl <= 0.20f) ? 1.0f :
                              (ttl >= 0.70f || ttl <= 0.30f) ? 1.5f :
                              2.0f;

        var targetMajCnt = (int)Math.Floor(minList.Count * targetMaj_Min);

        List<TFuturesLogitInput> balancedTrain;
        // When the majority is already within the target, TRAIN is used unchanged.
        if (majList.Count <= targetMajCnt)
        {
            balancedTrain = trainList;
        }
        else
        {
            // Keeps every minority row and a random subset of the majority.
            var trimmedMaj = majList.OrderBy(_ => rnd.Next()).Take(targetMajCnt).ToList();

            balancedTrain = new List<TFuturesLogitInput>();
            balancedTrain.AddRange(minList);
            balancedTrain.AddRange(trimmedMaj);
            balancedTrain = balancedTrain.OrderBy(_ => rnd.Next()).ToList();
        }

        trainList = balancedTrain;

        TLogger.mLog(
            $"[ML] Balanced TRAIN: total={trainList.Count}, " +
            $"wins={trainList.Count(r => r.Label)}, " +
            $"losses={trainList.Count(r => !r.Label)}, " +
            $"targetMaj:Min={targetMaj_Min:0.0}:1");

        // ---- ML Train ----
        var ml = new MLContext(seed);

        var trainDvBalanced = ml.Data.LoadFromEnumerable(trainList);
        var testDv = ml.Data.LoadFromEnumerable(testList);

        // Direction and Timeframe become indicator vectors. These column names, and those in
        // numCols, must exist on TFuturesLogitInput.
        var catPipeline =
            ml.Transforms.Categorical.OneHotEncoding("DirOHE", "Direction",
                    OneHotEncodingEstimator.OutputKind.Indicator)
                .Append(ml.Transforms.Categorical.OneHotEncoding("TfOHE", "Timeframe",
                    OneHotEncodingEstimator.OutputKind.Indicator), TransformerScope.Everything);

        var numCols = new[]
        {
            "RawScore", "Rsi", "Atr", "EV", "RR",
            "EVNet", "RRNet", "TradeCost", "TP1Perc",
            "SlAtr", "Tp1Atr", "Hour", "DayOfWeek"
        };

        // Min-max scaling learns its ranges from the balanced train data only. The same fitted
        // ranges are then applied to the test rows and to any later scoring.
        var pipeline = catPipeline
            .Append(ml.Transforms.Concatenate("Num", numCols), TransformerScope.Everything)
            .Append(ml.Transforms.NormalizeMinMax("Num"), TransformerScope.Everything)
            .Append(ml.Transforms.Concatenate("Features", "Num", "DirOHE", "TfOHE"), TransformerScope.Everything)
            .Append(ml.BinaryClassification.Trainers.SdcaLogisticRegression(
                labelColumnName: "Label",
                featureColumnName: "Features"), TransformerScope.Everything);


        var model = pipeline.Fit(trainDvBalanced);

        // ТЕСТ — без ребаланса
        var scoredTest = model.Transform(testDv);
        // Metrics come from the test set with the class mix of the source data, not the rebalanced
        // one.
        var metrics = ml.BinaryClassification.Evaluate(
            scoredTest, labelColumnName: "Label", scoreColumnName: "Score",
            probabilityColumnName: "Probability", predictedLabelColumnName: "PredictedLabel");

        TLogger.mLog(
            $"[ML] Logit trained (TEST). " +
            $"AUC={metrics.AreaUnderRocCurve:F3}, " +
            $"Acc={metrics.Accuracy:P2}, " +
            $"F1={metrics.F1Score:F3}, " +
            $"Prec={metrics.PositivePrecision:F3}, " +
            $"Rec={metrics.PositiveRecall:F3}");

        // Saves the whole fitted pipeline, encoders and normalizer included, so a loaded model
        // accepts raw TFuturesLogitInput rows.
        ml.Model.Save(model, trainDvBalanced.Schema, modelPath);
        TLogger.mLog($"[ML] Model saved: {modelPath}");
    }
}
