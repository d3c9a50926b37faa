/*
 * Enforces ordering constraints on one respondent's utilities, where every level of a multi-level
 * attribute has its own parameter. Constrain copies the flat vector into a reused per-attribute
 * buffer. It then sweeps all constraints repeatedly, tying violated pairs around their midpoint,
 * until a sweep changes nothing or MaxTries passes are spent. Finally it writes each multi-level
 * attribute as differences from its last level. ConstraintCheck, read by the factory, refuses any
 * constraint on an attribute that takes part in an interaction.
 */
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Core.Extensions;
using BRASATEC.Data.VariableCoding.Abstractions;
using System;
using System.Collections.Generic;

namespace BRASATEC.Analysis.Cbc.Constraints
{
    /// <summary>
    /// Implementation of constraint algorithm for dummy full coding variable coding
    /// </summary>
    public class CbcDummyFullConstraintAlgorithm : CbcConstraintAlgorithmBase
    {
        /// <summary>
        /// Per-attribute part worths sized by GetCodedParameterCount with DummyFull and false. The
        /// buffer is allocated on the first Constrain call and reused, so later calls keep the
        /// sizes from that first call.
        /// </summary>
        double[][] _respondentPartWorths;

        /// <summary>
        /// Gets the constraint check.
        /// </summary>
        /// <value>The constraint check.</value>
        public override string ConstraintCheck
        {
            // Returns text for the first constraint found on an interacting attribute: a Level or
            // LinearZero constraint whose attribute matches, or a TwoLinears constraint either of
            // whose attributes matches the interaction's Attribute1 or Attribute2 after 1 is
            // subtracted from the constraint's number. Unknown constraint types are passed over
            // here.
            get
            {
                for (int iInteraction = 0; iInteraction < Model.Interactions.Count; iInteraction++)
                {
                    AttributeInteraction cInteraction = Model.Interactions[iInteraction];
                    foreach (CbcConstraint con in Constraints)
                    {
                        bool bFoundContraintAttribute = false;
                        switch (con.Type)
                        {
                            case CbcConstraintType.Level:
                                CbcLevelConstraint levelCon = (CbcLevelConstraint)con;
                                if (levelCon.Attribute - 1 == cInteraction.Attribute1 || levelCon.Attribute - 1 == cInteraction.Attribute2)
                                {
                                    bFoundContraintAttribute = true;
                                }
                                break;
                            case CbcConstraintType.LinearZero:
                                CbcLinearZeroConstraint lzCon = (CbcLinearZeroConstraint)con;
                                if (lzCon.Attribute - 1 == cInteraction.Attribute1 || lzCon.Attribute - 1 == cInteraction.Attribute2)
                                {
                                    bFoundContraintAttribute = true;
                                }
                                break;
                            case CbcConstraintType.TwoLinears:
                                CbcTwoLinearsConstraint tlCon = (CbcTwoLinearsConstraint)con;
                                if (tlCon.Attribute1 - 1 == cInteraction.Attribute1 || tlCon.Attribute1 - 1 == cInteraction.Attribute2 || tlCon.Attribute2 - 1 == cInteraction.Attribute1 || tlCon.Attribute2 - 1 == cInteraction.Attribute2)
                                {
                                    bFoundContraintAttribute = true;
                                }
                                break;
                            default:
                                break;
                        }

                        if (bFoundContraintAttribute)
                        {
                            return "Variables involved in interactions cannot be constrained when using dummy coding.";
                        }
                    }
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Constrain specified utilities using the specified constraints.
        /// </summary>
        /// <param name="constraints">Constraints to use.</param>
        /// <param name="adUtils">Unconstrained utilities.</param>
        /// <returns>Constrained utilities.</returns>
        public override double[] Constrain(IEnumerable<CbcConstraint> constraints, double[] adUtils)
        {
            const bool constrained = true;
            int iIndex;
            int iTries;

            if (_respondentPartWorths == null)
            {
                _respondentPartWorths = new double[AttributeCount][];
                for (int iAtt = 0; iAtt < AttributeCount; iAtt++)
                {
                    // Dummy Full coding
                    _respondentPartWorths[iAtt] = new double[Model.GetCodedParameterCount(iAtt, VariableCodingMethod.DummyFull, false)];
                }
            }

            // Unlike the tail-coded algorithm, this unpacking adds no level: every level arrives
            // in adUtils, so no slot is forced to 0 before constraining. An attribute with a count
            // of 0 reads nothing and leaves iIndex unchanged.
            iIndex = 0;
            for (int iAtt = 0; iAtt < AttributeCount; iAtt++)
            {
                if (Model.GetCodedParameterCount(iAtt, VariableCodingMethod.DummyFull, false) > 1)
                {
                    // Reads LevelCounts[iAtt] values. This assumes the coded count equals the level
                    // count for any attribute with more than one parameter.
                    for (int iLev = 0; iLev < LevelCounts[iAtt]; iLev++)
                    {
                        _respondentPartWorths[iAtt][iLev] = adUtils[iIndex++];
                    }
                }
                else if (Model.GetCodedParameterCount(iAtt, VariableCodingMethod.DummyFull, false) != 0)
                {
                    // A single coded parameter goes to slot 0, which is the slot LinearZero and
                    // TwoLinears constraints read.
                    _respondentPartWorths[iAtt][0] = adUtils[iIndex++];
                }
            }

            // Each pass applies every constraint in order; because one repair can undo another,
            // passes repeat until a whole pass makes no change, up to MaxTries passes.
            for (iTries = 0; iTries < MaxTries; iTries++)
            {
                bool bModified = false;
                foreach (CbcConstraint con in constraints)
                {
                    switch (con.Type)
                    {
                        case CbcConstraintType.Level:
                            CbcLevelConstraint levelCon = (CbcLevelConstraint)con;
                            // Level1 must not score below Level2; both are 1-based. Example: with
                            // worths 0.2, 0.6 and 0.1, a constraint of level 1 over level 2 ties
                            // the first two at 0.4, giving 0.4001, 0.3999 and 0.1.
                            if (_respondentPartWorths[levelCon.Attribute - 1][levelCon.Level1 - 1] < _respondentPartWorths[levelCon.Attribute - 1][levelCon.Level2 - 1])
                            {
                                double dPW = (_respondentPartWorths[levelCon.Attribute - 1][levelCon.Level1 - 1] + _respondentPartWorths[levelCon.Attribute - 1][levelCon.Level2 - 1]) / 2.0;
                                _respondentPartWorths[levelCon.Attribute - 1][levelCon.Level1 - 1] = dPW + TyingOffsetValue;

                                _respondentPartWorths[levelCon.Attribute - 1][levelCon.Level2 - 1] = dPW - TyingOffsetValue;
                                bModified |= constrained;
                            }

                            break;
                        case CbcConstraintType.LinearZero:
                            CbcLinearZeroConstraint lzCon = (CbcLinearZeroConstraint)con;
                            // Slot 0 is set to exactly 0 when its sign breaks the comparator;
                            // other comparator values make no change.
                            if (lzCon.Comparator == CbcConstraintComparator.GreaterThan && _respondentPartWorths[lzCon.Attribute - 1][0] < 0)
                            {
                                _respondentPartWorths[lzCon.Attribute - 1][0] = 0;
                                bModified |= constrained;
                            }
                            else if (lzCon.Comparator == CbcConstraintComparator.LessThan && _respondentPartWorths[lzCon.Attribute - 1][0] > 0)
                            {
                                _respondentPartWorths[lzCon.Attribute - 1][0] = 0;
                                bModified |= constrained;
                            }
                            break;
                        case CbcConstraintType.TwoLinears:
                            CbcTwoLinearsConstraint tlCon = (CbcTwoLinearsConstraint)con;
                            // GreaterThan ties the pair so that Attribute1 ends twice
                            // TyingOffsetValue above Attribute2, and the LessThan branch below
                            // does the reverse. Example: 0.1 and 0.5 under GreaterThan become
                            // 0.3001 and 0.2999.
                            if (tlCon.Comparator == CbcConstraintComparator.GreaterThan && _respondentPartWorths[tlCon.Attribute1 - 1][0] < _respondentPartWorths[tlCon.Attribute2 - 1][0])
                            {
                                double dPW = (_respondentPartWorths[tlCon.Attribute1 - 1][0] + _respondentPartWorths[tlCon.Attribute2 - 1][0]) / 2.0;
                                _respondentPartWorths[tlCon.Attribute1 - 1][0] = dPW + TyingOffsetValue;
                                _respondentPartWorths[tlCon.Attribute2 - 1][0] = dPW - TyingOffsetValue;
                                bModified |= constrained;
                            }
                            else if (tlCon.Comparator == CbcConstraintComparator.LessThan && _respondentPartWorths[tlCon.Attribute2 - 1][0] < _respondentPartWorths[tlCon.Attribute1 - 1][0])
                            {
                                double dPW = (_respondentPartWorths[tlCon.Attribute1 - 1][0] + _respondentPartWorths[tlCon.Attribute2 - 1][0]) / 2.0;
                                _respondentPartWorths[tlCon.Attribute1 - 1][0] = dPW - TyingOffsetValue;
                                _respondentPartWorths[tlCon.Attribute2 - 1][0] = dPW + TyingOffsetValue;
                                bModified |= constrained;
                            }
                            break;
                        default:
                            // An unknown constraint type aborts the call with the buffer already
                            // partly modified.
                            throw new CbcConstraintException("Invalid constraint type");
                    }

                }
                if (!bModified)
                {
                    break;
                }
            }

            // The count reaches MaxTries only when every pass changed something; a pass with no
            // change breaks out with iTries below MaxTries.
            if (iTries == MaxTries)
            {
                throw new CbcConstraintException("The constraints could not be satisfied.  Try using fewer constraints.");
            }

            // reduce levels using dummy coding rules (subtract last level value from all others)
            double[] results = new double[adUtils.Length];
            // The output has adUtils.Length zero-filled slots. Packing calls
            // GetCodedParameterCount with true, whereas unpacking called it with false. A
            // multi-level attribute here writes LevelCounts[iAtt]-1 values, while unpacking read
            // LevelCounts[iAtt], so later attributes can land at lower indices than they were read
            // from, and unwritten trailing slots stay 0.
            iIndex = 0;
            for (int iAtt = 0; iAtt < AttributeCount; iAtt++)
            {
                if (Model.GetCodedParameterCount(iAtt, VariableCodingMethod.DummyFull, true) > 1)
                {
                    for (int iLev = 0; iLev < LevelCounts[iAtt] - 1; iLev++)
                    {
                        // Taking differences from the last level drops it from the output.
                        // Continuing the example, 0.4001, 0.3999 and 0.1 become 0.3001 and 0.2999.
                        results[iIndex++] = _respondentPartWorths[iAtt][iLev] - _respondentPartWorths[iAtt][LevelCounts[iAtt] - 1];
                    }
                }
                else if (Model.GetCodedParameterCount(iAtt, VariableCodingMethod.DummyFull, true) == 1)
                {
                    // A single-parameter attribute is copied as constrained, with nothing
                    // subtracted.
                    results[iIndex++] = _respondentPartWorths[iAtt][0];
                }
            }

            return results;
        }
    }
}
