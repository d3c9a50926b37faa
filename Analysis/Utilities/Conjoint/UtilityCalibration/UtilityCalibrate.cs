using System;
using System.Linq;

namespace BRASATEC.Analysis.Utilities.Conjoint.UtilityCalibration
{
    public static class UtilityCalibrate
    {
        /// <summary>
        /// Fits the least-squares line y = bias + slope x; r is the correlation of x and y.
        /// </summary>
        public static void Calibrate(double[] x, double[] y, ref double bias, ref double slope, ref double r)
        {
            int n = x.Length;
            double meanX = x.Average();
            double meanY = y.Average();

            double sxx = 0;
            double syy = 0;
            double sxy = 0;
            for (int i = 0; i < n; i++)
            {
                sxx += (x[i] - meanX) * (x[i] - meanX);
                syy += (y[i] - meanY) * (y[i] - meanY);
                sxy += (x[i] - meanX) * (y[i] - meanY);
            }

            slope = sxy / sxx;
            bias = meanY - slope * meanX;
            r = sxy / Math.Sqrt(sxx * syy);
        }
    }
}
