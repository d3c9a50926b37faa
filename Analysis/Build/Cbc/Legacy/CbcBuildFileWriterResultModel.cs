/*
 * Holds the respondent and expanded-task totals returned by EndBuild.
 */
namespace BRASATEC.Analysis.Build.Cbc.Legacy
{
    public class CbcBuildFileWriterResultModel
    {
        public int RespondentCount { get; set; }
        public int TotalTasks { get; set; }
    }
}
