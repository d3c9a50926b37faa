namespace BRASATEC.Data.Conjoint.Attributes.Abstractions
{
    /// <summary>
    /// The order of preference an attribute's levels are known to have.
    /// </summary>
    public enum AttributeRankOrder
    {
        NoOrder,
        HighestIsBest,
        LowestIsBest
    }
}
