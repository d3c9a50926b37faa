using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace BRASATEC.Analysis.Cbc.Constraints
{
    /// <summary>
    /// Constraint class is to store constrains in CBC question
    /// </summary>
    [XmlInclude(typeof(CbcLevelConstraint))]
    [XmlInclude(typeof(CbcLinearZeroConstraint))]
    [XmlInclude(typeof(CbcTwoLinearsConstraint))]
    [ExcludeFromCodeCoverage]
    public abstract class CbcConstraint
    {
        /// <summary>
        /// Gets or sets the comparator.
        /// </summary>
        /// <value>The comparator.</value>
        public CbcConstraintComparator Comparator { get; set; }

        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>The type.</value>
        [XmlIgnore]
        public CbcConstraintType Type { get; protected set; }
    }

}
