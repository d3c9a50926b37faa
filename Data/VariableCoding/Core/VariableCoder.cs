/*
 * Maps one value of a numeric variable to its coded columns. The constructor fixes the coding
 * method, the level values in the given order, and a matching tolerance. CodeValue finds the first
 * level that lies within that tolerance and fills an array of CodedParameterCount doubles as the
 * method requires. ParameterCount is static, so a column count can be worked out from a method and
 * a level count without building a coder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRASATEC.Data.VariableCoding.Abstractions;
using BRASATEC.Extensions.Core;

namespace BRASATEC.Data.VariableCoding.Core
{
    /// <summary>
    /// Codes the values of one variable with fixed level values by one coding method.
    /// </summary>
    public class VariableCoder
    {
        private readonly VariableCodingMethod _method;
        private readonly double[] _levelValues;
        private readonly double _epsilon;

        public VariableCoder(VariableCodingMethod method, IEnumerable<double> levelValues, double epsilon)
        {
            _method = method;
            // The levels are copied once, in order, so a level's index is its position in the
            // sequence passed in.
            _levelValues = levelValues.ToArray();
            _epsilon = epsilon;
        }

        /// <summary>
        /// The number of values CodeValue returns.
        /// </summary>
        public int CodedParameterCount => ParameterCount(_method, _levelValues.Length);

        /// <summary>
        /// The number of columns the method codes a variable of n levels into.
        /// </summary>
        internal static int ParameterCount(VariableCodingMethod method, int n)
        {
            switch (method)
            {
                case VariableCodingMethod.DummyTail:
                case VariableCodingMethod.EffectsCoding:
                case VariableCodingMethod.PW:
                    return n - 1;
                case VariableCodingMethod.DummyFull:
                    return n;
                case VariableCodingMethod.Unit:
                case VariableCodingMethod.FPPW:
                case VariableCodingMethod.Covariate:
                    return 1;
                // Any method not listed here gets zero columns, so CodeValue returns an empty
                // array for it.
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Codes the level whose value lies within epsilon of the given value. A value that matches
        /// no level throws ArgumentOutOfRangeException.
        /// </summary>
        public IEnumerable<double> CodeValue(double value)
        {
            // When two levels both lie within epsilon of the value, the earlier one wins.
            int level = _levelValues.IndexOf(v => Math.Abs(v - value) <= _epsilon);
            if (level < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "The value matches no level of the variable.");
            }

            int n = _levelValues.Length;
            var codes = new double[CodedParameterCount];
            switch (_method)
            {
                case VariableCodingMethod.DummyTail:
                case VariableCodingMethod.EffectsCoding:
                    // With three levels, effects coding gives level 0 as [1,0], level 1 as [0,1]
                    // and level 2 as [-1,-1]. Dummy tail coding leaves the last level as [0,0].
                    if (level < n - 1)
                    {
                        codes[level] = 1;
                    }
                    else if (_method == VariableCodingMethod.EffectsCoding)
                    {
                        codes.Initialize(-1);
                    }
                    break;
                case VariableCodingMethod.DummyFull:
                    codes[level] = 1;
                    break;
                case VariableCodingMethod.Unit:
                    // The value is centred on the mean of all level values: with levels 10, 20 and
                    // 30, a value of 30 codes as 10.
                    codes[0] = _levelValues[level] - _levelValues.Average();
                    break;
                case VariableCodingMethod.FPPW:
                    // Math.Log returns negative infinity for a level value of 0 and NaN for a
                    // negative one.
                    codes[0] = Math.Log(_levelValues[level]);
                    break;
                case VariableCodingMethod.PW:
                    // Level k sets the first k columns to 1: with three levels, level 0 gives
                    // [0,0] and level 2 gives [1,1].
                    for (int k = 0; k < level; k++)
                    {
                        codes[k] = 1;
                    }
                    break;
                case VariableCodingMethod.Covariate:
                    codes[0] = _levelValues[level];
                    break;
            }
            return codes;
        }
    }
}
