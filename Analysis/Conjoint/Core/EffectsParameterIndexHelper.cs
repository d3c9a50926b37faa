/*
 * Assigns each coded parameter a position in the compact parameter vector and answers lookups by
 * attribute and level. The constructor numbers the main effects in attribute order and then the
 * cells of each interaction; after that, lookups only read the two maps.
 */
namespace BRASATEC.Analysis.Conjoint.Core;

using System;
using System.Collections.Generic;
using System.Diagnostics;

using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Core.Extensions;
using BRASATEC.Data.VariableCoding.Abstractions;

public class EffectsParameterIndexHelper
{
    public const int ParameterIndexNotAvailable = -1;
    private readonly IAttributeModel _model;
    /// <summary>
    /// Maps an (attribute, level) key to a position; the last level of categorical and ranking
    /// attributes gets no key, and single-value attributes use level 0.
    /// </summary>
    private readonly Dictionary<(Int32 att, Int32 lev), Int32> _mainEffects;
    private readonly Dictionary<(Int32 att1, Int32 lev1, Int32 att2, Int32 lev2), Int32> _interactionEffects;

    public EffectsParameterIndexHelper(IAttributeModel model)
    {
        _model = model;

        var iIndex = 0;
        _mainEffects = new Dictionary<(Int32 att, Int32 lev), Int32>();

        for (var iAtt = 0; iAtt < _model.Count; iAtt++)
        {
            switch (_model.AttributeCodingMethods[iAtt])
            {
                case AttributeCodingMethod.DotsumSensitivity:
                    break;
                case AttributeCodingMethod.CategoricalCoding:
                case AttributeCodingMethod.Ranking:
                    for (var iLevel = 0; iLevel < _model[iAtt].Count - 1; iLevel++)
                    {
                        // E.g. a three-level categorical first attribute takes positions 0 and 1,
                        // so the next attribute starts at 2.
                        _mainEffects[(iAtt, iLevel)] = iIndex++;
                    }
                    break;
                case AttributeCodingMethod.PriceSensitivity:
                case AttributeCodingMethod.StepFunction:
                case AttributeCodingMethod.LinearFunction:
                    _mainEffects[(iAtt, 0)] = iIndex++;
                    break;
                default:
                    Debug.Assert(false);
                    break;
            }
        }

        // handle interactions
        _interactionEffects = new Dictionary<(Int32 att1, Int32 lev1, Int32 att2, Int32 lev2), Int32>();
        // Interaction positions continue after the last main effect, one for each pair of coded
        // levels, with Attribute2 varying fastest; every entry in the interaction list is
        // numbered.
        foreach (var oInteraction in _model.Interactions)
        {
            var n1 = model.GetCodedParameterCount(oInteraction.Attribute1, VariableCodingMethod.EffectsCoding, false);
            var n2 = model.GetCodedParameterCount(oInteraction.Attribute2, VariableCodingMethod.EffectsCoding, false);

            for (var i = 0; i < n1; i++)
            {
                for (var j = 0; j < n2; j++)
                    _interactionEffects[(oInteraction.Attribute1, i, oInteraction.Attribute2, j)] = iIndex++;
            }
        }
    }

    /// <summary>
    /// Main effect parameter indes accessor. Returns <see cref="ParameterIndexNotAvailable"/>
    /// if no parameter exists because of all zero effect coding
    /// </summary>
    public int this[Int32 att, Int32 lev] => _mainEffects.TryGetValue((att, lev), out var index) ? index : ParameterIndexNotAvailable;

    public int this[Int32 att1, Int32 lev1, Int32 att2, Int32 lev2]
    {
        get
        {
            // Arguments are put in ascending attribute order first, so (2, b, 1, a) finds the
            // entry stored as (1, a, 2, b); the recursive call does not swap again.
            if (att1 > att2)
                return this[att2, lev2, att1, lev1];
            // A level with no main-effect position, such as a categorical last level, has no
            // interaction position either.
            if (this[att1, lev1] == ParameterIndexNotAvailable || this[att2, lev2] == ParameterIndexNotAvailable)
                return ParameterIndexNotAvailable;
            return _interactionEffects.TryGetValue((att1, lev1, att2, lev2), out var index) ? index : ParameterIndexNotAvailable;
        }
    }
}
