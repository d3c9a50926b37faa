using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Core.Extensions;
using BRASATEC.Data.VariableCoding.Abstractions;
using BRASATEC.Shared.SpecializedCollections;

namespace BRASATEC.Analysis.Conjoint.Core
{
    /// <summary>
    /// Maps attribute levels to rows in the utility table
    /// </summary>
    public class FullDummyParameterIndexHelper
    {
        /// <summary>
        /// Init the index helper with an attribute model
        /// </summary>
        public FullDummyParameterIndexHelper(IAttributeModel model)
        {
            _indices = new MultiKeyDictionary<int, int>();
            int currentIndex = 0;

            for (int att = 0; att < model.Count; att++)
            {
                switch (model.AttributeCodingMethods[att])
                {
                    case AttributeCodingMethod.Ranking:
                    case AttributeCodingMethod.CategoricalCoding:
                        for (int lev = 0; lev < model[att].Count; lev++)
                        {
                            // Ordinal and independent coding get one row per level, numbered
                            // consecutively across attributes.
                            _indices[att, lev] = currentIndex++;
                        }

                        break;
                    case AttributeCodingMethod.PriceSensitivity:
                    case AttributeCodingMethod.LinearFunction:
                    case AttributeCodingMethod.StepFunction:
                        // Contrast, effects and dummy coding get a single row, keyed by level 0
                        // only; asking for any other level of such an attribute is not mapped.
                        _indices[att, 0] = currentIndex++;

                        break;
                    case AttributeCodingMethod.DotsumSensitivity:
                    // Explicit coding and unknown methods take no rows, so they do not advance the
                    // row counter.
                    default:
                        break;
                }
            }

            // Interaction rows follow all attribute rows, so the counter continues from where the
            // attribute rows stopped.
            for (int i = 0; i < model.Interactions.Count; i++)
            {
                AttributeInteraction interaction = model.Interactions[i];

                int a1Rows = model.GetCodedParameterCount(interaction.Attribute1, VariableCodingMethod.DummyFull);
                int a2Rows = model.GetCodedParameterCount(interaction.Attribute2, VariableCodingMethod.DummyFull);

                for (int a1Lev = 0; a1Lev < a1Rows; a1Lev++)
                {
                    for (int a2Lev = 0; a2Lev < a2Rows; a2Lev++)
                    {
                        // Rows run through the second attribute's levels fastest: with 3 and 2
                        // levels, the pair (1,0) gets the third interaction row.
                        _indices[interaction.Attribute1, a1Lev, interaction.Attribute2, a2Lev] = currentIndex++;
                    }
                }
            }
        }

        /// <summary>
        /// Get the row index from attribute index and attribute level index
        /// </summary>
        /// <param name="att">attribute index</param>
        /// <param name="lev">attribute level index</param>
        public int GetIndex(int att, int lev)
            => _indices[att, lev];

        /// <summary>
        /// Get the row index from two attribute indices and their attribute level indices
        /// </summary>
        public int GetIndex(int att1, int lev1, int att2, int lev2)
        {
            if (att1 > att2)
            {
                // Interaction keys are stored with the lower attribute index first, so a pair
                // asked for in either order resolves to the same row.
                return GetIndex(att2, lev2, att1, lev1);
            }

            return _indices[att1, lev1, att2, lev2];
        }

        readonly MultiKeyDictionary<int, int> _indices;
    }
}
