using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using System.Collections.Generic;

namespace BRASATEC.Analysis.Cbc.Constraints
{
    /// <summary>
    /// Class for CBC constraint algorithm processing
    /// </summary>
    public abstract class CbcConstraintAlgorithmBase
    {
        /// <summary>
        /// Gets or sets the tying offset value.
        /// </summary>
        /// <remarks>
        /// In cases where we would otherwise tie or linear-zero apply the constraint by making specified constraints equal.
        /// We instead adjust each constrained coefficent by the tying offset value.   
        /// </remarks>
        /// <value>The tying offset value.</value>
        public double TyingOffsetValue { get; set; } = 0.0001;

        /// <summary>
        /// Maximum number of passes over the constraints.
        /// </summary>
        protected const int MaxTries = 10000;

        /// <summary>
        /// Gets the constraint check.
        /// </summary>
        /// <value>The constraint check.</value>
        public abstract string ConstraintCheck { get; }

        /// <summary>
        /// Constrain utilities using the current constraints specified.
        /// </summary>
        /// <param name="adUtils">Unconstrained utilities.</param>
        /// <returns>Constrained utilities.</returns>
        public double[] Constrain(double[] adUtils)
        {
            // Uses the Constraints array set by the factory; if it was never assigned, the derived
            // loops fail when they enumerate it.
            return Constrain(Constraints, adUtils);
        }

        /// <summary>
        /// Constrain specified utilities using the specified constraints.
        /// </summary>
        /// <param name="constraints">Constraints to use.</param>
        /// <param name="adUtils">Unconstrained utilities.</param>
        /// <returns>Constrained utilities.</returns>
        public abstract double[] Constrain(IEnumerable<CbcConstraint> constraints, double[] adUtils);

        /// <summary>
        /// Attribute model.
        /// </summary>
        public IAttributeModel Model { get; set; }

        /// <summary>
        /// Number of attributes.
        /// </summary>
        public int AttributeCount { get; set; }

        /// <summary>
        /// Number of levels for each attribute (index maps onto Attribute)
        /// </summary>
        public int[] LevelCounts { get; set; }

        /// <summary>
        /// Number of parameters in the variables array.  Excludes interactions.
        /// </summary>
        public int ParameterCount { get; set; }

        /// <summary>
        /// Gets or sets the constraints.
        /// </summary>
        /// <value>The constraints.</value>
        public CbcConstraint[] Constraints { get; set; }
    }


}
