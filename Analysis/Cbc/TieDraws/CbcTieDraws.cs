/*
 * Reads each respondent's sampled utility draws, forces every draw to satisfy the configured
 * ordering and sign constraints by tying or zeroing the offending values, and writes each
 * respondent's average of the adjusted draws to a legacy utility file and a CSV file. RunAsync
 * drives the work: InitializeMembers builds the per-attribute coding and interaction layout, then
 * each draw is copied into shared jagged arrays. For each draw, CountViolations tallies the
 * constraints broken on entry and Constrain adjusts the arrays in place. Constrain hands
 * attributes with interactions to two helpers, which move values between main effects and
 * interaction terms through GetEffect and SetEffect; those two share one offset scheme for the
 * flat interaction row. The returned result carries a text report with the violation percentage
 * for each constraint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using BRASATEC.Analysis.Cbc.Constraints;
using BRASATEC.Analysis.Conjoint.Core;
using BRASATEC.Analysis.Utilities.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Core.Extensions;
using BRASATEC.Data.VariableCoding.Abstractions;
using BRASATEC.Extensions.Core;
using BRASATEC.Files.Writers.Conjoint.LegacyHbu;
using BRASATEC.Files.Writers.Csv;
using BRASATEC.Shared.OperationResult;
using BRASATEC.Shared.Progress.Abstractions;

namespace BRASATEC.Analysis.Cbc.TieDraws
{
    /// <summary>
    /// Holds the per-run layout and draw buffers as fields. InitializeMembers rebuilds them at the
    /// start of each RunAsync, and every helper reads and writes them during the run, so one
    /// instance serves one run at a time.
    /// </summary>
    public class CbcTieDraws
    {
        /// <summary>
        /// Cap on adjustment passes in Constrain and in each interaction loop. Reaching it throws,
        /// and RunAsync turns that into a Failed result carrying the exception message.
        /// </summary>
        private const int MaxTries = 10000;

        private readonly IAttributeModel _attributeModel;
        private readonly bool _hasNoneUtility;
        private readonly IList<CbcConstraint> _constraints;

        private int _attributeCount;
        /// <summary>
        /// Number of levels for each attribute in model order. It sets the array sizes for
        /// categorical attributes and the block sizes in the interaction row.
        /// </summary>
        private int[] _levelCounts;
        /// <summary>
        /// Square attribute-by-attribute matrix. The diagonal holds each attribute's coding sign:
        /// +1 for categorical coding with one value per level, -1 for price, linear or step coding
        /// with a single value, and otherwise the entry is left unset. Off-diagonal entries are 1
        /// in both orders for an interacting pair.
        /// </summary>
        private int[][] _effects;
        /// <summary>
        /// Length of the flat interaction row. Each pair adds the product of its two sizes, where a
        /// categorical attribute counts its levels and any other attribute counts 1.
        /// </summary>
        private int _totalInteractionTerms;
        /// <summary>
        /// True for attributes in at least one interaction; Constrain routes their constraints to
        /// the interaction-aware helpers.
        /// </summary>
        private bool[] _attHasInteraction;

        /// <summary>
        /// Count for each constraint of the draws, across all respondents, in which that constraint
        /// was broken before adjustment.
        /// </summary>
        private int[] _violations;
        /// <summary>
        /// Working copy of one draw. Row i below _attributeCount holds attribute i's main effects,
        /// and the last row holds all interaction terms in the layout that GetEffect and SetEffect
        /// compute. The same arrays are reused for every draw.
        /// </summary>
        private double[][] _drawPartWorths;

        /// <summary>
        /// A null constraint list becomes an empty one, and then draws are only copied and
        /// averaged. The none flag decides whether one extra utility is read at the end of each
        /// draw and written back.
        /// </summary>
        public CbcTieDraws(IAttributeModel attributeModel, bool hasNoneUtility, IList<CbcConstraint> constraints)
        {
            _attributeModel = attributeModel ?? throw new ArgumentNullException(nameof(attributeModel), "Invalid attribute model");
            _hasNoneUtility = hasNoneUtility;
            _constraints = constraints ?? new List<CbcConstraint>();
        }

        /// <summary>
        /// Returns Success with the report, or Canceled with the report so far when cancellation
        /// surfaces. Any other exception gives Failed with only its message, including a null draws
        /// provider, a utility count mismatch or a constraint set that cannot be met. The finally
        /// block closes whichever writers were created, however the run ends.
        /// </summary>
        public async Task<OperationResult<string>> RunAsync(IUtilityDrawsProvider draws, string strHbuOut, string strCsvOut, CultureInfo locale, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
        {
            LegacyUtilityFileWriter newhbu = null;
            CsvFileWriter newcsv = null;

            var strResults = string.Empty;

            try
            {
                var model = _attributeModel;
                // Must run before anything reads the layout fields, because the buffer sizes and
                // read offsets below depend on them.
                InitializeMembers(model);

                strResults = "Enforcing constraints by tying draws\n---------------------------------------------";

                var iDrawsPerResp = draws.DrawCount;
                strResults += string.Format("\n\nThere are {0} draws per respondent.", iDrawsPerResp);

                // check crucial dimension
                var expectedUtilityCount = model.GetCodedParameterCount(VariableCodingMethod.EffectsCoding, true, _hasNoneUtility);
                // Only the total count is compared. The per-draw reading below also assumes the
                // utilities arrive as main effects in attribute order, then interaction terms,
                // then the none utility.
                if (draws.UtilityCount != expectedUtilityCount)
                {
                    throw new Exception(
                        $"The draw file contains {draws.UtilityCount} utilities, but the attribute settings would result in {expectedUtilityCount} expected utiliites.  Please check your attribute settings and try again.");
                }

                newhbu = new LegacyUtilityFileWriter(strHbuOut);
                // The header goes in before any respondent rows. Both writers are created only
                // after the count check, so a mismatch throws before either exists.
                newhbu.WriteHeader(_attributeModel, _hasNoneUtility);

                newcsv = new CsvFileWriter(strCsvOut, locale);

                // Header columns are respondent, fit and the expanded labels, in the same order as
                // the values appended to each CSV record later.
                var headers = new List<string>();
                headers.AddRange(new[] { "Respondent", "Fit Statistic (RLH)" });
                headers.AddRange(EffectsCodingHelpers.GetExpandedVariableLabels(_attributeModel, _hasNoneUtility, false));
                newcsv.WriteRecord(headers);

                strResults += "\nTiedraws HBU file: " + strHbuOut;
                strResults += "\nTiedraws CSV file: " + strCsvOut;
                // Allocated once per run, so the counts start from zero for each run.
                _violations = new int[_constraints.Count];

                // zero matrix to accumulate part worth sums
                // initialize part worth matrix
                _drawPartWorths = new double[_attributeCount + 1][];
                // One row beyond the attributes holds the interaction terms. The sums mirror the
                // shape of the draw buffer, so each entry accumulates the matching value.
                var aadPartWorthSum = new double[_attributeCount + 1][];
                for (var i = 0; i < _attributeCount; i++)
                {
                    // A categorical attribute gets one slot per level, a single-coefficient
                    // attribute one slot, and other codings an empty row, so nothing is read or
                    // written for them. Example: a 3-level categorical attribute gets 3 slots and
                    // a linear one gets 1.
                    if (_effects[i][i] > 0)
                    {
                        _drawPartWorths[i] = new double[_levelCounts[i]];
                        aadPartWorthSum[i] = new double[_levelCounts[i]];
                    }
                    else if (_effects[i][i] < 0)
                    {
                        _drawPartWorths[i] = new double[1];
                        aadPartWorthSum[i] = new double[1];
                    }
                    else
                    {
                        _drawPartWorths[i] = Array.Empty<double>();
                        aadPartWorthSum[i] = Array.Empty<double>();
                    }
                }

                _drawPartWorths[_attributeCount] = new double[_totalInteractionTerms];
                aadPartWorthSum[_attributeCount] = new double[_totalInteractionTerms];

                var respondentsCompleted = 0;
                // All respondent ids are read up front, so progress can be reported as a fraction
                // of the total.
                var respIds = (await draws.GetRespondentIdsAsync(cancellationToken).ConfigureAwait(false)).AsArray();
                foreach (var id in respIds)
                {
                    // The sums accumulate over this respondent's draws only, so they are cleared
                    // before the first draw.
                    aadPartWorthSum.InitializeZero();

                    // The respondent number defaults to the 1-based position in processing order.
                    // It is replaced by the record's ID when that ID is a positive integer, and
                    // since the check runs on each draw, the last draw's ID wins.
                    var iRespNum = respondentsCompleted + 1;
                    var dNoneUtil = 0.0;
                    var dNoneUtilSum = 0.0;
                    // Fit is overwritten on each draw, so the value written for a respondent is
                    // the one from the last draw.
                    var dFit = 0.0;
                    for (var iDraw = 0; iDraw < iDrawsPerResp; iDraw++)
                    {
                        var record = await draws.GetDrawAsync(id, iDraw, cancellationToken).ConfigureAwait(false);

                        if (record.ID.IsPositiveInteger())
                        {
                            iRespNum = Convert.ToInt32(record.ID);
                        }

                        // transfer the fit
                        dFit = record.Fit;

                        // copy the part worths that we care about
                        var iLoc = 0;
                        // iLoc walks the flat utility array in read order. After the none utility
                        // it equals the number of values taken from each draw.
                        for (var i = 0; i < _attributeCount; i++)
                        {
                            if (_effects[i][i] > 0)
                            {
                                for (var j = 0; j < _levelCounts[i]; j++)
                                {
                                    _drawPartWorths[i][j] = record.Utilities[iLoc++];
                                }
                            }
                            else if (_effects[i][i] < 0)
                            {
                                _drawPartWorths[i][0] = record.Utilities[iLoc++];
                            }
                        }

                        // Interaction terms are copied as one block in stored order; GetEffect and
                        // SetEffect later address this row by pair and level.
                        for (var i = 0; i < _totalInteractionTerms; i++)
                        {
                            _drawPartWorths[_attributeCount][i] = record.Utilities[iLoc++];
                        }

                        // The none utility is read last and no constraint applies to it; it is
                        // only averaged.
                        if (_hasNoneUtility)
                        {
                            dNoneUtil = record.Utilities[iLoc++];
                        }

                        // count and possibly fix the constraint violations
                        CountViolations();
                        // Violations are counted before adjustment, so the report shows how often
                        // the raw draws broke each constraint. Constrain then edits the buffers in
                        // place and may throw when it cannot converge.
                        Constrain();

                        // keep track of the utility sums
                        for (var i = 0; i < _attributeCount; i++)
                        {
                            // The sums use the adjusted values, so the averages describe
                            // constrained draws.
                            if (_effects[i][i] > 0)
                            {
                                for (var j = 0; j < _levelCounts[i]; j++)
                                {
                                    aadPartWorthSum[i][j] += _drawPartWorths[i][j];
                                }
                            }
                            else if (_effects[i][i] < 0)
                            {
                                aadPartWorthSum[i][0] += _drawPartWorths[i][0];
                            }
                        }

                        for (var i = 0; i < _totalInteractionTerms; i++)
                        {
                            aadPartWorthSum[_attributeCount][i] += _drawPartWorths[_attributeCount][i];
                        }

                        if (_hasNoneUtility)
                        {
                            dNoneUtilSum += dNoneUtil;
                        }
                    }

                    // Each sum is divided by the draw count to give the mean of the constrained
                    // draws. The means are appended in the order the utilities were read, so the
                    // output layout matches the input. Example: two draws of 0.4 and 0.6 for a
                    // level give 0.5.
                    var adWorthUtils = new List<double>();
                    for (var i = 0; i < _attributeCount; i++)
                    {
                        if (_effects[i][i] > 0)
                        {
                            for (var j = 0; j < _levelCounts[i]; j++)
                            {
                                adWorthUtils.Add(aadPartWorthSum[i][j] / iDrawsPerResp);
                            }
                        }
                        else if (_effects[i][i] < 0)
                        {
                            adWorthUtils.Add(aadPartWorthSum[i][0] / iDrawsPerResp);
                        }
                    }

                    for (var i = 0; i < _totalInteractionTerms; i++)
                    {
                        adWorthUtils.Add(aadPartWorthSum[_attributeCount][i] / iDrawsPerResp);
                    }

                    if (_hasNoneUtility)
                    {
                        adWorthUtils.Add(dNoneUtilSum / iDrawsPerResp);
                    }

                    // The legacy file gets the respondent number, fit and averaged utilities; the
                    // CSV row below carries the same values after its two leading columns.
                    newhbu.WriteRespondent(iRespNum, dFit, _hasNoneUtility, adWorthUtils.ToArray());

                    var records = new List<object>();
                    records.AddRange(new object[] { iRespNum, dFit });
                    foreach (var dVal in adWorthUtils)
                    {
                        records.Add(dVal);
                    }

                    newcsv.WriteRecord(records);
                    respondentsCompleted++;
                    // Progress is the share of respondents finished. Cancellation is checked here
                    // only after a respondent's rows are written, though the token also reaches
                    // each draw read.
                    progress.Report(new ProgressUpdate(Convert.ToDouble(respondentsCompleted) / respIds.Length, $"Processing respondent {iRespNum}..."));
                    cancellationToken.ThrowIfCancellationRequested();
                }

                strResults += string.Format("\n\nThere were {0} respondents processed.", respondentsCompleted);

                // The summary table is added only when constraints exist.
                if (_constraints.Count > 0)
                {
                    strResults += string.Format("\n\nConstraint\t\tViolations Fixed (%)\n-----------------------------------------------------");
                    var totalViolations = 0;
                    for (var i = 0; i < _constraints.Count; i++)
                    {
                        totalViolations += _violations[i];
                        // Share of all draws in which this constraint was broken on entry.
                        // Example: 25,000 violations over 100 respondents with 1,000 draws each
                        // give 25.0.
                        var constraintPercent = _violations[i] / Convert.ToDouble(respondentsCompleted) / iDrawsPerResp * 100;
                        switch (_constraints[i].Type)
                        {
                            case CbcConstraintType.Level:
                                {
                                    // Attribute and level numbers print as stored. They are
                                    // 1-based, since the adjustment code subtracts one before
                                    // indexing.
                                    var c = (CbcLevelConstraint)_constraints[i];
                                    strResults += $"\n{c.Attribute}, {c.Level1} > {c.Level2}\t\t{constraintPercent,10:F1}";
                                    break;
                                }
                            case CbcConstraintType.LinearZero:
                                {
                                    var c = (CbcLinearZeroConstraint)_constraints[i];
                                    strResults += $"\n{c.Attribute} {(c.Comparator == CbcConstraintComparator.GreaterThan ? ">" : "<")} zero\t\t{constraintPercent,10:F1}";
                                    break;
                                }
                            case CbcConstraintType.TwoLinears:
                                {
                                    var c = (CbcTwoLinearsConstraint)_constraints[i];
                                    strResults += $"\n{c.Attribute1} {(c.Comparator == CbcConstraintComparator.GreaterThan ? ">" : "<")} {c.Attribute2}\t\t{constraintPercent,10:F1}";
                                    break;
                                }
                            default:
                                // Any other constraint type ends the run as Failed through the
                                // general catch.
                                throw new Exception("Unknown constraint type");
                        }
                    }

                    var dAverageOverall = 0.0;
                    if (_constraints.Count * respondentsCompleted * iDrawsPerResp > 0)
                    {
                        // Overall percentage across every constraint and draw; the guard keeps the
                        // divisor above zero. Example: 2 constraints, 10 respondents and 100 draws
                        // with 300 violations give 100 * 300 / 2000 = 15.00.
                        dAverageOverall = 100.0 * totalViolations / (_constraints.Count * respondentsCompleted * iDrawsPerResp);
                    }

                    var averagePer = 0.0;
                    if (respondentsCompleted > 0 && iDrawsPerResp > 0)
                    {
                        // Violations summed over all constraints, per draw. With the same numbers
                        // this is 300 / 10 / 100 = 0.30.
                        averagePer = Convert.ToDouble(totalViolations) / respondentsCompleted / iDrawsPerResp;
                    }

                    strResults += $"\n\nAverage Percent  = {dAverageOverall,7:F2}\nAverage per Draw = {averagePer,7:F2}";
                }
            }
            catch (OperationCanceledException)
            {
                // The partial report is kept, so the caller sees the progress made before
                // cancellation.
                strResults += "\n**Canceled";
                return new OperationResult<string>(OperationResultStatus.Canceled, null, strResults);
            }
            catch (Exception exception)
            {
                // Failure returns the message only; the report text built so far is dropped.
                return new OperationResult<string>(OperationResultStatus.Failed, exception.Message, null);
            }
            finally
            {
                // The null checks cover failures that happened before a writer was created.
                newhbu?.Close();
                newcsv?.Close();
            }

            return new OperationResult<string>(OperationResultStatus.Success, null, strResults);
        }

        /// <summary>
        /// Builds the layout fields from the model: level counts, the coding-sign diagonal of
        /// _effects, the interaction flags and the length of the interaction row. Attribute indices
        /// from model interactions are used directly as 0-based array indices.
        /// </summary>
        private void InitializeMembers(IAttributeModel model)
        {
            _attributeCount = model.Count;
            _levelCounts = new int[_attributeCount];
            _totalInteractionTerms = 0;
            var attSettings = new AttributeCodingMethod[_attributeCount];
            for (var i = 0; i < _attributeCount; i++)
            {
                attSettings[i] = model.AttributeCodingMethods[i];
                _levelCounts[i] = model[i].Count;
            }

            _effects = MatrixExtensions.AllocateMatrix<int>(_attributeCount);
            for (var i = 0; i < _attributeCount; i++)
            {
                // Dotsum sensitivity, ranking and unlisted codings leave their diagonal entry
                // untouched. The allocation branches in RunAsync give a zero entry no slots.
                switch (attSettings[i])
                {
                    case AttributeCodingMethod.DotsumSensitivity:
                        continue;
                    case AttributeCodingMethod.Ranking:
                        continue;
                    case AttributeCodingMethod.PriceSensitivity:
                        _effects[i][i] = -1;
                        continue;
                    case AttributeCodingMethod.CategoricalCoding:
                        _effects[i][i] = +1;
                        continue;
                    case AttributeCodingMethod.LinearFunction:
                        _effects[i][i] = -1;
                        continue;
                    case AttributeCodingMethod.StepFunction:
                        _effects[i][i] = -1;
                        continue;
                    default:
                        continue;
                }
            }

            _attHasInteraction = new bool[_attributeCount];
            for (var i = 0; i < model.Interactions.Count; i++)
            {
                var interaction = model.Interactions[i];
                // The pair is marked in both orders, so lookups can test either index first.
                _effects[interaction.Attribute1][interaction.Attribute2] = 1;
                _effects[interaction.Attribute2][interaction.Attribute1] = 1;

                _attHasInteraction[interaction.Attribute1] = true;
                _attHasInteraction[interaction.Attribute2] = true;

                // Sizes are read from the diagonal, so this loop must stay after the coding loop.
                // Example: a 3-level categorical attribute with a linear one adds 3 terms, and two
                // categorical attributes of 3 and 4 levels add 12.
                var level1Count = 1;
                if (_effects[interaction.Attribute1][interaction.Attribute1] == 1)
                {
                    level1Count = _levelCounts[interaction.Attribute1];
                }
                var level2Count = 1;
                if (_effects[interaction.Attribute2][interaction.Attribute2] == 1)
                {
                    level2Count = _levelCounts[interaction.Attribute2];
                }

                _totalInteractionTerms += level1Count * level2Count;
            }
        }

        /// <summary>
        /// Adds one to a constraint's counter for each draw in which the current buffers break it;
        /// equal values never count. Attribute and level numbers in constraints are 1-based and are
        /// shifted before indexing.
        /// </summary>
        private void CountViolations()
        {
            for (var i = 0; i < _constraints.Count; i++)
            {
                int att1;
                switch (_constraints[i].Type)
                {
                    case CbcConstraintType.Level:
                        {
                            var c = (CbcLevelConstraint)_constraints[i];
                            att1 = c.Attribute - 1;
                            var level1 = c.Level1 - 1;
                            var level2 = c.Level2 - 1;
                            if (_drawPartWorths[att1][level1] < _drawPartWorths[att1][level2])
                            {
                                _violations[i]++;
                            }

                            break;
                        }
                    case CbcConstraintType.LinearZero:
                        {
                            var c = (CbcLinearZeroConstraint)_constraints[i];
                            att1 = c.Attribute - 1;
                            // Linear constraints look at the single coefficient in slot 0, and a
                            // value of zero satisfies either direction.
                            if (c.Comparator == CbcConstraintComparator.GreaterThan && _drawPartWorths[att1][0] < 0)
                            {
                                _violations[i]++;
                            }
                            else if (c.Comparator == CbcConstraintComparator.LessThan && _drawPartWorths[att1][0] > 0)
                            {
                                _violations[i]++;
                            }

                            break;
                        }
                    case CbcConstraintType.TwoLinears:
                        {
                            var c = (CbcTwoLinearsConstraint)_constraints[i];
                            var attribute1 = c.Attribute1 - 1;
                            var attribute2 = c.Attribute2 - 1;
                            // GreaterThan is broken when the first coefficient is below the
                            // second, and LessThan when it is above.
                            if (c.Comparator == CbcConstraintComparator.GreaterThan && _drawPartWorths[attribute1][0] < _drawPartWorths[attribute2][0])
                            {
                                _violations[i]++;
                            }
                            else if (c.Comparator == CbcConstraintComparator.LessThan && _drawPartWorths[attribute1][0] > _drawPartWorths[attribute2][0])
                            {
                                _violations[i]++;
                            }

                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Makes passes over all constraints, adjusting the draw buffers for each one found broken,
        /// and repeats until a pass changes nothing. Adjusting one constraint can break another
        /// that shares a value, as in a chain such as level 1 &gt; level 2 &gt; level 3. Throws
        /// once MaxTries passes have all made changes.
        /// </summary>
        private void Constrain()
        {
            const bool bOneEnforced = true;
            var iConstraintCount = _constraints.Count;
            int att1;
            var iTry = 0;
            // iTry is declared outside the loop, so the cap check after it can tell a normal break
            // from running out of passes.
            for (; iTry < MaxTries; iTry++)
            {
                var bEnforceThisTime = false;
                for (var i = 0; i < iConstraintCount; i++)
                {
                    switch (_constraints[i].Type)
                    {
                        case CbcConstraintType.Level:
                            {
                                var c = (CbcLevelConstraint)_constraints[i];
                                att1 = c.Attribute - 1;
                                var iLevel1 = c.Level1 - 1;
                                var iLevel2 = c.Level2 - 1;
                                // Level constraints are applied only to categorical attributes.
                                if (_effects[att1][att1] > 0 && _drawPartWorths[att1][iLevel1] < _drawPartWorths[att1][iLevel2])
                                {
                                    if (_attHasInteraction[att1])
                                    {
                                        ConstrainLevelsWithInteraction(att1, iLevel1, iLevel2, ref bEnforceThisTime);
                                    }
                                    else
                                    {
                                        // Ties the two levels around their mean with level1 just
                                        // above level2, which keeps their sum. Example: 0.3 and
                                        // 0.5 have mean 0.4 and become 0.4001 and 0.3999.
                                        var dMean = (_drawPartWorths[att1][iLevel1] + _drawPartWorths[att1][iLevel2]) / 2.0;
                                        _drawPartWorths[att1][iLevel1] = dMean + 0.0001;
                                        _drawPartWorths[att1][iLevel2] = dMean - 0.0001;
                                        bEnforceThisTime = bEnforceThisTime || bOneEnforced;
                                    }
                                }

                                break;
                            }
                        case CbcConstraintType.LinearZero:
                            {
                                var c = (CbcLinearZeroConstraint)_constraints[i];
                                att1 = c.Attribute - 1;
                                // Zero constraints apply only to single-coefficient attributes. A
                                // broken coefficient is set to zero, which meets the constraint
                                // until another constraint moves it.
                                if (_effects[att1][att1] < 0)
                                {
                                    if (c.Comparator == CbcConstraintComparator.GreaterThan && _drawPartWorths[att1][0] < 0)
                                    {
                                        if (_attHasInteraction[att1])
                                        {
                                            ConstrainLinearWithInteraction(att1, c.Comparator, ref bEnforceThisTime);
                                        }
                                        else
                                        {
                                            _drawPartWorths[att1][0] = 0;
                                            bEnforceThisTime = bEnforceThisTime || bOneEnforced;
                                        }
                                    }
                                    else if (c.Comparator == CbcConstraintComparator.LessThan && _drawPartWorths[att1][0] > 0)
                                    {
                                        if (_attHasInteraction[att1])
                                        {
                                            ConstrainLinearWithInteraction(att1, c.Comparator, ref bEnforceThisTime);
                                        }
                                        else
                                        {
                                            _drawPartWorths[att1][0] = 0;
                                            bEnforceThisTime = bEnforceThisTime || bOneEnforced;
                                        }
                                    }
                                }

                                break;
                            }
                        case CbcConstraintType.TwoLinears:
                            {
                                var c = (CbcTwoLinearsConstraint)_constraints[i];
                                var iAtt1 = c.Attribute1 - 1;
                                var iAtt2 = c.Attribute2 - 1;
                                // Both attributes must be single-coefficient. Their coefficients
                                // are adjusted directly, even when either attribute has
                                // interactions.
                                if (_effects[iAtt1][iAtt1] < 0 && _effects[iAtt2][iAtt2] < 0)
                                {
                                    if (c.Comparator == CbcConstraintComparator.GreaterThan && _drawPartWorths[iAtt1][0] < _drawPartWorths[iAtt2][0])
                                    {
                                        var dMean = (_drawPartWorths[iAtt1][0] + _drawPartWorths[iAtt2][0]) / 2.0;
                                        _drawPartWorths[iAtt1][0] = dMean + 0.0001;
                                        _drawPartWorths[iAtt2][0] = dMean - 0.0001;
                                        bEnforceThisTime = bEnforceThisTime || bOneEnforced;
                                    }
                                    else if (c.Comparator == CbcConstraintComparator.LessThan && _drawPartWorths[iAtt2][0] < _drawPartWorths[iAtt1][0])
                                    {
                                        // For LessThan the first coefficient goes just below the
                                        // mean and the second just above, mirroring the
                                        // GreaterThan case. Example: 0.5 and 0.3 become 0.3999 and
                                        // 0.4001.
                                        var dMean = (_drawPartWorths[iAtt1][0] + _drawPartWorths[iAtt2][0]) / 2.0;
                                        _drawPartWorths[iAtt1][0] = dMean - 0.0001;
                                        _drawPartWorths[iAtt2][0] = dMean + 0.0001;
                                        bEnforceThisTime = bEnforceThisTime || bOneEnforced;
                                    }
                                }

                                break;
                            }
                    }
                }

                // A pass with no adjustment means every applicable constraint holds, so the loop
                // ends.
                if (!bEnforceThisTime)
                {
                    break;
                }
            }

            // Reached only when every pass made a change; RunAsync reports the message as a Failed
            // result.
            if (iTry == MaxTries)
            {
                throw new Exception("Could not satisfy constraints.  Try using fewer constraints.");
            }
        }

        /// <summary>
        /// Makes level1 of att exceed level2 at every level of each categorical partner it
        /// interacts with, keeping the totals of main effects plus interaction consistent. It sets
        /// the caller's flag whenever it changes something, so Constrain runs another pass.
        /// </summary>
        private void ConstrainLevelsWithInteraction(int att, int level1, int level2, ref bool bOneEnforced)
        {
            const bool bDoConstrain = true;
            for (var iAtt = 0; iAtt < _attributeCount; iAtt++)
            {
                if (iAtt == att)
                {
                    continue;
                }

                // Skips attributes that do not interact with att.
                if (_effects[att][iAtt] == 0)
                {
                    continue;
                }

                if (_effects[iAtt][iAtt] > 0)
                {
                    // Table of combined worths: att's main effect at iL, plus iAtt's main effect
                    // at iL2, plus their interaction term.
                    var adWorth = new double[_levelCounts[att]][];
                    for (var iL = 0; iL < _levelCounts[att]; iL++)
                    {
                        adWorth[iL] = new double[_levelCounts[iAtt]];
                        for (var iL2 = 0; iL2 < _levelCounts[iAtt]; iL2++)
                        {
                            adWorth[iL][iL2] = GetEffect(att, iL, iAtt, iL2);
                            adWorth[iL][iL2] += _drawPartWorths[att][iL];
                            adWorth[iL][iL2] += _drawPartWorths[iAtt][iL2];
                        }
                    }

                    int iTry;
                    // Each column's adjustment touches only its own two cells, so one pass
                    // normally settles every column. The cap check mirrors the one in Constrain.
                    for (iTry = 0; iTry < MaxTries; iTry++)
                    {
                        var bEnforceThis = false;
                        for (var iL2 = 0; iL2 < _levelCounts[iAtt]; iL2++)
                        {
                            if (adWorth[level1][iL2] < adWorth[level2][iL2])
                            {
                                // Ties the two combined worths in this column around their mean,
                                // the same way Constrain ties main effects.
                                var dMean = (adWorth[level1][iL2] + adWorth[level2][iL2]) / 2.0;
                                adWorth[level1][iL2] = dMean + 0.0001;
                                adWorth[level2][iL2] = dMean - 0.0001;
                                bEnforceThis = true;
                                bOneEnforced = bOneEnforced || bDoConstrain;
                            }
                        }

                        if (!bEnforceThis)
                        {
                            break;
                        }
                    }

                    if (iTry == MaxTries)
                    {
                        throw new Exception("Could not satisfy constraints.  Try using fewer constraints.");
                    }

                    // Splits the table back into parts. Each row mean becomes att's main effect,
                    // each column mean becomes iAtt's, and the remainder becomes the interaction,
                    // so every cell total is reproduced exactly. Example: att main [-0.1, 0.1],
                    // iAtt main [0, 0], zero interactions and level 0 > level 1 give cells 0.0001
                    // and -0.0001 in each column, so att becomes [0.0001, -0.0001] with zero
                    // interactions.
                    for (var iL = 0; iL < _levelCounts[att]; iL++)
                    {
                        var dSum = 0.0;
                        for (var iL2 = 0; iL2 < _levelCounts[iAtt]; iL2++)
                        {
                            dSum += adWorth[iL][iL2];
                        }
                        _drawPartWorths[att][iL] = dSum / _levelCounts[iAtt];
                    }

                    for (var iL2 = 0; iL2 < _levelCounts[iAtt]; iL2++)
                    {
                        var dSum = 0.0;
                        for (var iL = 0; iL < _levelCounts[att]; iL++)
                        {
                            dSum += adWorth[iL][iL2];
                        }
                        // Changing iAtt's main effects here also shifts the totals of iAtt's other
                        // interactions, which later passes of Constrain see.
                        _drawPartWorths[iAtt][iL2] = dSum / _levelCounts[att];
                    }

                    for (var iL = 0; iL < _levelCounts[att]; iL++)
                    {
                        for (var iL2 = 0; iL2 < _levelCounts[iAtt]; iL2++)
                        {
                            var dVal = adWorth[iL][iL2] - _drawPartWorths[att][iL] - _drawPartWorths[iAtt][iL2];
                            SetEffect(att, iL, iAtt, iL2, dVal);
                        }
                    }
                }
                else
                {
                    // A partner that is not categorical has no level grid to balance, so att's own
                    // main effects are tied directly.
                    if (_drawPartWorths[att][level1] < _drawPartWorths[att][level2])
                    {
                        var dMean = (_drawPartWorths[att][level1] + _drawPartWorths[att][level2]) / 2.0;
                        _drawPartWorths[att][level1] = dMean + 0.0001;
                        _drawPartWorths[att][level2] = dMean - 0.0001;
                        bOneEnforced = bOneEnforced || bDoConstrain;
                    }
                }
            }
        }

        /// <summary>
        /// Applies att's sign constraint to its combined coefficient at each level of every
        /// categorical partner, then splits the result back into main coefficient and interaction
        /// terms. Like the level helper, it sets the caller's flag on any change.
        /// </summary>
        private void ConstrainLinearWithInteraction(int att, CbcConstraintComparator comparator, ref bool bOneEnforced)
        {
            const bool bDoConstrain = true;
            for (var jAtt = 0; jAtt < _attributeCount; jAtt++)
            {
                if (jAtt == att)
                {
                    continue;
                }

                if (_effects[att][jAtt] == 0)
                {
                    continue;
                }

                if (_effects[jAtt][jAtt] > 0)
                {
                    // Combined coefficient of att at each partner level: its own coefficient plus
                    // the interaction term for that level. The partner's main effects are not part
                    // of it.
                    var adWorth = new double[_levelCounts[jAtt]];
                    for (var iL2 = 0; iL2 < _levelCounts[jAtt]; iL2++)
                    {
                        adWorth[iL2] = GetEffect(att, 0, jAtt, iL2);
                        adWorth[iL2] += _drawPartWorths[att][0];
                    }

                    int iTry;
                    // Clamping to zero satisfies the comparator, so a second pass finds nothing to
                    // change.
                    for (iTry = 0; iTry < MaxTries; iTry++)
                    {
                        var bEnforceThis = false;
                        for (var iL2 = 0; iL2 < _levelCounts[jAtt]; iL2++)
                        {
                            if (comparator == CbcConstraintComparator.GreaterThan && adWorth[iL2] < 0)
                            {
                                adWorth[iL2] = 0;
                                bOneEnforced = bOneEnforced || bDoConstrain;
                                bEnforceThis = true;
                            }
                            else if (comparator == CbcConstraintComparator.LessThan && adWorth[iL2] > 0)
                            {
                                adWorth[iL2] = 0;
                                bOneEnforced = bOneEnforced || bDoConstrain;
                                bEnforceThis = true;
                            }
                        }

                        if (!bEnforceThis)
                        {
                            break;
                        }
                    }

                    if (iTry == MaxTries)
                    {
                        throw new Exception("Could not satisfy constraints.  Try using fewer constraints.");
                    }

                    // The mean of the clamped values becomes att's coefficient and each deviation
                    // from it becomes the interaction term, so coefficient plus interaction equals
                    // the clamped value at every level. Example: coefficient -0.2 with
                    // interactions [0.3, -0.3] under GreaterThan gives [0.1, -0.5], clamped to
                    // [0.1, 0], so the coefficient becomes 0.05 and the interactions [0.05,
                    // -0.05].
                    var dMean = 0.0;
                    for (var iL2 = 0; iL2 < _levelCounts[jAtt]; iL2++)
                    {
                        dMean += adWorth[iL2];
                    }

                    dMean /= _levelCounts[jAtt];
                    _drawPartWorths[att][0] = dMean;
                    for (var iL2 = 0; iL2 < _levelCounts[jAtt]; iL2++)
                    {
                        SetEffect(att, 0, jAtt, iL2, adWorth[iL2] - dMean);
                    }
                }
                else
                {
                    // A partner that is not categorical leaves the interaction alone, and only
                    // att's own coefficient is clamped.
                    if (comparator == CbcConstraintComparator.GreaterThan && _drawPartWorths[att][0] < 0)
                    {
                        _drawPartWorths[att][0] = 0;
                        bOneEnforced = bOneEnforced || bDoConstrain;
                    }
                    else if (comparator == CbcConstraintComparator.LessThan && _drawPartWorths[att][0] > 0)
                    {
                        _drawPartWorths[att][0] = 0;
                        bOneEnforced = bOneEnforced || bDoConstrain;
                    }
                }
            }
        }

        /// <summary>
        /// Finds a term in the flat interaction row. The pair is ordered so the lower attribute
        /// comes first, its level with it. The first loop skips every block of a lower attribute
        /// with a higher partner. The second loop skips the lower attribute's blocks with partners
        /// that fall between the two. The offset logic must stay identical to SetEffect.
        /// </summary>
        private double GetEffect(int iAtt1, int iLev1, int iAtt2, int iLev2)
        {
            // Ordering the pair makes the lookup independent of argument order; each level is
            // swapped along with its attribute.
            if (iAtt1 > iAtt2)
            {
                var iTemp = iAtt1;
                iAtt1 = iAtt2;
                iAtt2 = iTemp;
                iTemp = iLev1;
                iLev1 = iLev2;
                iLev2 = iTemp;
            }

            double dVal;
            // iLoc becomes the start of the (iAtt1, iAtt2) block. Example: attribute 0 is
            // categorical with 3 levels, attribute 1 categorical with 2, attribute 2 linear, and
            // all three pairs interact. The blocks are (0,1) at 0-5, (0,2) at 6-8 and (1,2) at
            // 9-10, so the pair (1, 2) starts at 3*2 + 3*1 = 9.
            var iLoc = 0;
            for (var j = 0; j < iAtt1; j++)
            {
                var iNumItemLevels = 1;
                if (_effects[j][j] == 1)
                {
                    iNumItemLevels = _levelCounts[j];
                }

                for (var k = j + 1; k < _attributeCount; k++)
                {
                    if (j == k)
                    {
                        continue;
                    }

                    if (_effects[j][k] == 0)
                    {
                        continue;
                    }

                    // A partner's size is its level count when categorical, 1 when
                    // single-coefficient, and nothing for other codings.
                    if (_effects[k][k] == 1)
                    {
                        iLoc += iNumItemLevels * _levelCounts[k];
                    }
                    else if (_effects[k][k] < 0)
                    {
                        iLoc += iNumItemLevels;
                    }
                }
            }

            // Only partners of iAtt1 that lie between the two attributes are skipped here;
            // partners beyond iAtt2 come after this block.
            for (var j = iAtt1 + 1; j < iAtt2; j++)
            {
                if (_effects[iAtt1][j] != 1)
                {
                    continue;
                }

                if (_effects[iAtt1][iAtt1] > 0 && _effects[j][j] > 0)
                {
                    iLoc += _levelCounts[iAtt1] * _levelCounts[j];
                }
                else if (_effects[iAtt1][iAtt1] > 0 && _effects[j][j] < 0)
                {
                    iLoc += _levelCounts[iAtt1];
                }
                else if (_effects[iAtt1][iAtt1] < 0 && _effects[j][j] > 0)
                {
                    iLoc += _levelCounts[j];
                }
                else
                {
                    iLoc++;
                }
            }

            // When the lower attribute has a single coefficient, the block is indexed by iLev2.
            // When the higher one does, the block is indexed by iLev1. Two categorical attributes
            // use row-major order with iLev1 as the row. Example: attribute 0 level 2 paired with
            // attribute 2 starts at 6 and reads slot 6 + 2 = 8.
            if (_effects[iAtt1][iAtt1] < 0)
            {
                dVal = _drawPartWorths[_attributeCount][iLoc + iLev2];
            }
            else if (_effects[iAtt2][iAtt2] < 0)
            {
                dVal = _drawPartWorths[_attributeCount][iLoc + iLev1];
            }
            else
            {
                dVal = _drawPartWorths[_attributeCount][iLoc + iLev1 * _levelCounts[iAtt2] + iLev2];
            }

            return dVal;
        }

        /// <summary>
        /// Writes a value to the same slot that GetEffect reads for the same arguments, and the
        /// pair may be given in either order. Any change to the offset rules must be made in both
        /// methods.
        /// </summary>
        private void SetEffect(int iAtt1, int iLev1, int iAtt2, int iLev2, double dVal)
        {
            if (iAtt1 > iAtt2)
            {
                var iTemp = iAtt1;
                iAtt1 = iAtt2;
                iAtt2 = iTemp;
                iTemp = iLev1;
                iLev1 = iLev2;
                iLev2 = iTemp;
            }

            var iLoc = 0;
            for (var j = 0; j < iAtt1; j++)
            {
                var iNumItemLevels = 1;
                if (_effects[j][j] == 1)
                {
                    iNumItemLevels = _levelCounts[j];
                }

                for (var k = j + 1; k < _attributeCount; k++)
                {
                    if (j == k)
                    {
                        continue;
                    }

                    if (_effects[j][k] == 0)
                    {
                        continue;
                    }

                    if (_effects[k][k] == 1)
                    {
                        iLoc += iNumItemLevels * _levelCounts[k];
                    }
                    else if (_effects[k][k] < 0)
                    {
                        iLoc += iNumItemLevels;
                    }
                }
            }

            for (var j = iAtt1 + 1; j < iAtt2; j++)
            {
                if (_effects[iAtt1][j] != 1)
                {
                    continue;
                }

                if (_effects[iAtt1][iAtt1] > 0 && _effects[j][j] > 0)
                {
                    iLoc += _levelCounts[iAtt1] * _levelCounts[j];
                }
                else if (_effects[iAtt1][iAtt1] > 0 && _effects[j][j] < 0)
                {
                    iLoc += _levelCounts[iAtt1];
                }
                else if (_effects[iAtt1][iAtt1] < 0 && _effects[j][j] > 0)
                {
                    iLoc += _levelCounts[j];
                }
                else
                {
                    iLoc++;
                }
            }

            // Uses the same three block shapes as GetEffect, returning right after each write.
            if (_effects[iAtt1][iAtt1] < 0)
            {
                _drawPartWorths[_attributeCount][iLoc + iLev2] = dVal;
                return;
            }

            if (_effects[iAtt2][iAtt2] < 0)
            {
                _drawPartWorths[_attributeCount][iLoc + iLev1] = dVal;
                return;
            }

            _drawPartWorths[_attributeCount][iLoc + iLev1 * _levelCounts[iAtt2] + iLev2] = dVal;
        }
    }
}
