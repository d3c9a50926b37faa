using System.Collections.Generic;
using System.Linq;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Data.VariableCoding.Abstractions;
using BRASATEC.Data.VariableCoding.Core;

namespace BRASATEC.Data.Conjoint.Attributes.Core.Extensions
{
    public static class AttributeModelExtensions
    {
        /// <summary>
        /// The number of parameters of the whole model: its attributes, then the product of the two
        /// attributes' counts for each interaction that is not excluded, then one for the none
        /// utility. With hasExclusions the expanded layout is counted, which keeps the levels that
        /// coding leaves out.
        /// </summary>
        public static int GetCodedParameterCount(this IAttributeModel model, VariableCodingMethod method, bool hasExclusions = false, bool hasNoneUtility = true)
        {
            int count = 0;
            for (int a = 0; a < model.Count; a++)
            {
                count += model.GetCodedParameterCount(a, method, hasExclusions);
            }

            foreach (var interaction in model.Interactions)
            {
                if (!interaction.IsInteractionExcluded(model))
                {
                    count += model.GetCodedParameterCount(interaction.Attribute1, method, hasExclusions) *
                             model.GetCodedParameterCount(interaction.Attribute2, method, hasExclusions);
                }
            }

            return hasNoneUtility ? count + 1 : count;
        }

        /// <summary>
        /// The number of parameters of one attribute (0-based index) under the variable coding.
        /// </summary>
        public static int GetCodedParameterCount(this IAttributeModel model, int attribute, VariableCodingMethod method, bool hasExclusions = false)
        {
            int n = model[attribute].Count;
            switch (model.AttributeCodingMethods[attribute])
            {
                case AttributeCodingMethod.CategoricalCoding:
                    // The expanded layout keeps the level that effects and dummy coding leave out.
                    bool keepsLevel = hasExclusions && (method == VariableCodingMethod.EffectsCoding || method == VariableCodingMethod.DummyTail);
                    return keepsLevel ? n : VariableCoder.ParameterCount(method, n);
                case AttributeCodingMethod.LinearFunction:
                case AttributeCodingMethod.StepFunction:
                case AttributeCodingMethod.PriceSensitivity:
                    return 1;
                case AttributeCodingMethod.Ranking:
                    return method == VariableCodingMethod.DummyFull ? n : hasExclusions ? 0 : n - 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// True when the two attributes interact, whichever order the interaction names them in.
        /// </summary>
        public static bool HasInteraction(this IAttributeModel model, int attribute1, int attribute2)
        {
            return model.Interactions.Any(i => (i.Attribute1 == attribute1 && i.Attribute2 == attribute2) ||
                                               (i.Attribute1 == attribute2 && i.Attribute2 == attribute1));
        }

        /// <summary>
        /// An interaction is excluded when either of its attributes has no parameters.
        /// </summary>
        public static bool IsInteractionExcluded(this AttributeInteraction interaction, IAttributeModel model)
        {
            return model.AttributeCodingMethods[interaction.Attribute1] == AttributeCodingMethod.DotsumSensitivity ||
                   model.AttributeCodingMethods[interaction.Attribute2] == AttributeCodingMethod.DotsumSensitivity;
        }

        public static IEnumerable<double> GetLevelValues(this Attribute attribute)
        {
            return attribute.Select(l => l.Value);
        }

        /// <summary>
        /// The value of a level (0-based); centered, less the mean of the attribute's level values.
        /// </summary>
        public static double GetLevelValue(this Attribute attribute, int level, bool centered)
        {
            double value = attribute[level].Value;
            return centered ? value - attribute.GetLevelValues().Average() : value;
        }
    }
}
