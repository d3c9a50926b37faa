namespace BRASATEC.Data.Abstractions
{
    /// <summary>
    /// The kind of values a variable holds.
    /// </summary>
    public enum VariableType
    {
        Character,
        NominalPredefined,
        Interval,
        Counting,
        Continuous
    }
}
