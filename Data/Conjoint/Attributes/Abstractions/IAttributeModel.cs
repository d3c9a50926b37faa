using System.Collections.Generic;

namespace BRASATEC.Data.Conjoint.Attributes.Abstractions
{
    /// <summary>
    /// The attributes of a conjoint model, the coding method of each (keyed by attribute index)
    /// and the interactions between them.
    /// </summary>
    public interface IAttributeModel : IList<Attribute>
    {
        IDictionary<int, AttributeCodingMethod> AttributeCodingMethods { get; }

        IList<AttributeInteraction> Interactions { get; }
    }
}
