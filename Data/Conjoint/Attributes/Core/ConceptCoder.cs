using System.Collections.Generic;
using System.Linq;
using BRASATEC.Data.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Core.Extensions;
using BRASATEC.Data.VariableCoding.Abstractions;
using BRASATEC.Data.VariableCoding.Core;

namespace BRASATEC.Data.Conjoint.Attributes.Core
{
    /// <summary>
    /// Codes concepts, one 1-based level number per attribute, into design rows: each attribute
    /// by the variable coding mapped to its coding method, then each interaction that is not
    /// excluded, then the none column.
    /// </summary>
    public class ConceptCoder
    {
        private readonly IAttributeModel _model;
        private readonly VariableCoder[] _coders;
        private readonly double _missingValue;

        /// <summary>
        /// A concept value equal to missingValue marks the attribute as absent; it codes as zeros.
        /// </summary>
        public ConceptCoder(IAttributeModel model, IDictionary<AttributeCodingMethod, VariableCodingMethod> methods, double missingValue)
        {
            _model = model;
            _missingValue = missingValue;
            _coders = new VariableCoder[model.Count];
            for (int a = 0; a < model.Count; a++)
            {
                _coders[a] = VariableCoderFactory.That.Create(VariableType.Continuous, methods[model.AttributeCodingMethods[a]], model[a].GetLevelValues(), 0);
            }
        }

        public IEnumerable<double> CodeValues(double[] concept, bool hasNone)
        {
            var codes = new double[_model.Count][];
            for (int a = 0; a < _model.Count; a++)
            {
                codes[a] = concept[a] == _missingValue
                    ? new double[_coders[a].CodedParameterCount]
                    : _coders[a].CodeValue(_model[a][(int)concept[a] - 1].Value).ToArray();
            }

            var row = codes.SelectMany(c => c).ToList();
            foreach (var interaction in _model.Interactions.Where(i => !i.IsInteractionExcluded(_model)))
            {
                foreach (var code1 in codes[interaction.Attribute1])
                {
                    row.AddRange(codes[interaction.Attribute2].Select(code2 => code1 * code2));
                }
            }

            if (hasNone)
            {
                row.Add(0);
            }
            return row;
        }

        /// <summary>
        /// The none concept: zeros in every column but the last, which is 1.
        /// </summary>
        public IEnumerable<double> CodeNone()
        {
            var row = new double[_coders.Sum(c => c.CodedParameterCount) +
                                 _model.Interactions.Where(i => !i.IsInteractionExcluded(_model))
                                       .Sum(i => _coders[i.Attribute1].CodedParameterCount * _coders[i.Attribute2].CodedParameterCount) + 1];
            row[row.Length - 1] = 1;
            return row;
        }
    }
}
