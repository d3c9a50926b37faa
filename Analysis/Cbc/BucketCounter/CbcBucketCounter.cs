using System.Collections.Generic;
using System.Linq;
using System.Text;
using BRASATEC.Analysis.Build.Cbc.Abstractions;
using BRASATEC.Data.Cbc.Abstractions;
using BRASATEC.Shared.ReportGrid.Abstractions;

namespace BRASATEC.Analysis.Cbc.BucketCounter
{
    /// <summary>
    /// Counts how often each concept position was chosen, and how often the none concept was,
    /// over the included tasks of the respondents tallied.
    /// </summary>
    public class CbcBucketCounter
    {
        private readonly CbcChoiceTaskNoneOption _noneOption;
        private readonly ICbcChoiceTaskListItemList _taskFilters;
        private readonly CbcBuildRespondentOptions _options;
        private readonly List<int> _positionCounts = new List<int>();
        private int _noneCount;

        /// <summary>
        /// A null taskFilters keeps every task. Every concept with a positive response counts as
        /// chosen, so a best/worst task counts its best pick.
        /// </summary>
        public CbcBucketCounter(CbcChoiceTaskResponseType responseType, CbcChoiceTaskNoneOption noneOption, ICbcChoiceTaskListItemList taskFilters, CbcBuildRespondentOptions options)
        {
            _noneOption = noneOption;
            _taskFilters = taskFilters;
            _options = options;
        }

        /// <summary>
        /// A pick of the none concept counts as None when a none feature is coded; with
        /// TreatNoneAsMissing it is not counted, as the build drops it.
        /// </summary>
        public void Tally(CbcRespondent respondent)
        {
            for (int t = 0; t < respondent.TaskCount; t++)
            {
                if (_taskFilters != null && !_taskFilters[t].IncludeTask)
                    continue;

                var task = respondent.Tasks[t];
                if (_noneOption != CbcChoiceTaskNoneOption.DoNotIncludeFeature && _options.HasFlag(CbcBuildRespondentOptions.TreatNoneAsMissing))
                    task = task.CopyWithoutNone();

                for (int c = 0; c < task.NumConcepts; c++)
                {
                    bool chosen = task.Responses[c] > 0;
                    if (c == task.NoneConceptIndex && _noneOption != CbcChoiceTaskNoneOption.DoNotIncludeFeature)
                    {
                        if (chosen)
                            _noneCount++;
                        continue;
                    }

                    while (_positionCounts.Count <= c)
                        _positionCounts.Add(0);
                    if (chosen)
                        _positionCounts[c]++;
                }
            }
        }

        /// <summary>
        /// A text table with one line per concept position (and None): times chosen and percent.
        /// </summary>
        public string Report
        {
            get
            {
                var report = new StringBuilder();
                foreach (var row in Rows())
                    report.AppendLine(string.Format("{0,-10}{1,14}{2,10}", row[0], row[1], row[2]));
                return report.ToString();
            }
        }

        public void ReportToGrid(IReportGrid reportGrid)
        {
            foreach (var row in Rows())
            {
                foreach (var cell in row)
                    reportGrid.Write(cell);
                reportGrid.LineFeed();
            }
        }

        private IEnumerable<string[]> Rows()
        {
            double total = _positionCounts.Sum() + _noneCount;
            yield return new[] { "Position", "Times Chosen", "Percent" };

            for (int c = 0; c < _positionCounts.Count; c++)
                yield return Row((c + 1).ToString(), _positionCounts[c], total);

            if (_noneOption != CbcChoiceTaskNoneOption.DoNotIncludeFeature)
                yield return Row("None", _noneCount, total);
        }

        private static string[] Row(string position, int count, double total)
        {
            return new[] { position, count.ToString(), string.Format("{0:F1}%", total > 0 ? 100 * count / total : 0) };
        }
    }
}
