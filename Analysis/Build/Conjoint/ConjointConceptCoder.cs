/*
 * Turns conjoint concepts, given as arrays of attribute values, into coded numeric rows. It does
 * this by translating each attribute coding method into a variable coding method and delegating
 * the work to a ConceptCoder. Coded rows are memoized, so a repeated concept returns the stored
 * array.
 */
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Core;
using BRASATEC.Data.VariableCoding.Abstractions;
using BRASATEC.Extensions.Core;
using BRASATEC.Shared.SpecializedCollections;
using System.Collections.Generic;

namespace BRASATEC.Analysis.Build.Conjoint
{
    public class ConjointConceptCoder
    {
        private readonly ConceptCoder _coder;
        private readonly bool _hasnone;

        /// <summary>
        /// Filled lazily by Code and never cleared, so it grows with each distinct concept coded.
        /// </summary>
        private readonly MultiKeyDictionary<double, double[]> _cachedconcepts = new MultiKeyDictionary<double, double[]>();

        public ConjointConceptCoder(IAttributeModel model, bool hasnone)
        {
            // Each attribute coding method is translated through this table; DotsumSensitivity
            // attributes map to no variable coding.
            var methods = new Dictionary<AttributeCodingMethod, VariableCodingMethod>() {
                { AttributeCodingMethod.DotsumSensitivity,VariableCodingMethod.None},
                { AttributeCodingMethod.LinearFunction ,VariableCodingMethod.Unit},
                { AttributeCodingMethod.Ranking,VariableCodingMethod.PW},
                { AttributeCodingMethod.StepFunction,VariableCodingMethod.FPPW },
                { AttributeCodingMethod.CategoricalCoding,VariableCodingMethod.EffectsCoding },
                { AttributeCodingMethod.PriceSensitivity,VariableCodingMethod.Covariate }
            };

            _coder = new ConceptCoder(model, methods, 0);

            _hasnone = hasnone;
        }


        public double[] Code(double[] concept)
        {
            // The first request codes and stores the concept; later requests reuse the stored
            // array, always coded with the none flag fixed at construction.
            if (!_cachedconcepts.TryGetValue(concept, out var coded))
            {
                coded = _coder.CodeValues(concept, _hasnone).AsArray();
                _cachedconcepts[concept] = coded;
            }
            return coded;
        }

        /// <summary>
        /// Unlike Code, this result is not cached, so every call asks the coder again.
        /// </summary>
        public double[] CodeNone()
        {
            return _coder.CodeNone().AsArray();
        }
    }
}
