namespace BRASATEC.Data.Cbc.Abstractions
{
    /// <summary>
    /// How the none alternative of a choice task enters the build.
    /// </summary>
    public enum CbcChoiceTaskNoneOption
    {
        /// <summary>
        /// No none feature is coded.
        /// </summary>
        DoNotIncludeFeature,
        /// <summary>
        /// The none is one of the task's concepts.
        /// </summary>
        ConceptNone,
        /// <summary>
        /// The none is coded from a follow-up buy/no-buy question.
        /// </summary>
        IncludeFeatureAndDualResponse
    }
}
