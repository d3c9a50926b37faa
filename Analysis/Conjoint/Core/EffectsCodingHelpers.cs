/*
 * Converts utility vectors between a compact effects-coded form, in which each categorical
 * attribute and each categorical side of an interaction leaves out its last level, and an expanded
 * form with a value for every level. Expand and Compress walk the model in the same order: main
 * effects attribute by attribute, then each interaction that is not excluded, then an optional
 * trailing none value. Expand fills each left-out slot with the negated sum of the stored ones,
 * and Compress skips those slots again. The two label builders follow the same attribute and
 * interaction order and end with NONE when a none value is present.
 */
namespace BRASATEC.Analysis.Conjoint.Core;

using System;
using System.Collections.Generic;
using System.Diagnostics;

using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Core.Extensions;
using BRASATEC.Data.VariableCoding.Abstractions;

public static class EffectsCodingHelpers
{
    /// <summary>
    /// Builds the expanded vector by reading adUtilities front to back with iInputIndex while
    /// iOutputIndex moves through the result; each input value is read once, in order.
    /// </summary>
    public static double[] Expand(IList<double> adUtilities, IAttributeModel model, Boolean bNonePresent)
    {
        // The result length comes from the model's own parameter count; every slot starts at zero,
        // which the interaction passes below rely on for cells not read from the input.
        double[] adExpandedUtilities = new double[model.GetCodedParameterCount(VariableCodingMethod.EffectsCoding, true, bNonePresent)];

        int iInputIndex = 0;
        int iOutputIndex = 0;

        // Main effects come first, one attribute at a time in model order; ranking and dot-sum
        // attributes take no slot in either vector.
        for (int iAtt = 0; iAtt < model.Count; iAtt++)
        {
            switch (model.AttributeCodingMethods[iAtt])
            {
                case AttributeCodingMethod.Ranking:
                case AttributeCodingMethod.DotsumSensitivity:
                    break;
                case AttributeCodingMethod.CategoricalCoding:
                    // Running negative sum of the stored levels; it becomes the value of the last
                    // level so the attribute's levels add up to zero, e.g. stored 0.5 and -0.2
                    // give a third level of -0.3.
                    Double dSum = 0;
                    for (int iLevel = 0; iLevel < model[iAtt].Count - 1; iLevel++)
                    {
                        adExpandedUtilities[iOutputIndex] = adUtilities[iInputIndex];
                        dSum -= adUtilities[iInputIndex++];
                        iOutputIndex++;
                    }
                    // The derived last level is written after the copied ones, so an attribute
                    // with n levels takes n - 1 input values and n output slots.
                    adExpandedUtilities[iOutputIndex++] = dSum;
                    break;
                case AttributeCodingMethod.PriceSensitivity:
                case AttributeCodingMethod.StepFunction:
                case AttributeCodingMethod.LinearFunction:
                    // Price, step and linear attributes carry one value in both forms.
                    adExpandedUtilities[iOutputIndex++] = adUtilities[iInputIndex++];
                    break;
                default:
                    // An unrecognised coding method only stops a debug build; otherwise the
                    // attribute reads and writes nothing and all later positions move up.
                    Debug.Assert(false);
                    break;
            }
        }

        // handle interactions
        for (int iInteraction = 0; iInteraction < model.Interactions.Count; iInteraction++)
        {
            AttributeInteraction oInteraction = model.Interactions[iInteraction];

            // Excluded interactions take no slots here, in the same way as in Compress.
            if (!oInteraction.IsInteractionExcluded(model))
            {
                // get number of levels for attributre 1
                int iNLevel1 = model[oInteraction.Attribute1].Count;

                // if linear or a stepwise attribute, then there is only one utility value for this attribute
                if (model.AttributeCodingMethods[oInteraction.Attribute1] == AttributeCodingMethod.StepFunction ||
                    model.AttributeCodingMethods[oInteraction.Attribute1] == AttributeCodingMethod.LinearFunction ||
                    model.AttributeCodingMethods[oInteraction.Attribute1] == AttributeCodingMethod.PriceSensitivity)
                {
                    // A step, linear or price side of an interaction contributes a single column,
                    // whatever its level count.
                    iNLevel1 = 1;
                }

                // get number of levels for attributre 2
                int iNLevel2 = model[oInteraction.Attribute2].Count;

                // if linear or a stepwise attribute, then there is only one utility value for this attribute
                if (model.AttributeCodingMethods[oInteraction.Attribute2] == AttributeCodingMethod.StepFunction ||
                    model.AttributeCodingMethods[oInteraction.Attribute2] == AttributeCodingMethod.LinearFunction ||
                    model.AttributeCodingMethods[oInteraction.Attribute2] == AttributeCodingMethod.PriceSensitivity)
                {
                    iNLevel2 = 1;
                }

                // Start of this interaction's block of iNLevel1 x iNLevel2 cells, laid out row by
                // row with Attribute1 as the row; the later passes rewind to it.
                int iStartOutputIndex = iOutputIndex;

                for (int iL1 = 0; iL1 < iNLevel1; iL1++)
                {
                    for (int iL2 = 0; iL2 < iNLevel2; iL2++)
                    {
                        // we don't persiste the last level if an attribute is effects coded
                        // we want to persist zero, negative and positive interactions, in these
                        // cases in the last attribute encoded as negatively (we take the sum).
                        Boolean bEncode = true;

                        // A cell in the last level of a categorical side is not stored in the
                        // compact form; it stays at zero here and is derived once the sums are
                        // taken.
                        if (model.AttributeCodingMethods[oInteraction.Attribute1] == AttributeCodingMethod.CategoricalCoding && (iL1 == iNLevel1 - 1))
                        {
                            bEncode = false;
                        }

                        if (model.AttributeCodingMethods[oInteraction.Attribute2] == AttributeCodingMethod.CategoricalCoding && (iL2 == iNLevel2 - 1))
                        {
                            bEncode = false;
                        }

                        if (bEncode)
                        {
                            adExpandedUtilities[iOutputIndex] = adUtilities[iInputIndex++];
                        }

                        // The output index moves for every cell, stored or not, so the block
                        // always spans the full grid, while the input index moves only for stored
                        // cells.
                        iOutputIndex++;
                    }
                }

                // now generate expanded utilities by offseting them off every other item using the effects encoding scheme
                Double[] adNegativeRowSums = new double[iNLevel1];
                // Row and column sums are kept negated so they can be written straight into the
                // last column and last row; cells not yet derived are zero and add nothing.
                Double[] adNegativeColumnSums = new double[iNLevel2];
                Double dTotalSum = 0;

                // Rewind to the block start to sum the grid; the index is rewound once more below
                // to write the derived cells.
                iOutputIndex = iStartOutputIndex;
                for (int iL1 = 0; iL1 < iNLevel1; iL1++)
                {
                    for (int iL2 = 0; iL2 < iNLevel2; iL2++)
                    {
                        adNegativeRowSums[iL1] -= adExpandedUtilities[iOutputIndex];
                        adNegativeColumnSums[iL2] -= adExpandedUtilities[iOutputIndex];
                        dTotalSum += adExpandedUtilities[iOutputIndex];

                        iOutputIndex++;
                    }
                }

                // write out encoded values
                iOutputIndex = iStartOutputIndex;
                // With both sides categorical, the last column gets each row's negated sum, the
                // last row gets each column's negated sum, and the corner gets the plain total;
                // e.g. a 2 x 2 block with stored value a becomes a, -a, -a, a, so every row and
                // column sums to zero.
                if (model.AttributeCodingMethods[oInteraction.Attribute1] == AttributeCodingMethod.CategoricalCoding &&
                    model.AttributeCodingMethods[oInteraction.Attribute2] == AttributeCodingMethod.CategoricalCoding)
                {
                    int iL1Sum = iNLevel1 - 1;
                    int iL2Sum = iNLevel2 - 1;

                    for (int iL1 = 0; iL1 < iNLevel1; iL1++)
                    {
                        for (int iL2 = 0; iL2 < iNLevel2; iL2++)
                        {
                            // Cells outside the last row and column were read from the input and
                            // are left as they are.
                            if (iL2 == iL2Sum && iL1 == iL1Sum)
                            {
                                // The corner equals the total of the stored cells, because it must
                                // cancel the last row's other cells, each of which is a negated
                                // column sum.
                                adExpandedUtilities[iOutputIndex] = dTotalSum;
                            }
                            else if (iL2 == iL2Sum)
                            {
                                adExpandedUtilities[iOutputIndex] = adNegativeRowSums[iL1];
                            }
                            else if (iL1 == iL1Sum)
                            {
                                adExpandedUtilities[iOutputIndex] = adNegativeColumnSums[iL2];
                            }

                            iOutputIndex++;
                        }
                    }
                }
                else if (model.AttributeCodingMethods[oInteraction.Attribute2] == AttributeCodingMethod.CategoricalCoding)
                {
                    // write out sum vector at the end of every attribute
                    adExpandedUtilities[iOutputIndex + iNLevel2 - 1] = adNegativeRowSums[0];
                    // Only the first row is touched: its last cell takes that row's negated sum,
                    // and the index moves past iNLevel2 cells, which is the whole block when
                    // Attribute1 contributes one column; e.g. stored 0.4 and 0.1 over three levels
                    // give -0.5.
                    iOutputIndex += iNLevel2;
                }
                else if (model.AttributeCodingMethods[oInteraction.Attribute1] == AttributeCodingMethod.CategoricalCoding)
                {
                    // write out sum vector at the end of every attribute
                    adExpandedUtilities[iOutputIndex + iNLevel1 - 1] = adNegativeColumnSums[0];
                    // The mirror case for a categorical Attribute1: its cells sit consecutively as
                    // one column, and the last of them takes the negated column sum.
                    iOutputIndex += iNLevel1;
                }
                else
                {
                    // Two single-column sides: the one stored cell stands as read.
                    iOutputIndex++;
                }
            }
        }

        // The none value, when present, is copied unchanged into the slot after all interaction
        // blocks.
        if (bNonePresent)
        {
            adExpandedUtilities[iOutputIndex] = adUtilities[iInputIndex];
        }

        return adExpandedUtilities;
    }

    /// <summary>
    /// Walks the expanded layout in Expand's order and keeps the values at the positions Expand
    /// copies from its input, stepping over the slots it derives from sums; e.g. a three-level
    /// categorical attribute expanded as 0.5, -0.2, -0.3 yields 0.5, -0.2.
    /// </summary>
    public static double[] Compress(IList<double> adExpandedUtilities, IAttributeModel model, Boolean bNonePresent)
    {
        var adUtilities = new List<Double>();

        int iInputIndex = 0;

        for (int iAtt = 0; iAtt < model.Count; iAtt++)
        {
            switch (model.AttributeCodingMethods[iAtt])
            {
                case AttributeCodingMethod.Ranking:
                case AttributeCodingMethod.DotsumSensitivity:
                    break;
                case AttributeCodingMethod.CategoricalCoding:
                    for (int iLevel = 0; iLevel < model[iAtt].Count - 1; iLevel++)
                    {
                        adUtilities.Add(adExpandedUtilities[iInputIndex++]);
                    }

                    // Skip the derived last level, whose value is implied by the others.
                    iInputIndex++;

                    break;
                // Price sensitivity is read as one value, as Expand writes it.
                case AttributeCodingMethod.PriceSensitivity:
                case AttributeCodingMethod.StepFunction:
                case AttributeCodingMethod.LinearFunction:
                    adUtilities.Add(adExpandedUtilities[iInputIndex++]);
                    break;
                default:
                    Debug.Assert(false);
                    break;
            }
        }

        // handle interactions
        for (int iInteraction = 0; iInteraction < model.Interactions.Count; iInteraction++)
        {
            var oInteraction = model.Interactions[iInteraction];

            if (!oInteraction.IsInteractionExcluded(model))
            {
                // generate expanded utilities by offseting them off every other item using the effects encoding scheme
                if (model.AttributeCodingMethods[oInteraction.Attribute1] == AttributeCodingMethod.CategoricalCoding &&
                    model.AttributeCodingMethods[oInteraction.Attribute2] == AttributeCodingMethod.CategoricalCoding)
                {
                    // don't encode most negative interaction
                    for (int iL1 = 0; iL1 < model[oInteraction.Attribute1].Count - 1; iL1++)
                    {
                        for (int iL2 = 0; iL2 < model[oInteraction.Attribute2].Count - 1; iL2++)
                        {
                            adUtilities.Add(adExpandedUtilities[iInputIndex++]);
                        }

                        // Skip the derived last column of this row.
                        iInputIndex++;
                    }

                    // Skip the whole derived last row, one cell per level of Attribute2; e.g. a 3
                    // x 3 block keeps two values from each of its first two rows and drops the
                    // rest, 4 of 9 cells.
                    iInputIndex += model[oInteraction.Attribute2].Count;
                }
                else if (model.AttributeCodingMethods[oInteraction.Attribute1] == AttributeCodingMethod.CategoricalCoding)
                {
                    // A categorical Attribute1 against a single-column side forms a column of
                    // Count cells, of which only the last is derived.
                    for (int iLevel = 0; iLevel < model[oInteraction.Attribute1].Count - 1; iLevel++)
                    {
                        adUtilities.Add(adExpandedUtilities[iInputIndex++]);
                    }

                    // extra item at the end
                    iInputIndex++;
                }
                else if (model.AttributeCodingMethods[oInteraction.Attribute2] == AttributeCodingMethod.CategoricalCoding)
                {
                    for (int iLevel = 0; iLevel < model[oInteraction.Attribute2].Count - 1; iLevel++)
                    {
                        adUtilities.Add(adExpandedUtilities[iInputIndex++]);
                    }

                    // Step past the derived last cell of the row.
                    iInputIndex++;
                }
                else
                {
                    // for the moment, no other cases are encoded in this way
                    adUtilities.Add(adExpandedUtilities[iInputIndex++]);
                }
            }
        }

        // The none value sits right after the interaction blocks.
        if (bNonePresent)
        {
            adUtilities.Add(adExpandedUtilities[iInputIndex++]);
        }

        return adUtilities.ToArray();
    }

    /// <summary>
    /// Names every level of the expanded layout: per-level labels for categorical and ranking
    /// attributes, one label for price, step and linear attributes, then one per interaction cell;
    /// with bIncludeIndices the main-effect names are prefixed by the 1-based attribute and level
    /// numbers.
    /// </summary>
    public static IList<String> GetExpandedVariableLabels(IAttributeModel model, Boolean bNonePresent, Boolean bIncludeIndices)
    {
        var astrLabels = new List<String>();

        for (int iAtt = 0; iAtt < model.Count; iAtt++)
        {
            switch (model.AttributeCodingMethods[iAtt])
            {
                case AttributeCodingMethod.DotsumSensitivity:
                    break;
                case AttributeCodingMethod.CategoricalCoding:
                case AttributeCodingMethod.Ranking:
                    for (int iLevel = 0; iLevel < model[iAtt].Count; iLevel++)
                    {
                        if (bIncludeIndices)
                        {
                            // E.g. level index 2 of attribute index 0, labelled Red, becomes 1 3
                            // Red.
                            astrLabels.Add($"{iAtt + 1} {iLevel + 1} {model[iAtt][iLevel].Label}");
                        }
                        else
                        {
                            astrLabels.Add(model[iAtt][iLevel].Label);
                        }
                    }

                    break;
                case AttributeCodingMethod.PriceSensitivity:
                case AttributeCodingMethod.StepFunction:
                case AttributeCodingMethod.LinearFunction:
                    if (bIncludeIndices)
                    {
                        // Single-value attributes always report level 1 and use the attribute's
                        // own label.
                        astrLabels.Add($"{iAtt + 1} 1 {model[iAtt].Label}");
                    }
                    else
                    {
                        astrLabels.Add(model[iAtt].Label);
                    }

                    break;
                default:
                    Debug.Assert(false);
                    break;
            }
        }

        // handle interactions
        for (int iInteraction = 0; iInteraction < model.Interactions.Count; iInteraction++)
        {
            var oInteraction = model.Interactions[iInteraction];

            if (!oInteraction.IsInteractionExcluded(model))
            {
                // A side is named level by level when its coded parameter count, asked with the
                // flag set to true, exceeds one, and otherwise once by its attribute label; labels
                // pair Attribute1 before Attribute2, row by row, as Expand orders the cells, and
                // never carry index prefixes.
                if (model.GetCodedParameterCount(oInteraction.Attribute1, VariableCodingMethod.EffectsCoding, true) > 1 &&
                    model.GetCodedParameterCount(oInteraction.Attribute2, VariableCodingMethod.EffectsCoding, true) > 1)
                {
                    for (int iL1 = 0; iL1 < model[oInteraction.Attribute1].Count; iL1++)
                    {
                        for (int iL2 = 0; iL2 < model[oInteraction.Attribute2].Count; iL2++)
                        {
                            astrLabels.Add($"{model[oInteraction.Attribute1][iL1].Label} x {model[oInteraction.Attribute2][iL2].Label}");
                        }
                    }
                }
                else if (model.GetCodedParameterCount(oInteraction.Attribute1, VariableCodingMethod.EffectsCoding, true) > 1)
                {
                    for (int iL1 = 0; iL1 < model[oInteraction.Attribute1].Count; iL1++)
                    {
                        astrLabels.Add($"{model[oInteraction.Attribute1][iL1].Label} x {model[oInteraction.Attribute2].Label}");
                    }
                }
                else if (model.GetCodedParameterCount(oInteraction.Attribute2, VariableCodingMethod.EffectsCoding, true) > 1)
                {
                    for (int iL2 = 0; iL2 < model[oInteraction.Attribute2].Count; iL2++)
                    {
                        astrLabels.Add($"{model[oInteraction.Attribute1].Label} x {model[oInteraction.Attribute2][iL2].Label}");
                    }
                }
                else
                {
                    astrLabels.Add($"{model[oInteraction.Attribute1].Label} x {model[oInteraction.Attribute2].Label}");
                }
            }
        }

        if (bNonePresent)
        {
            // The none entry is labelled NONE whether or not indices are requested.
            astrLabels.Add("NONE");
        }

        return astrLabels;
    }

    /// <summary>
    /// Names the compact columns: categorical attributes lose their last level, ranking attributes
    /// give one step label per level after the first, and interaction grids are sized by the coded
    /// parameter count asked with the flag set to false.
    /// </summary>
    public static IList<String> GetCodedVariableLabels(IAttributeModel model, Boolean bNonePresent, Boolean bIncludeIndices)
    {
        var astrLabels = new List<String>();

        for (int iAtt = 0; iAtt < model.Count; iAtt++)
        {
            switch (model.AttributeCodingMethods[iAtt])
            {
                case AttributeCodingMethod.DotsumSensitivity:
                    break;
                case AttributeCodingMethod.CategoricalCoding:
                    // last item is lost due to encoding
                    for (int iLevel = 0; iLevel < model[iAtt].Count - 1; iLevel++)
                    {
                        if (bIncludeIndices)
                        {
                            astrLabels.Add($"{iAtt + 1} {iLevel + 1} {model[iAtt][iLevel].Label}");
                        }
                        else
                        {
                            astrLabels.Add(model[iAtt][iLevel].Label);
                        }
                    }

                    break;

                case AttributeCodingMethod.Ranking:
                    // Ranking columns are named after the attribute rather than a level and
                    // numbered from 1; e.g. a four-level attribute labelled Size gives Size_Step1
                    // to Size_Step3.
                    for (int iLevel = 0; iLevel < model[iAtt].Count - 1; iLevel++)
                    {
                        if (bIncludeIndices)
                        {
                            astrLabels.Add($"{iAtt + 1} {iLevel + 1} {model[iAtt].Label}_Step{iLevel + 1}");
                        }
                        else
                        {
                            astrLabels.Add($"{model[iAtt].Label}_Step{iLevel + 1}");
                        }
                    }

                    break;
                case AttributeCodingMethod.PriceSensitivity:
                case AttributeCodingMethod.StepFunction:
                case AttributeCodingMethod.LinearFunction:
                    if (bIncludeIndices)
                    {
                        astrLabels.Add($"{iAtt + 1} 1 {model[iAtt].Label}");
                    }
                    else
                    {
                        astrLabels.Add(model[iAtt].Label);
                    }

                    break;
                default:
                    Debug.Assert(false);
                    break;
            }
        }

        // handle interactions
        for (int iInteraction = 0; iInteraction < model.Interactions.Count; iInteraction++)
        {
            var oInteraction = model.Interactions[iInteraction];

            if (!oInteraction.IsInteractionExcluded(model))
            {
                if (model.GetCodedParameterCount(oInteraction.Attribute1, VariableCodingMethod.EffectsCoding, true) > 1 &&
                    model.GetCodedParameterCount(oInteraction.Attribute2, VariableCodingMethod.EffectsCoding, true) > 1)
                {
                    // The loop bound is read from the model again on each pass; level labels are
                    // taken from index 0 upward, so the names pair the leading levels of each
                    // side.
                    for (int iL1 = 0; iL1 < model.GetCodedParameterCount(oInteraction.Attribute1, VariableCodingMethod.EffectsCoding, false); iL1++)
                    {
                        for (int iL2 = 0; iL2 < model.GetCodedParameterCount(oInteraction.Attribute2, VariableCodingMethod.EffectsCoding, false); iL2++)
                        {
                            astrLabels.Add($"{model[oInteraction.Attribute1][iL1].Label} x {model[oInteraction.Attribute2][iL2].Label}");
                        }
                    }
                }
                else if (model.GetCodedParameterCount(oInteraction.Attribute1, VariableCodingMethod.EffectsCoding, true) > 1)
                {
                    for (int iL1 = 0; iL1 < model.GetCodedParameterCount(oInteraction.Attribute1, VariableCodingMethod.EffectsCoding, false); iL1++)
                    {
                        astrLabels.Add($"{model[oInteraction.Attribute1][iL1].Label} x {model[oInteraction.Attribute2].Label}");
                    }
                }
                else if (model.GetCodedParameterCount(oInteraction.Attribute2, VariableCodingMethod.EffectsCoding, true) > 1)
                {
                    for (int iL2 = 0; iL2 < model.GetCodedParameterCount(oInteraction.Attribute2, VariableCodingMethod.EffectsCoding, false); iL2++)
                    {
                        astrLabels.Add($"{model[oInteraction.Attribute1].Label} x {model[oInteraction.Attribute2][iL2].Label}");
                    }
                }
                else
                {
                    // Two single-value sides give one combined label.
                    astrLabels.Add($"{model[oInteraction.Attribute1].Label} x {model[oInteraction.Attribute2].Label}");
                }
            }
        }

        if (bNonePresent)
        {
            astrLabels.Add("NONE");
        }

        return astrLabels;
    }
}
