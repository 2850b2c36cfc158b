/*
 * Loads a saved model once, turns advisory signals into a win probability, and maps that
 * probability onto a quantity or risk multiplier. If the model file is missing, the constructor
 * leaves the engine null. The two multiplier methods then return neutral values, so the caller can
 * run without ML.
 */
using BridaVio.Advisory;
using MeldaNo.Logger;
using Microsoft.ML;
using System;
using System.IO;

public sealed class TFuturesLogitScorer : IDisposable
{
    private readonly MLContext _ml;
    private readonly ITransformer _model;
    private readonly PredictionEngine<TFuturesLogitInput, TFuturesLogitOutput> _engine;

    /// <summary>
    /// Only File.Exists is checked here; a file that exists but cannot be loaded makes the
    /// constructor throw.
    /// </summary>
    public TFuturesLogitScorer(string modelPath)
    {
        if (File.Exists(modelPath))
        {
            _ml = new MLContext(seed: 42);
            _model = _ml.Model.Load(modelPath, out _);
            _engine = _ml.Model.CreatePredictionEngine<TFuturesLogitInput, TFuturesLogitOutput>(_model);
            TLogger.mLog("[ML] Logistic model loaded successfully.");
        }
        else
        {
            TLogger.mLog("[ML] Logistic model NOT found. Running without ML.");
        }
    }

    /// <summary>
    /// Needs a loaded model, because _engine is not null-checked here. Rows the feature builder
    /// rejects give (0, 0, false), which the callers treat as pWin 0.
    /// </summary>
    public (float prob, float pwinPct, bool predicted) mScore(TAdvisorySignal s)
    {
        var x = TFuturesLogitFeatureBuilder.FromSignalForScoring(s);
        if (x == null) return (0f, 0f, false);
        var outp = _engine.Predict(x);
        float p = Clamp01(outp.Probability);
        float pct = p * 100f;
        return (p, pct, outp.PredictedLabel);
    }

    /// <summary>
    /// Step table: pWin 0.62 gives 0.75, and anything below 0.40, a rejected signal included, gives
    /// 0.25.
    /// </summary>
    private static decimal mGetMlQtyMultiplier(float pWin)
    {
        if (pWin >= 0.80f) return 1.00m;
        if (pWin >= 0.70f) return 0.90m;
        if (pWin >= 0.60f) return 0.75m;
        if (pWin >= 0.50f) return 0.55m;
        if (pWin >= 0.40f) return 0.40m;
        return 0.25m;
    }

    /// <summary>
    /// Для внешнего вызова из других файлов: Logĸистическая регрессионная модель.
    /// </summary>
    public decimal nGetMLRiskMultiplier(TAdvisorySignal signal, out float pWin)
    {
        pWin = 0f;
        if (_engine == null) return 1m;

        var scoreResult = mScore(signal);   // кортеж (прob,pct,predicted)
        var prob = scoreResult.Item1;       // <-- берём prob из кортежа
        pWin = prob;
        return mGetMlQtyMultiplier(pWin);
    }

    public decimal mApplyMLRiskAdjustment(TAdvisorySignal signal, decimal baseRiskUsdt, out float pWin)
    {
        pWin = 0f;
        if (_engine == null) return baseRiskUsdt;

        var res = mScore(signal);
        pWin = res.Item1;
        // Uses its own, coarser thresholds than mGetMlQtyMultiplier: pWin 0.62 keeps 60% of
        // baseRiskUsdt here but 75% of quantity there.
        decimal mult = (pWin >= 0.75f) ? 1.0m :
                       (pWin >= 0.65f) ? 0.80m :
                       (pWin >= 0.55f) ? 0.60m :
                       0.30m;
        return baseRiskUsdt * mult;
    }

    private static float Clamp01(float x) => x < 0f ? 0f : (x > 1f ? 1f : x);
    public void Dispose() => _engine?.Dispose();
}
