using System;
using Solrovex.Crypto;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor {
    /// <summary>
    /// Represents an algorithm that implements <see cref="IActionClientRetryScheduleAlg"/> that is suitable for 
    /// clients/senders.
    /// </summary>
    public class ActionClientRetryScheduleAlg : IActionClientRetryScheduleAlg, IDocument {
        /// <summary>
        /// The minimum allowable value of the timespan. Units in seconds.
        /// </summary>
        public const int TimespanMin = 30;

        /// <summary>
        /// The maximum allowable value of the timespan. Units in seconds.
        /// </summary>
        public const int TimespanMax = 6000;

        /// <summary>
        /// The minimum allowable value of the timespan random range.
        /// </summary>
        public const double TimespanRandomRangeMin = 0.3;

        /// <summary>
        /// The maximum allowable value of the timespan random range.
        /// </summary>
        public const double TimespanRandomRangeMax = 0.8;

        /// <summary>
        /// For retry indicies at or greater than this value, the curve will always be constant. The best way to 
        /// visualize this is to graph <see cref="GenerateCurve(double)"/>.
        /// </summary>
        public const int RetryIndexCap = 100;

        /// <summary>
        /// The range of projecting the inverse-tangent curve. A range of 1 contains zero to less than one. A range 
        /// of 2 contains zero to less than two, etc.
        /// </summary>
        public const double CurveCoverageRange = 5;

        /// <summary>
        /// The coverage area of the curve is from 0 to <see cref="CurveCoverageRange"/>, however a strategic 
        /// portion begins at this value.
        /// </summary>
        public const double CurveInflectionShift = 0.5;

        /// <summary>
        /// Only to be used by code deserialization and similar frameworks.
        /// </summary>
        public ActionClientRetryScheduleAlg() { }

        /// <summary>
        /// Generates the inverse-tangent curve. The input value should range from 0 to 1, inclusively. The 
        /// convexity can be visualized by graphing the function from Desmos. The original Wolfram Alpha generated 
        /// the following equation: 
        /// <code>arctan(5.0x-3.75)-arctan(-3.75)+2.88</code>
        /// Ultimately, the function was moved closer to origin to start from zero resulting in the following 
        /// unsimplified equation:
        /// <code>arctan(5.0x-3.75)-arctan(-3.75)</code>
        /// Finally, the function was flattened to fit in a  range from zero to one, inclusively.
        /// </summary>
        static double GenerateCurve(double x) {
            // Fixed offset within the 0 to 5 span, so the steepest part of the arctan sits at x =
            // 0.75, late in the retry range.
            double inflectionShift = 3.75;
            // With the coverage range of 5 this is 1.25, the right edge of the arctan input.
            double postInflectionShift = CurveCoverageRange - inflectionShift;
            // Maps x in [0, 1] to [-3.75, 1.25]; x = 0 gives -3.75 and x = 1 gives 1.25.
            double verticalStretch = (CurveCoverageRange * x) - inflectionShift;
            double inverseTangentLeft = Math.Atan(-inflectionShift);
            double inverseTangentRight = Math.Atan(postInflectionShift);
            // Normalizes so that x = 0 yields exactly 0 and x = 1 yields exactly 1, keeping the
            // base timespan between the minimum and maximum.
            return (Math.Atan(verticalStretch) - inverseTangentLeft) /
                (inverseTangentRight - inverseTangentLeft);
        }

        /// <summary>
        /// Generates a timespan in seconds according to <paramref name="retryIndex"/>. Negative values result in 
        /// zero.
        /// </summary>
        public double GenerateTimespan(int retryIndex) {
            // Negative indexes skip the curve and randomness entirely and mean retry at once.
            if (retryIndex < 0) {
                return 0;
            }

            // Clamps to 1, so every index from 100 upward gives the same curve value; for example
            // index 50 gives 0.5.
            double meaningfulRetryIndex = Math.Min((double)retryIndex / (double)RetryIndexCap, 1);
            double curve = GenerateCurve(meaningfulRetryIndex);
            // Scales the curve into seconds; curve 0 gives 30 and curve 1 gives 6000.
            double baseValue = TimespanMin + ((TimespanMax - TimespanMin) * curve);
            double randomPortion = EntropyPool.GetReal(false);
            // Spread grows from 0.3 at index 0 to 0.8 at the cap, so later retries are scattered
            // more widely.
            double randomRange = TimespanRandomRangeMin + (CurveInflectionShift * meaningfulRetryIndex);
            // The factor ranges over 1 plus or minus the spread; at the cap 6000 seconds becomes
            // anything from 1200 to 10800, so results can fall outside the minimum and maximum.
            return baseValue * (1 + (randomRange * ((2 * randomPortion) - 1)));
        }
    }
}
