using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BRASATEC.Files.Readers.Utilities.Stan
{
    /// <summary>
    /// Reads the respondent parameters of a Stan output CSV: lines starting with '#' are comments,
    /// the first other line names the columns and each further line is one draw. The parameters
    /// are the columns "beta.R.P" (1-based respondent R, parameter P); the other columns are
    /// ignored. Fields are separated by the culture's list separator and parsed with the culture.
    /// </summary>
    public class StanUtilityFileReader
    {
        // _draws[d][r][p]: draw d of respondent r's parameter p, all 0-based.
        private readonly List<double[][]> _draws = new List<double[][]>();

        public StanUtilityFileReader(string fileName, CultureInfo culture)
        {
            string separator = culture.TextInfo.ListSeparator;
            // The respondent and parameter (0-based) of each beta column, by column index.
            var columns = new Dictionary<int, (int Respondent, int Parameter)>();
            bool header = true;
            foreach (string line in File.ReadLines(fileName))
            {
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                string[] fields = line.Split(separator);
                if (header)
                {
                    header = false;
                    for (int i = 0; i < fields.Length; i++)
                    {
                        string[] parts = fields[i].Split('.');
                        if (parts.Length == 3 && parts[0] == "beta"
                            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int r)
                            && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int p))
                        {
                            columns[i] = (r - 1, p - 1);
                            RespondentCount = Math.Max(RespondentCount, r);
                            ParameterCount = Math.Max(ParameterCount, p);
                        }
                    }
                    continue;
                }

                var draw = new double[RespondentCount][];
                for (int r = 0; r < RespondentCount; r++)
                {
                    draw[r] = new double[ParameterCount];
                }
                foreach (var column in columns)
                {
                    draw[column.Value.Respondent][column.Value.Parameter] = double.Parse(fields[column.Key], culture);
                }
                _draws.Add(draw);
            }
        }

        public int RespondentCount { get; }

        public int ParameterCount { get; }

        public int DrawCount => _draws.Count;

        /// <summary>
        /// The parameters of a respondent in a draw, both 0-based.
        /// </summary>
        public double[] GetDraw(int respondent, int draw)
        {
            return _draws[draw][respondent];
        }
    }
}
