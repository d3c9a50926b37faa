/*
 * Enforces ordering constraints on one respondent's dummy-coded utilities, where each categorical
 * attribute carries n-1 estimates and its last level is an implicit zero. Constrain expands the
 * flat vector into per-attribute part worths in a reused buffer, restoring the zero last level. It
 * then sweeps all constraints repeatedly, tying violated pairs around their midpoint, until a
 * sweep changes nothing or MaxTries passes are spent. Finally it re-expresses each attribute
 * relative to its last level and packs the values into a vector of the input length.
 * ConstraintCheck, read by the factory, refuses any constraint touching an attribute that takes
 * part in an interaction.
 */
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Core.Extensions;
using BRASATEC.Data.VariableCoding.Abstractions;
using System.Collections.Generic;

namespace BRASATEC.Analysis.Cbc.Constraints
{
    /// <summary>
    /// Implementation of constraint algorithm for dummy coding variable coding
    /// </summary>
    public class CbcDummyConstraintAlgorithm : CbcConstraintAlgorithmBase
    {
        /// <summary>
        /// Per-attribute part worths, allocated on the first Constrain call and reused afterwards,
        /// so an instance keeps state between calls and the buffer sizes come from the Model at
        /// first use.
        /// </summary>
        double[][] _respondentPartWorths;

        /// <summary>
        /// Gets the constraint check.
        /// </summary>
        /// <value>The constraint check.</value>
        public override string ConstraintCheck
        {
            // Each constraint's attribute number has 1 subtracted before it is compared with the
            // interaction's attributes: a constraint on attribute 3 matches an interaction whose
            // Attribute1 or Attribute2 is 2. The first match returns the error text; with no
            // interactions or no constraints, an empty string is returned.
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
                                // A TwoLinears constraint is rejected if either of its attributes
                                // appears on either side of the interaction.
                                if (tlCon.Attribute1 - 1 == cInteraction.Attribute1 || tlCon.Attribute1 - 1 == cInteraction.Attribute2 || tlCon.Attribute2 - 1 == cInteraction.Attribute1 || tlCon.Attribute2 - 1 == cInteraction.Attribute2)
                                {
                                    bFoundContraintAttribute = true;
                                }
                                break;
                            // Constraint types other than the three known ones are not flagged
                            // here; Constrain throws on them instead.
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
                    // Dummy coding
                    _respondentPartWorths[iAtt] = new double[Model.GetCodedParameterCount(iAtt, VariableCodingMethod.DummyTail, true)];
                }
            }

            // Dummy coding is different.   It doesn't have part worths in the same traditional sense that Effects and Dummy Full do.  
            // L1 = 0, L2 = 0 would mean that L3 has less utility than L1 and L2 even though it's 0.
            // So these utilities need to be calculated from dummy coded results so that constraint checks can work the way they normally do
            // add back in

            // dummy coding between 0..n-1 have utilities.  n - is always 0
            iIndex = 0;
            // Unpacking walks adUtils in attribute order and advances iIndex only for the coding
            // methods handled below; an attribute with any other coding method consumes no input,
            // and its buffer slots are left as they were.
            for (int iAtt = 0; iAtt < AttributeCount; iAtt++)
            {
                switch (Model.AttributeCodingMethods[iAtt])
                {
                    case AttributeCodingMethod.CategoricalCoding:
                        // Add aggregate levels codes as a level
                        int iLev;
                        // Dummy coding stores only n-1 estimates per Standard attribute. After the
                        // loop, iLev equals n-1, which is the reference slot.
                        for (iLev = 0; iLev < LevelCounts[iAtt] - 1; iLev++)
                        {
                            _respondentPartWorths[iAtt][iLev] = adUtils[iIndex++];
                        }
                        // Example: a 3-level attribute with inputs 0.5 and -0.2 becomes part
                        // worths 0.5, -0.2, 0, so Level constraints can compare any two levels,
                        // including the last.
                        _respondentPartWorths[iAtt][iLev] = 0; // aggregate level codes get a zero on the dummy code level.
                        break;
                    case AttributeCodingMethod.LinearFunction:
                    case AttributeCodingMethod.StepFunction:
                    case AttributeCodingMethod.PriceSensitivity:
                        // Linear, zero-anchored and price attributes take a single coefficient. The
                        // LinearZero and TwoLinears rules always read slot 0.
                        _respondentPartWorths[iAtt][0] = adUtils[iIndex++];
                        break;
                    default:
                        break;
                }
            }

            // Each pass applies every constraint in order; fixing one can break another that was
            // already checked, so passes repeat until one makes no change. A tie leaves the
            // preferred side ahead by twice TyingOffsetValue, so a repaired constraint passes the
            // strict test on the next sweep.
            for (iTries = 0; iTries < MaxTries; iTries++)
            {
                bool bModified = false;
                // This loop iterates the constraints argument; ConstraintCheck examines only the
                // Constraints property.
                foreach (CbcConstraint con in constraints)
                {
                    switch (con.Type)
                    {
                        case CbcConstraintType.Level:
                            CbcLevelConstraint levelCon = (CbcLevelConstraint)con;
                            // Level1 must not score below Level2; both are 1-based. Example: 0.2
                            // and 0.6 average to 0.4, so with the default offset Level1 becomes
                            // 0.4001 and Level2 becomes 0.3999.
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
                            // LinearZero reads only slot 0 and sets it to exactly 0 when its sign
                            // is wrong; comparator values other than GreaterThan and LessThan
                            // leave it unchanged.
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
                            // Under GreaterThan, Attribute1's coefficient must be at least
                            // Attribute2's; a violation ties them at the midpoint, with Attribute1
                            // raised by the offset and Attribute2 lowered by it.
                            CbcTwoLinearsConstraint tlCon = (CbcTwoLinearsConstraint)con;
                            // Since utilities linear, only constrain once
                            if (tlCon.Comparator == CbcConstraintComparator.GreaterThan && _respondentPartWorths[tlCon.Attribute1 - 1][0] < _respondentPartWorths[tlCon.Attribute2 - 1][0])
                            {
                                double dPW = (_respondentPartWorths[tlCon.Attribute1 - 1][0] + _respondentPartWorths[tlCon.Attribute2 - 1][0]) / 2.0;
                                _respondentPartWorths[tlCon.Attribute1 - 1][0] = dPW + TyingOffsetValue;
                                _respondentPartWorths[tlCon.Attribute2 - 1][0] = dPW - TyingOffsetValue;
                                bModified |= constrained;
                            }
                            else if (tlCon.Comparator == CbcConstraintComparator.LessThan && _respondentPartWorths[tlCon.Attribute2 - 1][0] < _respondentPartWorths[tlCon.Attribute1 - 1][0])
                            {
                                // LessThan mirrors this, so Attribute2 ends above Attribute1.
                                // Example: 0.5 and 0.1 give a midpoint of 0.3, so Attribute1
                                // becomes 0.2999 and Attribute2 becomes 0.3001.
                                double dPW = (_respondentPartWorths[tlCon.Attribute1 - 1][0] + _respondentPartWorths[tlCon.Attribute2 - 1][0]) / 2.0;
                                _respondentPartWorths[tlCon.Attribute1 - 1][0] = dPW - TyingOffsetValue;
                                _respondentPartWorths[tlCon.Attribute2 - 1][0] = dPW + TyingOffsetValue;
                                bModified |= constrained;
                            }
                            break;
                        default:
                            // An unknown constraint type aborts the call, even after earlier
                            // constraints have already changed the buffer.
                            throw new CbcConstraintException("Invalid constraint type");
                    }

                }
                if (!bModified)
                {
                    break;
                }
            }

            // iTries reaches MaxTries only when every pass changed something; a pass with no
            // change breaks out earlier with a smaller count, so a settled result is not reported
            // as a failure.
            if (iTries == MaxTries)
            {
                throw new CbcConstraintException("The constraints could not be satisfied.  Try using fewer constraints.");
            }

            // reduce levels using dummy coding rules (subtract last level value from all others)
            double[] results = new double[adUtils.Length];
            // Packing writes into a new zero-filled array of the input length; any slot that is
            // not written stays 0.
            iIndex = 0;
            for (int iAtt = 0; iAtt < AttributeCount; iAtt++)
            {
                // This branch depends on the coded parameter count, not on the coding method used
                // while unpacking; an attribute with a count of 0 writes nothing and does not
                // advance iIndex.
                if (Model.GetCodedParameterCount(iAtt, VariableCodingMethod.DummyTail, true) > 1)
                {
                    for (int iLev = 0; iLev < LevelCounts[iAtt] - 1; iLev++)
                    {
                        // Subtracting the last level restores the zero reference, which a Level
                        // constraint on the last level may have moved. Example: level 1 at 0.5,
                        // with a level-2-over-level-3 tie turning -0.2 and 0 into -0.0999 and
                        // -0.1001, yields 0.6001 and 0.0002.
                        results[iIndex++] = _respondentPartWorths[iAtt][iLev] - _respondentPartWorths[iAtt][LevelCounts[iAtt] - 1];
                    }
                }
                else if (Model.GetCodedParameterCount(iAtt, VariableCodingMethod.DummyTail, true) == 1)
                {
                    // A single-coefficient attribute is written back as it stands after any
                    // LinearZero or TwoLinears adjustment.
                    results[iIndex++] = _respondentPartWorths[iAtt][0];
                }
            }

            return results;
        }
    }
}
