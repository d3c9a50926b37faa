/*
 * Loads a legacy per-respondent utility file into memory in the constructor and then serves it
 * through the utility provider interfaces. The reader's header is consumed first to build the
 * attribute model (attributes, levels, coding methods and interactions) and the None flag. After
 * that, respondent rows are read in sequence, and each ID is indexed to its position in the record
 * list. Once construction finishes, counts, ID enumeration and per-respondent lookups are answered
 * from the list and dictionary without touching the file again.
 */
using BRASATEC.Analysis.Utilities.Abstractions;
using BRASATEC.Data.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Core;
using BRASATEC.Extensions.Core;
using BRASATEC.Files.Readers.Conjoint.LegacyHbu;
using Attribute = BRASATEC.Data.Conjoint.Attributes.Abstractions.Attribute;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BRASATEC.Analysis.Utilities.Providers.Individual.Hbu
{
    public class LegacyUtilityFileDataProvider: IUtilityProviderFileInfo
    {
        #region Private Data Members

        private readonly bool _containsNone;
        /// <summary>
        /// Taken from the first respondent's utility array length, so it stays 0 when the file
        /// holds no respondents.
        /// </summary>
        private readonly int _utilityCount;
        private readonly AttributeModel _model = new AttributeModel();
        private readonly List<UtilityRecord> _records = new List<UtilityRecord>();
        /// <summary>
        /// Maps each respondent ID string to its position in _records, and the constructor keeps
        /// both in step.
        /// </summary>
        private readonly Dictionary<string, int> _respidIndexes = new Dictionary<string, int>();

        #endregion Private Data Members

        #region Constructor

        public LegacyUtilityFileDataProvider(string strFile)
    {
            // Read the file to obtain the data and to ensure that it meets minimum spec
            using (var reader = new LegacyUtilityFileReader(strFile))
            {
                // Read file header
                var attributeCount = 0;
                int[] attributeLevelCounts = null;
                AttributeCodingMethod[] codedAttributeTypes = null;
                int[][] interactions = null;
                string[] varNames = null;
                var hasNone = false;
                reader.ReadHeader(ref attributeCount, ref attributeLevelCounts, ref codedAttributeTypes, ref interactions, ref varNames, ref hasNone);
                // Save utility model information
                var model = (IAttributeModel)_model;
                // varNameIdx advances across all attributes. Categorical attributes consume one
                // name per level, linear ones consume one name for the attribute itself, and
                // dotsum ones consume none. For example, a 3-level categorical attribute followed
                // by a linear one uses names 0–2 as levels and then name 3 as the attribute name.
                var varNameIdx = 0;
                for (var attIdx = 0; attIdx < attributeCount; ++attIdx)
                {
                    // Each handled case appends one attribute and then its levels, numbering the
                    // levels from 1.
                    switch (codedAttributeTypes[attIdx])
                    {
                        case AttributeCodingMethod.CategoricalCoding:
                            {
                                model.Add(new Attribute(string.Format("Attribute{0}", attIdx + 1), AttributeRankOrder.NoOrder, false, VariableType.Character));
                                // model[attIdx] refers to the attribute just added, since
                                // attributes are appended in loop order.
                                model.AttributeCodingMethods[attIdx] = codedAttributeTypes[attIdx];
                                for (var levelIdx = 0; levelIdx < attributeLevelCounts[attIdx]; ++levelIdx)
                                    model[attIdx].Add(new AttributeLevel(varNames[varNameIdx++], levelIdx + 1));
                            }
                            break;
                        case AttributeCodingMethod.LinearFunction:
                            {
                                model.Add(new Attribute(varNames[varNameIdx++], AttributeRankOrder.NoOrder, false, VariableType.Character));
                                model.AttributeCodingMethods[attIdx] = codedAttributeTypes[attIdx];
                                for (var levelIdx = 0; levelIdx < attributeLevelCounts[attIdx]; ++levelIdx)
                                    model[attIdx].Add(new AttributeLevel(string.Format("Level{0}", levelIdx + 1), levelIdx + 1));
                            }
                            break;
                        case AttributeCodingMethod.DotsumSensitivity:
                            {
                                model.Add(new Attribute(string.Format("Attribute{0}", attIdx + 1), AttributeRankOrder.NoOrder, false, VariableType.Character));
                                model.AttributeCodingMethods[attIdx] = codedAttributeTypes[attIdx];
                                for (var levelIdx = 0; levelIdx < attributeLevelCounts[attIdx]; ++levelIdx)
                                    model[attIdx].Add(new AttributeLevel(string.Format("Level{0}", levelIdx + 1), levelIdx + 1));
                            }
                            break;
                    }
                }
                // Only the first two entries of each interaction row are used, as the pair of
                // interacting attributes.
                for (var i = 0; i < interactions.RowCount(); ++i)
                    model.Interactions.Add(new AttributeInteraction(interactions[i][0], interactions[i][1]));
                _containsNone = hasNone;

                // Read the part-worth data, recording one record per respondent
                var respno = 0;
                var fit = 0.0;
                double[] utilities = null;
                while (reader.ReadNextRespondent(ref respno, ref fit, ref utilities))
                {
                    // Every record gets weight 1, and its ID is the respondent number rendered as
                    // text.
                    var record = new UtilityRecord
                    {
                        ID = respno.ToString(),
                        Fit = fit,
                        Weight = 1,
                        Utilities = utilities
                    };
                    // A repeated respondent number aborts the whole load, and reader.Line locates
                    // the offending row in the message.
                    if (_respidIndexes.ContainsKey(record.ID)) throw new Exception(string.Format("The file contains a duplicate respondent number ({0}) near or on line {1}.", record.ID, reader.Line));
                    // The count is captured before Add, so it equals the new record's index.
                    _respidIndexes[record.ID] = _records.Count();
                    _records.Add(record);
                    if (_utilityCount == 0) _utilityCount = record.Utilities.Length;
                }
                // Final consistency check between the record list and the ID index before the
                // reader is disposed.
                if (_records.Count() != _respidIndexes.Count()) throw new Exception("The provider has a different number of records than respondent indices.");
            }
        }

        #endregion Constructor

        #region IUtilityProvider Implementation

        public string Name => "Northwind HB Utilities";
        public UtilityType UtilityType => UtilityType.Individual;
        public bool SupportsFitStatistic => true;
        /// <summary>
        /// Uses the file-dialog filter format of description, a pipe, then semicolon-separated
        /// patterns.
        /// </summary>
        public string FileFilter => "Part Worths File (*.hbu;*.utl)|*.hbu;*.utl";
        public int RespondentCount => _records.Count();
        public int UtilityCount => _utilityCount;
        /// <summary>
        /// Hands out the dictionary's key collection in an already completed task, and the token is
        /// not consulted.
        /// </summary>
        public Task<IEnumerable<string>> GetRespondentIdsAsync(CancellationToken cancellationToken) => Task.FromResult<IEnumerable<string>>(_respidIndexes.Keys);
        public Task<UtilityRecord> GetUtilitiesAsync(string id, CancellationToken cancellationToken)
        {
            // The lookup runs synchronously, so an unknown ID throws directly from this call
            // rather than returning a faulted task.
            if (_respidIndexes.TryGetValue(id, out var index)) return Task.FromResult(_records[index]);
            else throw new Exception("The respondent '" + id + "' does not exist in the utility run.");
        }

        #endregion IUtilityProvider Implementation

        #region IUtilityProviderInfo Implementation

        public IAttributeModel Model => _model;
        public bool ContainsNoneParameter => _containsNone;

        #endregion IUtilityProviderInfo Implementation
    }
}
