using System;

namespace BRASATEC.Analysis.Build.Cbc.Abstractions
{
    /// <summary>
    /// Options for turning a respondent's choice tasks into build tasks.
    /// </summary>
    [Flags]
    public enum CbcBuildRespondentOptions
    {
        None = 0,
        TreatNoneAsMissing = 1,
        TreatWorstAsMissing = 2,
        TreatBestAsMissing = 4,
        Individual = 8,
        IgnoreNone = 16
    }
}
