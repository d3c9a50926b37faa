/*
 * Adjusts a vector of effects-coded utilities so that it obeys a set of ordering and sign
 * constraints, and returns an adjusted copy. Constrain runs repeated passes over the constraints
 * until a full pass changes nothing, and throws CbcConstraintException once MaxTries passes have
 * all made changes. A violated pair is tied at its average and pushed apart by TyingOffsetValue,
 * and a violated sign is clamped to zero. When the constrained attribute interacts with a
 * categorical attribute, the work moves to the full table of main plus interaction effects, which
 * is then split back into main and interaction parameters. Effects with no stored parameter, such
 * as an attribute's last level, are derived by the GetEffect overloads from the stored ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRASATEC.Analysis.Conjoint.Core;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Core.Extensions;
using BRASATEC.Data.VariableCoding.Abstractions;

namespace BRASATEC.Analysis.Cbc.Constraints
{
    /// <summary>
    /// The interaction lookups and the parameter index helper are built from Model on the first
    /// call that has constraints, and later calls reuse them.
    /// </summary>
    public class CbcEffectsConstraintAlgorithm : CbcConstraintAlgorithmBase
    {
        public override string ConstraintCheck => string.Empty;

        /// <summary>
        /// adUtils is cloned first, so the caller's array is not written to. With null or empty
        /// constraints the clone comes back unchanged. Attribute and level numbers in constraints
        /// are 1-based and are shifted to 0-based indices before every lookup.
        /// </summary>
        public override double[] Constrain(IEnumerable<CbcConstraint> constraints, double[] adUtils)
        {
            const bool constrained = true;
            double[] adLocal;
            adLocal = (double[])adUtils.Clone();
            if (constraints != null && constraints.Any())
            {
                // Caches, for each 0-based attribute, whether it interacts with any other
                // attribute and which ones, so later passes need not query Model again.
                if (!_initialized)
                {
                    _attHasInteraction = new bool[AttributeCount];
                    _attInteractions = new int[AttributeCount][];
                    for (int i = 0; i < AttributeCount; i++)
                    {
                        List<int> interactingAtts = new List<int>();
                        for (int j = 0; j < AttributeCount; j++)
                        {
                            if (i == j)
                            {
                                continue;
                            }

                            // Every ordered pair is asked, so each attribute's list holds every
                            // partner that Model reports for it.
                            if (Model.HasInteraction(i, j))
                            {
                                _attHasInteraction[i] = true;
                                interactingAtts.Add(j);
                            }
                        }
                        _attInteractions[i] = interactingAtts.ToArray();
                    }
                    _indexHelper = new EffectsParameterIndexHelper(Model);
                    _initialized = true;
                }

                // iTries is declared outside the loop so that the check after it can tell a loop
                // that ran out of passes from one that stopped early.
                int iTries;
                // Passes repeat because fixing one constraint can break another that was already
                // met. A pass with no change ends the loop.
                for (iTries = 0; iTries < MaxTries; iTries++)
                {
                    bool blModified = false;
                    foreach (var con in constraints)
                    {
                        switch (con.Type)
                        {
                            // Level constraints read no comparator: Level1 is always kept at or
                            // above Level2.
                            case CbcConstraintType.Level:
                                CbcLevelConstraint levCon = con as CbcLevelConstraint;
                                if (_attHasInteraction[levCon.Attribute - 1])
                                {
                                    // An attribute with interactions is handled in cell space, so
                                    // that the order holds at every level of each partner.
                                    blModified |= ConstrainLevelsWithInteraction(levCon, ref adLocal);
                                }
                                else if (GetEffect(adLocal, levCon.Attribute - 1, levCon.Level1 - 1) < GetEffect(adLocal, levCon.Attribute - 1, levCon.Level2 - 1))
                                {
                                    // Both levels are tied at their mean. With effects 0.2 and
                                    // 0.6, the mean is 0.4, so Level1 becomes 0.4 plus
                                    // TyingOffsetValue and Level2 becomes 0.4 minus it. If either
                                    // is the attribute's last level, SetEffect skips that write.
                                    double tempAvg = (GetEffect(adLocal, levCon.Attribute - 1, levCon.Level1 - 1) + GetEffect(adLocal, levCon.Attribute - 1, levCon.Level2 - 1)) / 2;
                                    SetEffect(adLocal, levCon.Attribute - 1, levCon.Level1 - 1, tempAvg + TyingOffsetValue);
                                    SetEffect(adLocal, levCon.Attribute - 1, levCon.Level2 - 1, tempAvg - TyingOffsetValue);
                                    blModified |= constrained;
                                }
                                break;
                            case CbcConstraintType.LinearZero:
                                CbcLinearZeroConstraint linZCon = con as CbcLinearZeroConstraint;
                                if (_attHasInteraction[linZCon.Attribute - 1])
                                {
                                    blModified |= ConstrainLinearWithInteraction(linZCon, ref adLocal);
                                }
                                else if (linZCon.Comparator == CbcConstraintComparator.GreaterThan)
                                {
                                    // A linear attribute has one parameter, at level index 0.
                                    // GreaterThan keeps it at or above zero, and a violation is
                                    // clamped to exactly zero.
                                    if (GetEffect(adLocal, linZCon.Attribute - 1, 0) < 0)
                                    {
                                        SetEffect(adLocal, linZCon.Attribute - 1, 0, 0);
                                        blModified |= constrained;
                                    }
                                }
                                else if (linZCon.Comparator == CbcConstraintComparator.LessThan)
                                {
                                    if (GetEffect(adLocal, linZCon.Attribute - 1, 0) > 0)
                                    {
                                        SetEffect(adLocal, linZCon.Attribute - 1, 0, 0);
                                        blModified |= constrained;
                                    }
                                }
                                break;
                            case CbcConstraintType.TwoLinears:
                                // Two-linear constraints compare the single parameters of two
                                // attributes and do not look at interactions. GreaterThan keeps
                                // Attribute1 at or above Attribute2, and LessThan does the
                                // reverse.
                                CbcTwoLinearsConstraint twoLin = con as CbcTwoLinearsConstraint;
                                if (con.Comparator == CbcConstraintComparator.GreaterThan)
                                {
                                    if (GetEffect(adLocal, twoLin.Attribute1 - 1, 0) < GetEffect(adLocal, twoLin.Attribute2 - 1, 0))
                                    {
                                        double tempAvg = (GetEffect(adLocal, twoLin.Attribute1 - 1, 0) + GetEffect(adLocal, twoLin.Attribute2 - 1, 0)) / 2;
                                        SetEffect(adLocal, twoLin.Attribute1 - 1, 0, tempAvg + TyingOffsetValue);
                                        SetEffect(adLocal, twoLin.Attribute2 - 1, 0, tempAvg - TyingOffsetValue);
                                        blModified |= constrained;
                                    }
                                }
                                else if (con.Comparator == CbcConstraintComparator.LessThan)
                                {
                                    if (GetEffect(adLocal, twoLin.Attribute2 - 1, 0) < GetEffect(adLocal, twoLin.Attribute1 - 1, 0))
                                    {
                                        double tempAvg = (GetEffect(adLocal, twoLin.Attribute1 - 1, 0) + GetEffect(adLocal, twoLin.Attribute2 - 1, 0)) / 2;
                                        SetEffect(adLocal, twoLin.Attribute1 - 1, 0, tempAvg - TyingOffsetValue);
                                        SetEffect(adLocal, twoLin.Attribute2 - 1, 0, tempAvg + TyingOffsetValue);
                                        blModified |= constrained;
                                    }
                                }
                                break;
                            default:
                                throw new CbcConstraintException("Invalid constraint type");
                        }
                    }
                    if (!blModified)
                    {
                        break;
                    }
                }
                // iTries equals MaxTries here only when every pass changed something.
                if (iTries == MaxTries)
                {
                    throw new CbcConstraintException("The constraints could not be satisfied.  Try using fewer constraints.");
                }
                return adLocal;
            }
            return adLocal;
        }

        /// <summary>
        /// Enforces Level1 at or above Level2 for an attribute that has interactions, once for each
        /// partner, and returns whether anything changed. mainEffect holds every level of the
        /// constrained attribute, including the derived last one, and is written back once, after
        /// all partners.
        /// </summary>
        private bool ConstrainLevelsWithInteraction(CbcLevelConstraint con, ref double[] adUtils)
        {
            const bool constrained = true;

            int levelCount = LevelCounts[con.Attribute - 1];
            bool modified = false;
            double[] mainEffect = GetMainEffects(adUtils, con.Attribute - 1);
            foreach (int interactingAtt in _attInteractions[con.Attribute - 1])
            {
                // With a categorical partner, the order must hold in every cell, that is, for the
                // total utility at each level of the partner.
                if (Model.AttributeCodingMethods[interactingAtt] == AttributeCodingMethod.CategoricalCoding)
                {
                    double[] interactingMainEffects = GetMainEffects(adUtils, interactingAtt);
                    int interactingLevelCount = LevelCounts[interactingAtt];
                    // sumEffects[l, i] is the full utility of constrained level l combined with
                    // partner level i: interaction plus both main effects.
                    double[,] sumEffects = new double[levelCount, interactingLevelCount];
                    double tempAvg;
                    for (int l = 0; l < levelCount; l++)
                    {
                        for (int i = 0; i < interactingLevelCount; i++)
                        {
                            sumEffects[l, i] = GetEffect(adUtils, con.Attribute - 1, l, interactingAtt, i);
                            sumEffects[l, i] += mainEffect[l];
                            sumEffects[l, i] += interactingMainEffects[i];

                        }
                    }
                    int tryCount;
                    // Each pass ties the violating cells of the two constrained rows, column by
                    // column, and repeats until a pass finds nothing to tie.
                    for (tryCount = 0; tryCount < MaxTries; tryCount++)
                    {
                        bool calcModified = false;
                        for (int i = 0; i < interactingLevelCount; i++)
                        {
                            if (sumEffects[con.Level1 - 1, i] < sumEffects[con.Level2 - 1, i])
                            {
                                tempAvg = (sumEffects[con.Level1 - 1, i] + sumEffects[con.Level2 - 1, i]) / 2;
                                sumEffects[con.Level1 - 1, i] = tempAvg + TyingOffsetValue;
                                sumEffects[con.Level2 - 1, i] = tempAvg - TyingOffsetValue;
                                calcModified = constrained;
                                modified = true;
                            }
                        }
                        if (!calcModified)
                        {
                            break;
                        }
                    }
                    if (tryCount == MaxTries)
                    {
                        throw new CbcConstraintException("The constraints could not be satisfied.  Try using fewer constraints.");
                    }
                    // The tied table is split back: row means become the constrained attribute's
                    // main effects, column means become the partner's, and each cell's residual
                    // becomes the interaction. For the table [[1,3],[2,0]], the row means are 2
                    // and 1, the column means are 1.5 and 1.5, and cell (0,0) gets 1-2-1.5 = -2.5.
                    for (int l = 0; l < levelCount; l++)
                    {
                        tempAvg = 0;
                        for (int i = 0; i < interactingLevelCount; i++)
                        {
                            tempAvg += sumEffects[l, i];
                        }
                        mainEffect[l] = tempAvg / interactingLevelCount;
                    }
                    for (int i = 0; i < interactingLevelCount; i++)
                    {
                        tempAvg = 0;
                        for (int l = 0; l < levelCount; l++)
                        {
                            tempAvg += sumEffects[l, i];
                        }
                        interactingMainEffects[i] = tempAvg / levelCount;
                    }
                    for (int l = 0; l < levelCount; l++)
                    {
                        for (int i = 0; i < interactingLevelCount; i++)
                        {
                            SetEffect(adUtils, con.Attribute - 1, l, interactingAtt, i, (sumEffects[l, i] - mainEffect[l] - interactingMainEffects[i]));
                        }
                    }
                    // The partner's main effects are written now. The constrained attribute's main
                    // effects are written after the loop.
                    SetMainEffects(adUtils, interactingAtt, interactingMainEffects);
                }
                else
                {
                    // A partner that is not categorical leaves the interaction alone, and only the
                    // two main effects are tied.
                    if (mainEffect[con.Level1 - 1] < mainEffect[con.Level2 - 1])
                    {
                        double tempAvg = (mainEffect[con.Level1 - 1] + mainEffect[con.Level2 - 1]) / 2;
                        mainEffect[con.Level1 - 1] = tempAvg + TyingOffsetValue;
                        mainEffect[con.Level2 - 1] = tempAvg - TyingOffsetValue;
                        modified = constrained;
                    }
                }
            }
            // Only the first LevelCounts-1 entries are stored. The last level stays implied by
            // them.
            SetMainEffects(adUtils, con.Attribute - 1, mainEffect);
            return modified;
        }

        /// <summary>
        /// Enforces the sign of a linear attribute that has interactions. For each categorical
        /// partner, the slope at each partner level (main plus interaction) is clamped. The mean of
        /// the slopes then becomes the new main effect, and each slope's deviation from it becomes
        /// the interaction.
        /// </summary>
        private bool ConstrainLinearWithInteraction(CbcLinearZeroConstraint con, ref double[] adUtils)
        {
            const bool constrained = true;
            
            bool modified = false;
            foreach (var interactingAtt in _attInteractions[con.Attribute - 1])
            {
                if (Model.AttributeCodingMethods[interactingAtt] == AttributeCodingMethod.CategoricalCoding)
                {
                    double mainEffect = GetEffect(adUtils, con.Attribute - 1, 0);
                    int interactingLevelCount = LevelCounts[interactingAtt];
                    double[] sumEffects = new double[interactingLevelCount];
                    for (int i = 0; i < interactingLevelCount; i++)
                    {
                        sumEffects[i] = GetEffect(adUtils, con.Attribute - 1, 0, interactingAtt, i) + mainEffect;
                    }
                    // Example: with slopes -0.4, 0.2 and 0.5 under GreaterThan, the slopes become
                    // 0, 0.2 and 0.5. The main effect becomes 0.2333 and the interactions become
                    // -0.2333, -0.0333 and 0.2667.
                    if (con.Comparator == CbcConstraintComparator.GreaterThan)
                    {
                        for (int i = 0; i < interactingLevelCount; i++)
                        {
                            if (sumEffects[i] < 0)
                            {
                                sumEffects[i] = 0;
                                modified |= constrained;
                            }
                        }
                    }
                    else if (con.Comparator == CbcConstraintComparator.LessThan)
                    {
                        for (int i = 0; i < interactingLevelCount; i++)
                        {
                            if (sumEffects[i] > 0)
                            {
                                sumEffects[i] = 0;
                                modified |= constrained;
                            }
                        }
                    }
                    // modified is shared across partners, so once any clamp has happened in this
                    // call, each later categorical partner is also rewritten from its slopes.
                    if (modified)
                    {
                        mainEffect = 0;
                        for (int i = 0; i < interactingLevelCount; i++)
                        {
                            mainEffect += sumEffects[i];
                        }
                        mainEffect /= interactingLevelCount;
                        SetEffect(adUtils, con.Attribute - 1, 0, mainEffect);
                        for (int i = 0; i < interactingLevelCount; i++)
                        {
                            SetEffect(adUtils, con.Attribute - 1, 0, interactingAtt, i, (sumEffects[i] - mainEffect));
                        }
                    }
                }
                else
                {
                    // A partner that is not categorical only has the attribute's own parameter
                    // clamped.
                    if (con.Comparator == CbcConstraintComparator.GreaterThan)
                    {
                        if (GetEffect(adUtils, con.Attribute - 1, 0) < 0)
                        {
                            SetEffect(adUtils, con.Attribute - 1, 0, 0);
                            modified |= constrained;
                        }
                    }
                    else if (con.Comparator == CbcConstraintComparator.LessThan)
                    {
                        if (GetEffect(adUtils, con.Attribute - 1, 0) > 0)
                        {
                            SetEffect(adUtils, con.Attribute - 1, 0, 0);
                            modified |= constrained;
                        }
                    }
                }
            }
            return modified;
        }

        /// <summary>
        /// Stored levels are read directly. The last level of an attribute has no parameter and is
        /// the negated sum of the others: stored values 0.5 and -0.2 give -0.3 for a third level.
        /// Any other level without a parameter reads as 0.
        /// </summary>
        private double GetEffect(double[] adUtils, int iAtt, int iLev)
        {
            double dValue = 0;
            int index = _indexHelper[iAtt, iLev];
            if (index == EffectsParameterIndexHelper.ParameterIndexNotAvailable)
            {
                // If you are trying to constraint the last level of the attribute, this is still OK because we can derive
                // its value from the rest of the level effects for that attribute.
                int levelCount = LevelCounts[iAtt] - 1;  // Don't include the very last implied level
                if (iLev == levelCount)
                {
                    index = _indexHelper[iAtt, 0]; // Where the parameters have been stored in the array.
                    for (int i = 0; i < levelCount; i++)
                    {
                        dValue -= adUtils[index + i];
                    }
                }
            }
            else
            {
                dValue = adUtils[index];
            }
            return dValue;
        }

        /// <summary>
        /// A level without a stored parameter, such as the implied last level, is left as it is,
        /// and nothing reports the skipped write.
        /// </summary>
        private void SetEffect(double[] adUtils, int iAtt, int iLev, double dValue)
        {
            int index = _indexHelper[iAtt, iLev];
            if (index != EffectsParameterIndexHelper.ParameterIndexNotAvailable)
            {
                adUtils[index] = dValue;
            }
        }

        /// <summary>
        /// Reads the interaction between level iLev1 of iAtt1 and level iLev2 of iAtt2. A cell with
        /// no stored parameter is rebuilt from its row or column, since the interaction cells sum
        /// to zero along each effects-coded dimension.
        /// </summary>
        private double GetEffect(double[] adUtils, int iAtt1, int iLev1, int iAtt2, int iLev2)
        {
            double dValue = 0;
            int index = _indexHelper[iAtt1, iLev1, iAtt2, iLev2];
            if (index == EffectsParameterIndexHelper.ParameterIndexNotAvailable)
            {
                // When the first attribute is linear, step or price-sensitivity coded, the missing
                // cell is minus the sum over the second attribute's effects-coded parameters.
                if (Model.AttributeCodingMethods[iAtt1] == AttributeCodingMethod.LinearFunction ||
                    Model.AttributeCodingMethods[iAtt1] == AttributeCodingMethod.StepFunction ||
                    Model.AttributeCodingMethods[iAtt1] == AttributeCodingMethod.PriceSensitivity)
                {
                    int levelCount = Model.GetCodedParameterCount(iAtt2, VariableCodingMethod.EffectsCoding); // Multivariate after dummy zero coded parameters.
                    for (int i = 0; i < levelCount; i++)
                    {
                        dValue -= adUtils[_indexHelper[iAtt1, iLev1, iAtt2, i]];
                    }
                }
                else if (Model.AttributeCodingMethods[iAtt2] == AttributeCodingMethod.LinearFunction ||
                         Model.AttributeCodingMethods[iAtt2] == AttributeCodingMethod.StepFunction ||
                         Model.AttributeCodingMethods[iAtt2] == AttributeCodingMethod.PriceSensitivity)
                {
                    int levelCount = Model.GetCodedParameterCount(iAtt1, VariableCodingMethod.EffectsCoding); // Multivariate after dummy zero coded parameters.
                    for (int i = 0; i < levelCount; i++)
                    {
                        dValue -= adUtils[_indexHelper[iAtt1, i, iAtt2, iLev2]];
                    }
                }
                else if (iLev1 < LevelCounts[iAtt1] - 1 && iLev2 == LevelCounts[iAtt2] - 1)
                {
                    for (int i = 0; i < LevelCounts[iAtt2] - 1; i++)
                    {
                        dValue -= adUtils[_indexHelper[iAtt1, iLev1, iAtt2, i]];
                    }
                }
                else if (iLev1 == LevelCounts[iAtt1] - 1 && iLev2 < LevelCounts[iAtt2] - 1)
                {
                    for (int i = 0; i < LevelCounts[iAtt1] - 1; i++)
                    {
                        dValue -= adUtils[_indexHelper[iAtt1, i, iAtt2, iLev2]];
                    }
                }
                else // Both are at the last level
                {
                
                    // With both attributes at their last level, the two negations give plus the
                    // sum of all stored cells. In a 2x2 design with stored cell 0.3, the other
                    // cells are -0.3, -0.3 and +0.3.
                    for (int i = 0; i < LevelCounts[iAtt2] - 1; i++)
                    {
                        for (int j = 0; j < LevelCounts[iAtt1] - 1; j++)
                        {
                            dValue += adUtils[_indexHelper[iAtt1, j, iAtt2, i]];
                        }
                    }
                }
            }
            else
            {
                dValue = adUtils[index];
            }
            return dValue;
        }

        /// <summary>
        /// Cells without a stored parameter are left unchanged.
        /// </summary>
        private void SetEffect(double[] adUtils, int iAtt1, int iLev1, int iAtt2, int iLev2, double dValue)
        {
            int index = _indexHelper[iAtt1, iLev1, iAtt2, iLev2];
            if (index != EffectsParameterIndexHelper.ParameterIndexNotAvailable)
            {
                adUtils[index] = dValue;
            }
        }

        /// <summary>
        /// Returns all LevelCounts[iAtt] levels. The stored parameters are read as contiguous from
        /// the index of level 0, and the last level is minus their sum.
        /// </summary>
        private double[] GetMainEffects(double[] adUtils, int iAtt)
        {
            int index = _indexHelper[iAtt, 0];
            double[] ret = new double[LevelCounts[iAtt]];
            for (int i = 0, n = LevelCounts[iAtt]; i < n - 1; i++)
            {
                ret[i] = adUtils[index + i];
                ret[n - 1] -= adUtils[index + i];
            }
            return ret;
        }

        /// <summary>
        /// Writes only the first LevelCounts-1 entries. The last entry of adEffects is not stored.
        /// </summary>
        private void SetMainEffects(double[] adUtils, int iAtt, double[] adEffects)
        {
            int index = _indexHelper[iAtt, 0];
            for (int i = 0, n = LevelCounts[iAtt]; i < n - 1; i++)
            {
                adUtils[index + i] = adEffects[i];
            }
        }

        #region Private Members
        /// <summary>
        /// Set once the interaction cache and index helper below are built.
        /// </summary>
        private bool _initialized = false;
        /// <summary>
        /// True at a 0-based attribute index when that attribute interacts with at least one other.
        /// </summary>
        private bool[] _attHasInteraction;
        /// <summary>
        /// 0-based indices of each attribute's interaction partners.
        /// </summary>
        private int[][] _attInteractions;
        /// <summary>
        /// Maps main-effect and interaction coordinates to positions in the utility array, or to
        /// ParameterIndexNotAvailable.
        /// </summary>
        private EffectsParameterIndexHelper _indexHelper;
        #endregion
    }
}
