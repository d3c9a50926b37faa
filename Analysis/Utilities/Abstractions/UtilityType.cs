namespace BRASATEC.Analysis.Utilities.Abstractions
{
    /// <summary>
    /// Individual: one utility vector per respondent. Draws: many draws per respondent.
    /// </summary>
    public enum UtilityType
    {
        Individual,
        Draws
    }
}
