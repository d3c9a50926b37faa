/*
 * Holds the attributes as a list, along with an integer-keyed map of coding methods and a list of
 * attribute interactions. The map and the list both start empty.
 */
using System.Collections.Generic;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;

namespace BRASATEC.Data.Conjoint.Attributes.Core
{
    public class AttributeModel : List<Attribute>, IAttributeModel
    {
        public IDictionary<int, AttributeCodingMethod> AttributeCodingMethods { get; } = new Dictionary<int, AttributeCodingMethod>();

        public IList<AttributeInteraction> Interactions { get; } = new List<AttributeInteraction>();
    }
}
