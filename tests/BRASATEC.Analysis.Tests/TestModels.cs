using System.Collections.Generic;
using System.IO;
using System.Linq;
using BRASATEC.Data.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Core;

namespace BRASATEC.Analysis.Tests
{
    /// <summary>
    /// Builds attribute models for the tests.
    /// </summary>
    internal static class TestModels
    {
        /// <summary>
        /// An attribute with the given level values, labelled "Label_1", "Label_2", ...
        /// </summary>
        public static IAttributeModel Add(this IAttributeModel model, string label, AttributeCodingMethod method, params double[] values)
        {
            model.Add(new Attribute(label, AttributeRankOrder.NoOrder, false, VariableType.Interval,
                values.Select((v, i) => new AttributeLevel($"{label}_{i + 1}", v))));
            model.AttributeCodingMethods[model.Count - 1] = method;
            return model;
        }

        /// <summary>
        /// A categorical attribute of n levels, valued 1..n.
        /// </summary>
        public static IAttributeModel AddCategorical(this IAttributeModel model, string label, int levels)
        {
            return model.Add(label, AttributeCodingMethod.CategoricalCoding, Enumerable.Range(1, levels).Select(v => (double)v).ToArray());
        }

        public static IAttributeModel Interact(this IAttributeModel model, int attribute1, int attribute2)
        {
            model.Interactions.Add(new AttributeInteraction(attribute1, attribute2));
            return model;
        }

        public static IAttributeModel New() => new AttributeModel();

        /// <summary>
        /// The values rounded to 10 decimals, to compare sums with exact expectations.
        /// </summary>
        public static double[] Rounded(this IEnumerable<double> values) => values.Select(v => System.Math.Round(v, 10)).ToArray();

        /// <summary>
        /// A fresh file name in a fresh temp folder.
        /// </summary>
        public static string TempFile(string name)
        {
            var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }
    }
}
