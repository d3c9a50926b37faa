/*
 * Converts conjoint utility vectors between a compressed form and an expanded dummy-tail form, and
 * builds matching variable labels for each form. In the expanded form, each categorical attribute
 * or interaction carries a slot for its last level, and that slot holds zero. Expand and Compress
 * walk the same order: main effects in attribute order, then interactions in list order, then an
 * optional None value at the end. Both index arrays with running cursors rather than fixed
 * offsets, so one miscounted slot shifts every later value. GetExpandedVariableLabels and
 * GetCodedVariableLabels name the columns of the expanded and coded layouts.
 */
using System;
using System.Collections.Generic;

using BRASATEC.Data.VariableCoding.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Core.Extensions;

namespace BRASATEC.Analysis.Conjoint.Core
{
    /// <summary>
    /// Stateless helpers; every method reads only its arguments and the attribute model passed in.
    /// </summary>
    public static class DummyTailCodingHelpers
    {
        /// <summary>
        /// Returns a list of utility values that includes the dummy levels (where the last level in an attribute is zero).
        /// </summary>
        public static double[] Expand(double[] adUtilities, IAttributeModel model, Boolean bNonePresent)
        {
            // The model reports the expanded length, including the None slot when bNonePresent is
            // true. A new double array starts as all zeros, so any interaction slot that the loop
            // below skips writing stays at zero.
            double[] daExpandedUtilities = new double[model.GetCodedParameterCount(VariableCodingMethod.DummyTail, true, bNonePresent)];

            // iUtility reads the compressed input and iExpanded writes the output; they drift
            // apart by one for each zero tail slot.
            int iUtility = 0;
            int iExpanded = 0;

            for (int i = 0; i < model.Count; i++)
            {
                switch (model.AttributeCodingMethods[i])
                {
                    case AttributeCodingMethod.DotsumSensitivity:
                    case AttributeCodingMethod.Ranking:
                        // don't increment utility index since value may need then be added from another method.
                        continue;

                    case AttributeCodingMethod.LinearFunction:
                    case AttributeCodingMethod.StepFunction:
                    case AttributeCodingMethod.PriceSensitivity:
                        // A functional attribute (linear, step or price) has a single coefficient,
                        // so one value is copied unchanged.
                        daExpandedUtilities[iExpanded++] = adUtilities[iUtility++];
                        break;

                    case AttributeCodingMethod.CategoricalCoding:

                        // A categorical attribute with n levels supplies n-1 estimated values from
                        // the input.
                        for (int j = 0; j < model[i].Count - 1; j++)
                        {
                            daExpandedUtilities[iExpanded] = adUtilities[iUtility];
                            iUtility++;
                            iExpanded++;
                        }

                        // The dropped last level becomes an explicit zero. For example, a 3-level
                        // attribute with inputs [a, b] expands to [a, b, 0], using 2 inputs and 3
                        // outputs.
                        daExpandedUtilities[iExpanded++] = 0;

                        break;
                }
            }

            // Watch out for inner for loop!
            // handle interactions
            for (int i = 0; i < model.Interactions.Count; i++)
            {
                AttributeInteraction ai = model.Interactions[i];

                // A categorical side of the interaction contributes one row or column per level. A
                // functional side collapses to a single row or column, because it has only one
                // coefficient.
                int attribute1Levels = model[ai.Attribute1].Count;
                if (model.AttributeCodingMethods[ai.Attribute1] == AttributeCodingMethod.LinearFunction
                    || model.AttributeCodingMethods[ai.Attribute1] == AttributeCodingMethod.StepFunction
                    || model.AttributeCodingMethods[ai.Attribute1] == AttributeCodingMethod.PriceSensitivity)
                {
                    attribute1Levels = 1;
                }

                int attribute2Levels = model[ai.Attribute2].Count;
                if (model.AttributeCodingMethods[ai.Attribute2] == AttributeCodingMethod.LinearFunction
                    || model.AttributeCodingMethods[ai.Attribute2] == AttributeCodingMethod.StepFunction
                    || model.AttributeCodingMethods[ai.Attribute2] == AttributeCodingMethod.PriceSensitivity)
                {
                    attribute2Levels = 1;
                }

                // Slots are written row-major, attribute1 level j by attribute2 level k. For a
                // 2-level by 3-level categorical pair, this gives 6 slots, of which only (0,0) and
                // (0,1) take inputs, so [p, q] becomes [p, q, 0, 0, 0, 0].
                for (int j = 0; j < attribute1Levels; j++)
                {
                    for (int k = 0; k < attribute2Levels; k++)
                    {
                        bool use_utility = true;
                        // Any cell in the last level of a categorical side is a reference cell. It
                        // consumes no input and keeps its zero.
                        if ((model.AttributeCodingMethods[ai.Attribute1] == AttributeCodingMethod.CategoricalCoding) && (j == attribute1Levels - 1))
                        {
                            use_utility = false;
                        }

                        if ((model.AttributeCodingMethods[ai.Attribute2] == AttributeCodingMethod.CategoricalCoding) && (k == attribute2Levels - 1))
                        {
                            use_utility = false;
                        }

                        if (use_utility)
                        {
                            daExpandedUtilities[iExpanded] = adUtilities[iUtility];
                            iUtility++;
                        }

                        // The output cursor moves on for every cell, including skipped ones; this
                        // is what leaves zeros in place.
                        iExpanded++;
                    }
                }
            }

            if (bNonePresent)
            {
                // None is the final element in both arrays, so the cursors need no further
                // advance.
                daExpandedUtilities[iExpanded] = adUtilities[iUtility];
            }

            return daExpandedUtilities;
        }

        /// <summary>
        /// Returns a list of utility values that excludes the dummy levels (where the last level in an attribute is zero).
        /// </summary>
        public static double[] Compress(double[] adExpandedUtilities, IAttributeModel model, Boolean bNonePresent)
        {

            // The length is not known in advance, so values are collected into a list and
            // converted to an array at the end.
            List<double> compressed_utilies = new List<double>();

            int iExpanded = 0;

            for (int i = 0; i < model.Count; i++)
            {
                switch (model.AttributeCodingMethods[i])
                {
                    case AttributeCodingMethod.DotsumSensitivity:
                    case AttributeCodingMethod.Ranking:

                        // Shouldn't have to increment iExpanded here, as adExpanded should not have included anything for this attribute.

                        continue;

                    // This reverses the categorical expansion: it copies the first n-1 values and
                    // steps over the zero tail slot without adding it.
                    case AttributeCodingMethod.CategoricalCoding:

                        for (int j = 0; j < model[i].Count - 1; j++)
                        {
                            compressed_utilies.Add(adExpandedUtilities[iExpanded++]);
                        }

                        iExpanded++;

                        break;

                    case AttributeCodingMethod.LinearFunction:
                    case AttributeCodingMethod.StepFunction:
                    case AttributeCodingMethod.PriceSensitivity:

                        // Functional attributes map one-to-one between the two forms.
                        compressed_utilies.Add(adExpandedUtilities[iExpanded++]);

                        break;
                }
            }

            // ignore interactions for manual coding
            for (int i = 0; i < model.Interactions.Count; i++)
            {
                AttributeInteraction ai = model.Interactions[i];
                // Interactions that involve a Ranking attribute neither add values nor move the
                // cursor.
                if ((model.AttributeCodingMethods[ai.Attribute1] != AttributeCodingMethod.Ranking &&
                    model.AttributeCodingMethods[ai.Attribute2] != AttributeCodingMethod.Ranking))
                {
                    if ((model.AttributeCodingMethods[ai.Attribute1] == AttributeCodingMethod.CategoricalCoding) &&
                        ((model.AttributeCodingMethods[ai.Attribute2]) == AttributeCodingMethod.CategoricalCoding))
                    {
                        // For two categorical attributes, the loop keeps the first n2-1 cells of
                        // each of the first n1-1 rows. It skips the last cell of each such row
                        // here, then skips the whole last row below.
                        for (int j = 0; j < model[ai.Attribute1].Count - 1; j++)
                        {
                            for (int k = 0; k < model[ai.Attribute2].Count - 1; k++)
                            {
                                compressed_utilies.Add(adExpandedUtilities[iExpanded++]);
                            }

                            iExpanded++;
                        }

                        // This skips the final row of reference cells. For a 2 by 3 pair, row 0
                        // keeps slots 0 and 1 and skips slot 2, and then the cursor jumps by 3 to
                        // slot 6, which matches the 6 slots Expand writes.
                        iExpanded += model[ai.Attribute2].Count;
                    }
                    else if (model.AttributeCodingMethods[ai.Attribute1] == AttributeCodingMethod.CategoricalCoding)
                    {
                        // With only attribute1 categorical, the interaction has one slot per level
                        // of attribute1. The last slot is dropped, for example [x, y, 0] back to
                        // [x, y].
                        for (int j = 0; j < model[ai.Attribute1].Count - 1; j++)
                        {
                            compressed_utilies.Add(adExpandedUtilities[iExpanded++]);
                        }

                        iExpanded++;
                    }
                    else if (model.AttributeCodingMethods[ai.Attribute2] == AttributeCodingMethod.CategoricalCoding)
                    {
                        // This mirrors the previous case, dropping the last level of attribute2.
                        for (int j = 0; j < model[ai.Attribute2].Count - 1; j++)
                        {
                            compressed_utilies.Add(adExpandedUtilities[iExpanded++]);
                        }

                        iExpanded++;
                    }
                    else
                    {
                        // When neither side is categorical, the interaction is one value and is
                        // copied as is.
                        compressed_utilies.Add(adExpandedUtilities[iExpanded++]);
                    }
                }
            }

            if (bNonePresent)
            {
                // None is taken from the slot immediately after the interactions.
                compressed_utilies.Add(adExpandedUtilities[iExpanded++]);
            }

            return compressed_utilies.ToArray();
        }

        /// <summary>
        /// Builds one label per expanded column. Unlike Expand, it keeps Ranking attributes,
        /// listing every level of them as categorical levels are listed.
        /// </summary>
        public static IList<string> GetExpandedVariableLabels(IAttributeModel model, Boolean bNonePresent, Boolean bIncludeIndices)
        {
            List<string> variableLabels = new List<string>();

            for (int i = 0; i < model.Count; i++)
            {
                switch (model.AttributeCodingMethods[i])
                {
                    case AttributeCodingMethod.DotsumSensitivity:
                        continue;

                    case AttributeCodingMethod.CategoricalCoding:
                    case AttributeCodingMethod.Ranking:

                        // All levels get a label here, including the last categorical level that
                        // Expand fills with zero.
                        for (int j = 0; j < model[i].Count; j++)
                        {
                            // Indices are 1-based. For example, level 3 labelled "Red" of the
                            // second attribute becomes "2 3 Red" when bIncludeIndices is set.
                            if (bIncludeIndices) variableLabels.Add(String.Format("{0} {1} {2}", i + 1, j + 1, model[i][j].Label));
                            else variableLabels.Add(model[i][j].Label);
                        }
                        break;

                    case AttributeCodingMethod.LinearFunction:
                    case AttributeCodingMethod.StepFunction:
                    case AttributeCodingMethod.PriceSensitivity:
                        // A functional attribute gets a single label using the attribute's own
                        // label, with level index 1 in the indexed form.
                        if (bIncludeIndices) variableLabels.Add(String.Format("{0} 1 {1}", i + 1, model[i].Label));
                        else variableLabels.Add(model[i].Label);

                        break;
                }
            }

            for (int i = 0; i < model.Interactions.Count; i++)
            {
                AttributeInteraction ai = model.Interactions[i];
                // Whether a side contributes per-level labels depends on the model reporting more
                // than one dummy-tail parameter for that attribute. Otherwise, the attribute's own
                // label stands for that side.
                if (model.GetCodedParameterCount(ai.Attribute1, VariableCodingMethod.DummyTail, true) > 1 && model.GetCodedParameterCount(ai.Attribute2, VariableCodingMethod.DummyTail, true) > 1)
                {
                    for (int j = 0; j < model[ai.Attribute1].Count; j++)
                    {
                        for (int k = 0; k < model[ai.Attribute2].Count; k++)
                        {
                            // Labels follow the same row-major order that Expand uses for
                            // interaction cells, for example "Red x Small".
                            variableLabels.Add(String.Format("{0} x {1}", model[ai.Attribute1][j].Label, model[ai.Attribute2][k].Label));
                        }
                    }
                }
                else if (model.GetCodedParameterCount(ai.Attribute1, VariableCodingMethod.DummyTail, true) > 1)
                {
                    for (int j = 0; j < model[ai.Attribute1].Count; j++)
                    {
                        variableLabels.Add(String.Format("{0} x {1}", model[ai.Attribute1][j].Label, model[ai.Attribute2].Label));
                    }
                }
                else if (model.GetCodedParameterCount(ai.Attribute2, VariableCodingMethod.DummyTail, true) > 1)
                {
                    for (int j = 0; j < model[ai.Attribute2].Count; j++)
                    {
                        variableLabels.Add(String.Format("{0} x {1}", model[ai.Attribute1].Label, model[ai.Attribute2][j].Label));
                    }
                }
                else
                {
                    variableLabels.Add(String.Format("{0} x {1}", model[ai.Attribute1].Label, model[ai.Attribute2].Label));
                }

            }

            if (bNonePresent)
            {
                // The None column always has the fixed label "NONE" and comes last.
                variableLabels.Add("NONE");
            }

            return variableLabels;
        }

        /// <summary>
        /// Builds one label per coded (estimated) column, so each categorical last level is left
        /// out.
        /// </summary>
        public static IList<string> GetCodedVariableLabels(IAttributeModel model, Boolean bNonePresent, Boolean bIncludeIndices)
        {
            List<string> variableLabels = new List<string>();

            for (int i = 0; i < model.Count; i++)
            {
                switch (model.AttributeCodingMethods[i])
                {
                    case AttributeCodingMethod.DotsumSensitivity:
                        continue;

                    case AttributeCodingMethod.CategoricalCoding:

                        // Only the first n-1 levels are labelled, matching the n-1 values a
                        // categorical attribute contributes to the compressed vector.
                        for (int j = 0; j < model[i].Count - 1; j++)
                        {
                            if (bIncludeIndices) variableLabels.Add(String.Format("{0} {1} {2}", i + 1, j + 1, model[i][j].Label));
                            else variableLabels.Add(model[i][j].Label);

                        }
                        break;

                    case AttributeCodingMethod.Ranking:
                        // A Ranking attribute with n levels gets n-1 step labels named after the
                        // attribute. For example, "Size" with 4 levels yields Size_Step1 to
                        // Size_Step3.
                        for (int j = 0; j < model[i].Count - 1; j++)
                        {
                            // Format item {1} is used twice. For the first attribute, step 2
                            // becomes "1 2 Size_Step2".
                            if (bIncludeIndices) variableLabels.Add(String.Format("{0} {1} {2}_Step{1}", i + 1, j + 1, model[i].Label));
                            else variableLabels.Add(String.Format("{0}_Step{1}", model[i].Label, j + 1));
                        }
                        break;
                    case AttributeCodingMethod.LinearFunction:
                    case AttributeCodingMethod.StepFunction:
                    case AttributeCodingMethod.PriceSensitivity:
                        if (bIncludeIndices) variableLabels.Add(String.Format("{0} 1 {1}", i + 1, model[i].Label));
                        else variableLabels.Add(model[i].Label);

                        break;
                }
            }

            for (int i = 0; i < model.Interactions.Count; i++)
            {
                AttributeInteraction ai = model.Interactions[i];
                if (model.GetCodedParameterCount(ai.Attribute1, VariableCodingMethod.DummyTail, true) > 1 && model.GetCodedParameterCount(ai.Attribute2, VariableCodingMethod.DummyTail, true) > 1)
                {
                    // The branch is chosen with GetCodedParameterCount(..., true), but the loop
                    // bounds come from the same call with false, so the number of labels per side
                    // follows that second count.
                    for (int j = 0; j < model.GetCodedParameterCount(ai.Attribute1, VariableCodingMethod.DummyTail, false); j++)
                    {
                        for (int k = 0; k < model.GetCodedParameterCount(ai.Attribute2, VariableCodingMethod.DummyTail, false); k++)
                        {
                            variableLabels.Add(String.Format("{0} x {1}", model[ai.Attribute1][j].Label, model[ai.Attribute2][k].Label));
                        }
                    }
                }
                else if (model.GetCodedParameterCount(ai.Attribute1, VariableCodingMethod.DummyTail, true) > 1)
                {
                    for (int j = 0; j < model.GetCodedParameterCount(ai.Attribute1, VariableCodingMethod.DummyTail, false); j++)
                    {
                        variableLabels.Add(String.Format("{0} x {1}", model[ai.Attribute1][j].Label, model[ai.Attribute2].Label));
                    }
                }
                else if (model.GetCodedParameterCount(ai.Attribute2, VariableCodingMethod.DummyTail, true) > 1)
                {
                    for (int j = 0; j < model.GetCodedParameterCount(ai.Attribute2, VariableCodingMethod.DummyTail, false); j++)
                    {
                        variableLabels.Add(String.Format("{0} x {1}", model[ai.Attribute1].Label, model[ai.Attribute2][j].Label));
                    }
                }
                else
                {
                    // Two single-valued sides give one combined label.
                    variableLabels.Add(String.Format("{0} x {1}", model[ai.Attribute1].Label, model[ai.Attribute2].Label));
                }

            }

            // As in the expanded labels, None is appended last so its position matches the final
            // value in Compress output.
            if (bNonePresent)
            {
                variableLabels.Add("NONE");
            }

            return variableLabels;
        }
    }
}
