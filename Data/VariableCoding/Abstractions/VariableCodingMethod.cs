namespace BRASATEC.Data.VariableCoding.Abstractions
{
    /// <summary>
    /// How a variable's value is turned into design columns. For an attribute with n levels,
    /// level j (0-based) codes as follows.
    /// </summary>
    public enum VariableCodingMethod
    {
        /// <summary>
        /// n-1 columns: unit vector e_j, the last level all 0.
        /// </summary>
        DummyTail,
        /// <summary>
        /// n-1 columns: unit vector e_j, the last level all -1.
        /// </summary>
        EffectsCoding,
        /// <summary>
        /// No columns.
        /// </summary>
        None,
        /// <summary>
        /// n columns: unit vector e_j.
        /// </summary>
        DummyFull,
        /// <summary>
        /// One column: the level value less the mean of the level values.
        /// </summary>
        Unit,
        /// <summary>
        /// One column: the natural log of the level value.
        /// </summary>
        FPPW,
        /// <summary>
        /// n-1 step columns: column k is 1 when j is above k.
        /// </summary>
        PW,
        /// <summary>
        /// One column: the level value as it is.
        /// </summary>
        Covariate
    }
}
