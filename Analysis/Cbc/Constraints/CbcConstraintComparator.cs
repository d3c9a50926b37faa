namespace BRASATEC.Analysis.Cbc.Constraints
{
    /// <summary>
    /// Constraints are enforced as non-strict, so equal values already count as satisfied.
    /// </summary>
    public enum CbcConstraintComparator
    {
        /// <summary>
        /// Less Than
        /// </summary>
        LessThan,
        /// <summary>
        /// Greater Than
        /// </summary>
        GreaterThan
    }
}
