namespace BRASATEC.Data.Cbc.Abstractions
{
    /// <summary>
    /// The answer to the dual-response follow-up: would the respondent buy the chosen concept.
    /// </summary>
    public enum CbcDualNoneResponse
    {
        Missing,
        WouldNotChoose,
        WouldChoose
    }
}
