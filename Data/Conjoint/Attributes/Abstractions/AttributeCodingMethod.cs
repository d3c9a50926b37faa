namespace BRASATEC.Data.Conjoint.Attributes.Abstractions
{
    /// <summary>
    /// How an attribute enters the utility model. The comments give the attribute's parameters.
    /// </summary>
    public enum AttributeCodingMethod
    {
        /// <summary>
        /// Part-worth: one value per level.
        /// </summary>
        CategoricalCoding,
        /// <summary>
        /// Linear: one value; the design codes the zero-centred level value.
        /// </summary>
        LinearFunction,
        /// <summary>
        /// Excluded: no parameters at all.
        /// </summary>
        DotsumSensitivity,
        /// <summary>
        /// Log-linear: one value; the design codes the natural log of the level value.
        /// </summary>
        StepFunction,
        /// <summary>
        /// User value: one value; the design codes the concept's value as given.
        /// </summary>
        PriceSensitivity,
        /// <summary>
        /// Ordered steps: one step parameter between each pair of neighbouring levels.
        /// </summary>
        Ranking
    }
}
