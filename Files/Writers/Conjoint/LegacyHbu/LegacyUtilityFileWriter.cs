using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BRASATEC.Analysis.Conjoint.Core;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;

namespace BRASATEC.Files.Writers.Conjoint.LegacyHbu
{
    /// <summary>
    /// Writes a utility file (.hbu): the header (counts, coding matrix, labels), then two lines per
    /// respondent. Numbers use the invariant culture in round-trip form.
    /// </summary>
    public class LegacyUtilityFileWriter : IDisposable
    {
        private readonly StreamWriter _writer;

        public LegacyUtilityFileWriter(string fileName)
        {
            _writer = new StreamWriter(fileName);
        }

        /// <summary>
        /// The matrix's diagonal holds 1 for a part-worth attribute, -1 for a one-value attribute
        /// and 0 otherwise; an off-diagonal 1 marks two attributes that interact. The parameter
        /// count is the number of labels.
        /// </summary>
        public void WriteHeader(int attributeCount, int[] levelCounts, AttributeCodingMethod[] codingMethods, int[][] interactions, bool hasNone, string[] labels)
        {
            _writer.WriteLine($"{attributeCount} {(hasNone ? 1 : 0)} {labels.Length}");
            _writer.WriteLine(string.Join(" ", levelCounts));

            var matrix = new int[attributeCount, attributeCount];
            for (int a = 0; a < attributeCount; a++)
            {
                switch (codingMethods[a])
                {
                    case AttributeCodingMethod.CategoricalCoding:
                        matrix[a, a] = 1;
                        break;
                    case AttributeCodingMethod.LinearFunction:
                    case AttributeCodingMethod.StepFunction:
                    case AttributeCodingMethod.PriceSensitivity:
                        matrix[a, a] = -1;
                        break;
                }
            }
            foreach (var pair in interactions)
            {
                matrix[pair[0], pair[1]] = 1;
                matrix[pair[1], pair[0]] = 1;
            }
            for (int a = 0; a < attributeCount; a++)
            {
                _writer.WriteLine(string.Join(" ", Enumerable.Range(0, attributeCount).Select(b => matrix[a, b])));
            }

            foreach (var label in labels)
            {
                _writer.WriteLine(label);
            }
        }

        /// <summary>
        /// Writes the model with the labels of the expanded layout.
        /// </summary>
        public void WriteHeader(IAttributeModel model, bool hasNone)
        {
            WriteHeader(model.Count,
                model.Select(a => a.Count).ToArray(),
                Enumerable.Range(0, model.Count).Select(a => model.AttributeCodingMethods[a]).ToArray(),
                model.Interactions.Select(i => new[] { i.Attribute1, i.Attribute2 }).ToArray(),
                hasNone,
                EffectsCodingHelpers.GetExpandedVariableLabels(model, hasNone, false).ToArray());
        }

        /// <summary>
        /// The utilities already hold the none value when there is one.
        /// </summary>
        public void WriteRespondent(int respNum, double fit, bool hasNone, double[] utilities)
        {
            _writer.WriteLine($"{respNum} {Format(fit)}");
            _writer.WriteLine(string.Join(" ", utilities.Select(Format)));
        }

        public void Close()
        {
            _writer.Close();
        }

        public void Dispose()
        {
            _writer.Dispose();
        }

        private static string Format(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
