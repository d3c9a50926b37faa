using System.Collections.Generic;
using BRASATEC.Data.Abstractions;

namespace BRASATEC.Data.Conjoint.Attributes.Abstractions
{
    /// <summary>
    /// An attribute of the conjoint design: its label and rank order, holding its levels in order.
    /// </summary>
    public class Attribute : List<AttributeLevel>
    {
        /// <summary>
        /// The flag and the variable type are accepted as the callers give them; the levels follow
        /// from the level list alone.
        /// </summary>
        public Attribute(string label, AttributeRankOrder rankOrder, bool reserved, VariableType variableType, IEnumerable<AttributeLevel> levels = null)
        {
            Label = label;
            RankOrder = rankOrder;
            if (levels != null)
            {
                AddRange(levels);
            }
        }

        public string Label { get; }
        public AttributeRankOrder RankOrder { get; }
    }
}
