/*
 * Calibration contract of the advisory engine: maps a raw decision score to a calibrated
 * confidence (a historical win rate in percent). TBucketCalibrationPoint is one score band of
 * the bucket calibrator nested in TAdvisoryEngine.
 */
namespace BridaVio.Advisory
{
    public interface IAdvisoryCalibrator
    {
        int GetCalibratedConfidence(int rawScore, string direction, string timeframe);
    }

    public class TBucketCalibrationPoint
    {
        public int FromScore { get; set; }
        public int ToScore { get; set; }
        public decimal WinRatePct { get; set; }
    }
}
