namespace BRASATEC.Analysis.Cbc.Constraints
{
    /// <summary>
    /// Enumeration of constraint types.
    /// </summary>
    public enum CbcConstraintType
    {
        /// <summary>
        /// Constraints on the levels within an attribute.
        /// </summary>
        Level,
        /// <summary>
        /// Constraint on one attribute requiring that they be positive or negative.
        /// </summary>
        LinearZero,
        /// <summary>
        /// Constraints on two attributes requiring that one be greater than or less than another.
        /// </summary>
        TwoLinears
    }
}
