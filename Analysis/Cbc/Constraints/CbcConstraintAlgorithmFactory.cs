/*
 * Builds the constraint algorithm that matches a variable coding method, copies the attribute
 * model's shape and the constraints into it, and rejects the setup at once if the algorithm's
 * ConstraintCheck returns any text. The returned object can then be called through
 * Constrain(adUtils) as often as needed, using the stored constraints.
 */
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Data.VariableCoding.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRASATEC.Analysis.Cbc.Constraints
{
    /// <summary>
    /// CBC constraints algorithm factory class
    /// </summary>
    public static class CbcConstraintAlgorithmFactory
    {
        /// <summary>
        /// Creates the constraint algorithm.
        /// </summary>
        /// <param name="variableCoding">The variable coding.</param>
        /// <param name="attributeModel">The attribute model.</param>
        /// <param name="variableCount">The variable count.</param>
        /// <param name="constraints">The constraints.</param>
        /// <returns>CbcConstraintAlgorithmBase.</returns>
        public static CbcConstraintAlgorithmBase CreateConstraintAlgorithm(VariableCodingMethod variableCoding, IAttributeModel attributeModel, int variableCount, IEnumerable<CbcConstraint> constraints = null)
        {
            // Factory constructor
            CbcConstraintAlgorithmBase cAlgorithm = variableCoding switch
            {
                VariableCodingMethod.EffectsCoding => new CbcEffectsConstraintAlgorithm(),
                VariableCodingMethod.DummyTail => new CbcDummyConstraintAlgorithm(),
                VariableCodingMethod.DummyFull => new CbcDummyFullConstraintAlgorithm(),
                _ => throw new CbcConstraintException("A constraint algorithm cannot be created for the specified variable coding."),
            };

            // set properties
            if (cAlgorithm != null)
            {
                // Model and Constraints must both be set before ConstraintCheck is read below,
                // because the dummy-coded checks walk Model.Interactions and every stored
                // constraint.
                cAlgorithm.Model = attributeModel;
                cAlgorithm.AttributeCount = attributeModel.Count;
                cAlgorithm.LevelCounts = new int[attributeModel.Count];
                for (int iAtt = 0; iAtt < attributeModel.Count; iAtt++)
                {
                    // LevelCounts is indexed from 0 by attribute, while the algorithms subtract 1
                    // from the attribute and level numbers held in constraints.
                    cAlgorithm.LevelCounts[iAtt] = attributeModel[iAtt].Count;
                }
                cAlgorithm.ParameterCount = variableCount;

                if (constraints != null)
                {
                    cAlgorithm.Constraints = constraints.ToArray();
                }
                else
                {
                    // A null constraint list becomes an empty array, so the check and the
                    // stored-constraint Constrain overload loop over nothing instead of failing.
                    cAlgorithm.Constraints = Array.Empty<CbcConstraint>();
                }

                // A null or empty string means the constraints are accepted; any other text is
                // thrown as a plain Exception carrying that message.
                var error = cAlgorithm.ConstraintCheck;
                if (!string.IsNullOrEmpty(error))
                {
                    throw new Exception(error);
                }
            }

            return cAlgorithm;
        }
    }
}
