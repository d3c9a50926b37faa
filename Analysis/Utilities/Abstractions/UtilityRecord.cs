namespace BRASATEC.Analysis.Utilities.Abstractions
{
    /// <summary>
    /// One respondent's utilities (or one of its draws), with the fit statistic and weight.
    /// </summary>
    public class UtilityRecord
    {
        public string ID { get; set; }
        public double Fit { get; set; }
        public double Weight { get; set; }
        public double[] Utilities { get; set; }
    }
}
