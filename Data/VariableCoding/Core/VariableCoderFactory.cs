using System.Collections.Generic;
using BRASATEC.Data.Abstractions;
using BRASATEC.Data.VariableCoding.Abstractions;

namespace BRASATEC.Data.VariableCoding.Core
{
    /// <summary>
    /// Creates variable coders; That is the shared instance. The variable type does not change the
    /// coding, which follows the method alone.
    /// </summary>
    public class VariableCoderFactory
    {
        public static VariableCoderFactory That { get; } = new VariableCoderFactory();

        public VariableCoder Create(VariableType variableType, VariableCodingMethod method, IEnumerable<double> levelValues, double epsilon)
        {
            return new VariableCoder(method, levelValues, epsilon);
        }
    }
}
