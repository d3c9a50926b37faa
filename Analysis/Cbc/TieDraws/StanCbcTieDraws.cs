/*
 * Enforces order and sign constraints on each respondent's posterior utility draws, then writes
 * per-respondent averages of the adjusted draws to a utility file and a CSV file. RunAsync first
 * builds the layout tables in InitializeMembers, then, for each respondent and draw, unpacks the
 * expanded utility row into _drawPartWorths. For each draw it runs CountViolations on the raw
 * values and then Constrain, which rewrites the values in place until no constraint fails.
 * Interaction terms are read and written through GetEffect and SetEffect, which share one
 * block-offset scheme. All working state sits in instance fields that each run re-creates, so
 * concurrent runs on one instance would clash.
 */
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Data.VariableCoding.Abstractions;
using BRASATEC.Files.Writers.Conjoint.LegacyHbu;
using BRASATEC.Files.Writers.Csv;
using BRASATEC.Analysis.Cbc.Constraints;
using BRASATEC.Analysis.Utilities.Abstractions;
using BRASATEC.Extensions.Core;
using BRASATEC.Shared.OperationResult;
using BRASATEC.Shared.Progress.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Core.Extensions;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using BRASATEC.Analysis.Conjoint.Core;

namespace BRASATEC.Analysis.Cbc.TieDraws;

public class StanCbcTieDraws
{
	/// <summary>
	/// Caps the number of repair passes in Constrain and in the inner column loops of the
	/// interaction helpers; reaching the cap throws, and RunAsync turns that into a Failed result.
	/// </summary>
	private const int MaxTries = 10000;

	#region Constructor

	private readonly IAttributeModel _attributeModel;
	private readonly bool _hasNoneUtility;
	private readonly IList<CbcConstraint> _constraints;

	public StanCbcTieDraws(IAttributeModel attributeModel, bool hasNoneUtility, IList<CbcConstraint> constraints)
	{
		_attributeModel = attributeModel;
		_hasNoneUtility = hasNoneUtility;
		// A null list becomes empty, so the constraint loops and the violation summary are skipped
		// and draws are only averaged.
		_constraints = constraints ?? new List<CbcConstraint>();
	}
	#endregion

	#region RunAsync

	public async Task<OperationResult<string>> RunAsync(
		IUtilityDrawsProvider draws,
		string strHbuOut,
		string strCsvOut,
		CultureInfo locale,
		IProgress<ProgressUpdate> progress,
		CancellationToken cancellationToken)
	{
		LegacyUtilityFileWriter newhbu = null;
		CsvFileWriter newcsv = null;
		string strResults = string.Empty;

		try
		{
			//
			// Basic info: attributes, levels, memory allocation
			//
			InitializeMembers(_attributeModel);

			//
			// Open input and output files; write file heading
			//
			strResults = "Enforcing constraints by tying draws" +
						 "\n---------------------------------------------";

			int iDrawsPerResp = draws.DrawCount;
			strResults += string.Format("\n\nThere are {0} draws per respondent.", iDrawsPerResp);

			// validate the number of utilities
			int iFileUtilitiesNum = draws.UtilityCount;

			// The draw source must supply exactly as many utilities as effects coding of this
			// model yields; otherwise the later unpacking by running offset would misalign, so the
			// run fails here before any output file is opened.
			int iModelUtilitiesNum = _attributeModel.GetCodedParameterCount(VariableCodingMethod.EffectsCoding, hasExclusions: false, hasNoneUtility: _hasNoneUtility);
			if (iFileUtilitiesNum != iModelUtilitiesNum)
				throw new Exception(string.Format(
					"The draw file contains {0} utilities, but the attribute settings would result in {1} expected utiliites.  Please check your attribute settings and try again.",
					iFileUtilitiesNum,
					iModelUtilitiesNum));

			// The writers are created only after validation, so an early failure leaves both null
			// and the finally block's null-conditional Close does nothing.
			newhbu = new LegacyUtilityFileWriter(strHbuOut);
			newhbu.WriteHeader(_attributeModel, _hasNoneUtility);

			newcsv = new CsvFileWriter(strCsvOut, locale);
            List<string> header = new List<string>();
            header.AddRange(new[] { "Respondent", "Fit Statistic (RLH)" });
            header.AddRange(EffectsCodingHelpers.GetExpandedVariableLabels(_attributeModel, _hasNoneUtility, bIncludeIndices: false));
			newcsv.WriteRecord(header);

			strResults += "\nTiedraws HBU file: " + strHbuOut;
			strResults += "\nTiedraws CSV file: " + strCsvOut;

			// One counter per constraint, accumulated over every respondent and draw and read only
			// by the summary at the end.
			_violations = new int[_constraints.Count];

			//
			// Aggregate across post draws
			//
			//   Allocate part worth matrix
			//
			_drawPartWorths = new double[_attributeCount + 1][];
			// Has the same jagged shape as _drawPartWorths, with one slot per attribute plus a
			// final slot for all interaction terms, so the two can be summed element by element.
			double[][] aadPartWorthSum = new double[_attributeCount + 1][];
			for (int iAtt = 0; iAtt < _attributeCount; iAtt++)
			{
				// Diagonal of _effects: >0 effects coded (one value per level), <0 ramp/step/price (one
				// value), 0 no stored main effect.
				if (_effects[iAtt][iAtt] > 0)
				{
					_drawPartWorths[iAtt] = new double[_levelCounts[iAtt]];
					aadPartWorthSum[iAtt] = new double[_levelCounts[iAtt]];
				}
				else if (_effects[iAtt][iAtt] < 0)
				{
					_drawPartWorths[iAtt] = new double[1];
					aadPartWorthSum[iAtt] = new double[1];
				}
				else
				{
					_drawPartWorths[iAtt] = Array.Empty<double>();
					aadPartWorthSum[iAtt] = Array.Empty<double>();
				}
			}
			// The extra row at index _attributeCount holds every interaction term in the block
			// order that GetEffect and SetEffect compute.
			_drawPartWorths[_attributeCount] = new double[_totalInteractionTerms];
			aadPartWorthSum[_attributeCount] = new double[_totalInteractionTerms];

			//
			// Respondent Loop
			//
			int respondentsCompleted = 0;
			// Materialized as an array so its Length can serve as the progress denominator.
			var respIds = (await draws.GetRespondentIdsAsync(cancellationToken).ConfigureAwait(false)).AsArray();

			foreach (var id in respIds)
			{
				// Sums are per respondent; _drawPartWorths holds only the current draw
				// and is overwritten each draw.
				aadPartWorthSum.InitializeZero();

				// Defaults to the 1-based position in the loop and is replaced when a draw record
				// carries a positive integer ID; the last draw's ID wins.
				int iRespNum = respondentsCompleted + 1;
				double dNoneUtil = 0.0, dNoneUtilSum = 0.0, dRLH = 0.0;

				//
				// Aggregate across post draws
				//
				for (int iDraw = 0; iDraw < iDrawsPerResp; iDraw++)
				{
					var record = await draws.GetDrawAsync(id, iDraw, cancellationToken).ConfigureAwait(false);

					// A non-numeric record ID leaves the positional number in place.
					if (record.ID.IsPositiveInteger())
					{
						iRespNum = Convert.ToInt32(record.ID);
					}

					// The expanded row is consumed strictly in order: main effects per attribute
					// (one value per level for categorical, one for ramp/step/price, none for
					// others), then all interaction terms, then the none utility if present.
					var row = EffectsCodingHelpers.Expand(record.Utilities, _attributeModel, _hasNoneUtility);
					// Only the last draw's fit value survives, and it is the value written for the
					// respondent.
					dRLH = record.Fit;

					int iLoc = 0;
					for (int iAtt = 0; iAtt < _attributeCount; iAtt++)
					{
						if (_effects[iAtt][iAtt] > 0)
						{
							for (int iLevel = 0; iLevel < _levelCounts[iAtt]; iLevel++)
							{
								_drawPartWorths[iAtt][iLevel] = row[iLoc++];
							}
						}
						else if (_effects[iAtt][iAtt] < 0)
						{
							_drawPartWorths[iAtt][0] = row[iLoc++];
						}
					}
					for (int i = 0; i < _totalInteractionTerms; i++)
					{
						_drawPartWorths[_attributeCount][i] = row[iLoc++];
					}
					if (_hasNoneUtility)
					{
						dNoneUtil = row[iLoc++];
					}

					//
					// Count and/or resolve constraint violations
					//
					CountViolations();
					// Violations were counted just before this call on the unadjusted draw, so the
					// summary reports how often raw draws broke each constraint rather than what
					// remains after repair.
					Constrain();

					//
					// Aggregate across post draws
					//
					for (int iAtt = 0; iAtt < _attributeCount; iAtt++)
					{
						if (_effects[iAtt][iAtt] > 0)
						{
							for (int iLevel = 0; iLevel < _levelCounts[iAtt]; iLevel++)
							{
								aadPartWorthSum[iAtt][iLevel] += _drawPartWorths[iAtt][iLevel];
							}
						}
						else if (_effects[iAtt][iAtt] < 0)
						{
							aadPartWorthSum[iAtt][0] += _drawPartWorths[iAtt][0];
						}
					}
					for (int i = 0; i < _totalInteractionTerms; i++)
					{
						aadPartWorthSum[_attributeCount][i] += _drawPartWorths[_attributeCount][i];
					}
					if (_hasNoneUtility)
					{
						dNoneUtilSum += dNoneUtil;
					}
				}

				//
				// Splay average across effect coded columns
				//
				var results = new List<double>();
				for (int iAtt = 0; iAtt < _attributeCount; iAtt++)
				{
					if (_effects[iAtt][iAtt] > 0)
					{
						for (int iLevel = 0; iLevel < _levelCounts[iAtt]; iLevel++)
						{
							// Each sum is divided by the draw count as a double, so a zero draw
							// count yields NaN or infinity rather than an exception.
							results.Add(aadPartWorthSum[iAtt][iLevel] / iDrawsPerResp);
						}
					}
					else if (_effects[iAtt][iAtt] < 0)
					{
						results.Add(aadPartWorthSum[iAtt][0] / iDrawsPerResp);
					}
				}
				for (int i = 0; i < _totalInteractionTerms; i++)
				{
					results.Add(aadPartWorthSum[_attributeCount][i] / iDrawsPerResp);
				}
				if (_hasNoneUtility)
				{
					results.Add(dNoneUtilSum / iDrawsPerResp);
				}

				//
				// Write averaged draws to .hbu file
				//
				newhbu.WriteRespondent(iRespNum, dRLH, _hasNoneUtility, results.ToArray());

                //
                // Write averaged draws to .csv file
                //
                List<object> items = new List<object>();
                items.AddRange(new object[] { iRespNum, dRLH });
                foreach (var d in results)
                {
					items.Add(d);
                }
				newcsv.WriteRecord(items);

				// progress
				respondentsCompleted += 1;
				// The reported fraction is completed respondents over all IDs, for example 3 of 12
				// gives 0.25.
				progress?.Report(new ProgressUpdate(Convert.ToDouble(respondentsCompleted) / respIds.Length, string.Format("Processing respondent {0}...", iRespNum), null));

				// cancellation
				cancellationToken.ThrowIfCancellationRequested();
			}

			//
			// Finish the output; write summary of violations
			//
			strResults += string.Format("\n\nThere were {0} respondents processed.", respondentsCompleted);
			if (_constraints.Count > 0)
			{
				strResults += string.Format("\n\nConstraint\t\tViolations Fixed (%)" +
								"\n-----------------------------------------------------");
				int iTotViolations = 0;
				for (int i = 0; i < _constraints.Count; i++)
				{
					iTotViolations += _violations[i];

					// Shows the share of raw draws that broke this constraint, for example 40
					// violations over 10 respondents and 20 draws gives 40/10/20*100 = 20.0.
					double dPct = _violations[i] / Convert.ToDouble(respondentsCompleted) / iDrawsPerResp * 100.0;
					switch (_constraints[i].Type)
					{
						case CbcConstraintType.Level:
							var levelConstraint = (CbcLevelConstraint)_constraints[i];
							strResults += string.Format("\n{0}, {1} > {2}\t\t{3,10:F1}", levelConstraint.Attribute, levelConstraint.Level1, levelConstraint.Level2, dPct);
							break;
						case CbcConstraintType.LinearZero:
							var linearZeroConstraint = (CbcLinearZeroConstraint)_constraints[i];
							strResults += string.Format("\n{0} {1} zero\t\t{2,10:F1}", linearZeroConstraint.Attribute, (linearZeroConstraint.Comparator == CbcConstraintComparator.GreaterThan ? ">" : "<"), dPct);
							break;
						case CbcConstraintType.TwoLinears:
							var twoLinearsConstraint = (CbcTwoLinearsConstraint)_constraints[i];
							strResults += string.Format("\n{0} {1} {2}\t\t{3,10:F1}", twoLinearsConstraint.Attribute1, (twoLinearsConstraint.Comparator == CbcConstraintComparator.GreaterThan ? ">" : "<"), twoLinearsConstraint.Attribute2, dPct);
							break;
						// Any constraint type without a case here makes the whole run fail, even
						// though every draw was already written.
						default:
							throw new Exception("Unknown constraint type");
					}
				}
				double dAverTot = 0.0;
				// Guards the integer product against zero, which occurs when no respondent was
				// processed or there are no draws.
				if ((_constraints.Count * respondentsCompleted * iDrawsPerResp) > 0)
				{
					dAverTot = 100.0 * iTotViolations / (_constraints.Count * respondentsCompleted * iDrawsPerResp);
				}
				double dAverRep = 0.0;
				if ((respondentsCompleted > 0) && (iDrawsPerResp > 0))
				{
					// Gives the mean number of constraint violations per draw over all
					// constraints, for example 60 violations, 10 respondents and 3 draws give
					// 2.00.
					dAverRep = Convert.ToDouble(iTotViolations) / respondentsCompleted / iDrawsPerResp;
				}

				strResults += string.Format("\n\nAverage Percent  = {0,7:F2}" +
								"\nAverage per Draw = {1,7:F2}", dAverTot, dAverRep);
			}

		}
		catch (OperationCanceledException) // specifically when the cancelationToken passed in to this method is passed along to a source method that can signal cancelation or the cancellationToken.ThrowIfCancelationRequested() method is called
		{
			// Returns the text built so far with a Canceled status, so the caller still sees the
			// heading and file names.
			strResults += "\n**Canceled";
			return new OperationResult<string>(OperationResultStatus.Canceled, null, strResults);
		}
		catch (Exception e)
		{
			// Any other exception discards the accumulated text and reports only the message.
			return new OperationResult<string>(OperationResultStatus.Failed, e.Message, null);
		}
		finally
		{
			// close files
			newhbu?.Close();
			newcsv?.Close();
		}

		return new OperationResult<string>(OperationResultStatus.Success, null, strResults);
	}
	#endregion


	#region InitializeMembers

	//
	// Initialize arrays of counts of attributes and levels
	//
	private void InitializeMembers(IAttributeModel model)
	{
		// Fills _levelCounts, _effects, _attHasInteraction and _totalInteractionTerms, which every
		// later method reads, so this must run before any draw is processed.
		_attributeCount = model.Count;

		_levelCounts = new int[_attributeCount];
		AttributeCodingMethod[] attributeCodingMethods = new AttributeCodingMethod[_attributeCount];
		for (int att = 0; att < _attributeCount; att++)
		{
			attributeCodingMethods[att] = model.AttributeCodingMethods[att];
			_levelCounts[att] = model[att].Count;
		}

		//
		// Allocate effect measures arrays
		//
		_effects = MatrixExtensions.AllocateMatrix<int>(_attributeCount);

		//
		// Do main factor settings
		//
		for (int att1 = 0; att1 < _attributeCount; att1++)
		{
			// The diagonal of _effects encodes how an attribute is stored: 1 for one value per
			// level, -1 for a single ramp, step or price value, and 0 (any method without a case
			// here) for no stored main effect.
			switch (attributeCodingMethods[att1])
			{
				case AttributeCodingMethod.DotsumSensitivity:
				case AttributeCodingMethod.Ranking:
					// nothing to do
					break;
				case AttributeCodingMethod.CategoricalCoding:
					_effects[att1][att1] = 1;
					break;
				case AttributeCodingMethod.PriceSensitivity:
				case AttributeCodingMethod.LinearFunction:
				case AttributeCodingMethod.StepFunction:
					_effects[att1][att1] = -1;
					break;
			}
		}

		//
		// Do interactions
		//
		_attHasInteraction = new bool[_attributeCount];
		_totalInteractionTerms = 0;

		for (int i = 0; i < model.Interactions.Count; i++)
		{
			var inter = model.Interactions[i];
			var att1 = inter.Attribute1;
			var att2 = inter.Attribute2;

			// Off-diagonal entries are set symmetrically, so a pair can be looked up from either
			// attribute.
			_effects[att1][att2] = 1;
			_effects[att2][att1] = 1;
			_attHasInteraction[att1] = true;
			_attHasInteraction[att2] = true;

			// An interaction block has one term per level for each categorical side and one term
			// for any other side; for example, a 3-level categorical attribute with a linear one
			// adds 3*1 = 3 terms, and two 3- and 2-level categorical attributes add 6.
			int Count1 = 1;
			if (_effects[att1][att1] == 1)
				Count1 = _levelCounts[att1];
			int Count2 = 1;
			if (_effects[att2][att2] == 1)
				Count2 = _levelCounts[att2];

			_totalInteractionTerms += (Count1 * Count2);
		}
	}
	#endregion


	#region CountViolations

	//
	// Count violations.
	//
	private void CountViolations()
	{
		// Only compares values and increments counters without changing any draw; attribute and
		// level numbers in constraints are 1-based and are shifted to 0-based indices here.
		for (int i = 0; i < _constraints.Count; i++)
		{
			switch (_constraints[i].Type)
			{
				case CbcConstraintType.Level:
					var levelConstraint = (CbcLevelConstraint)_constraints[i];
					var iAtt1 = levelConstraint.Attribute - 1;
					var iLevel1 = levelConstraint.Level1 - 1;
					var iLevel2 = levelConstraint.Level2 - 1;

					if (_drawPartWorths[iAtt1][iLevel1] < _drawPartWorths[iAtt1][iLevel2])
						_violations[i]++;
					break;
				case CbcConstraintType.LinearZero:
					var linearZeroConstraint = (CbcLinearZeroConstraint)_constraints[i];
					var iAtt = linearZeroConstraint.Attribute - 1;

					if ((linearZeroConstraint.Comparator == CbcConstraintComparator.GreaterThan) && (_drawPartWorths[iAtt][0] < 0.0))
						_violations[i]++;
					else if ((linearZeroConstraint.Comparator == CbcConstraintComparator.LessThan) && (_drawPartWorths[iAtt][0] > 0.0))
						_violations[i]++;
					break;
				case CbcConstraintType.TwoLinears:
					var twoLinearsConstraint = (CbcTwoLinearsConstraint)_constraints[i];
					var iAttA = twoLinearsConstraint.Attribute1 - 1;
					var iAttB = twoLinearsConstraint.Attribute2 - 1;

					if ((twoLinearsConstraint.Comparator == CbcConstraintComparator.GreaterThan) && (_drawPartWorths[iAttA][0] < _drawPartWorths[iAttB][0]))
						_violations[i]++;
					else if ((twoLinearsConstraint.Comparator == CbcConstraintComparator.LessThan) && (_drawPartWorths[iAttA][0] > _drawPartWorths[iAttB][0]))
						_violations[i]++;
					break;
			}
		}
	}
	#endregion

	#region Constrain

	//
	// Resolve constraints
	//
	private void Constrain()
	{
		// Always true, so each repair below sets bChangeMade and forces another full pass.
		bool bOneEnforced = true;   // Debug only
		int constraintCount = _constraints.Count;
		const double Epsilon = 0.0001;

		int iter = 0;
		// A repair for one constraint can break another that shares a level or attribute, so
		// passes repeat until one pass changes nothing.
		for (; iter < MaxTries; iter++)
		{
			bool bChangeMade = false;
            for (int i = 0; i < constraintCount; i++)
			{
				switch (_constraints[i].Type)
				{
					case CbcConstraintType.Level:
						var levelConstraint = (CbcLevelConstraint)_constraints[i];
						var iAtt1 = levelConstraint.Attribute - 1;
						var iLevel1 = levelConstraint.Level1 - 1;
						var iLevel2 = levelConstraint.Level2 - 1;

						// Level constraints apply only to categorically stored attributes; the
						// break leaves the switch and moves on to the next constraint.
						if (_effects[iAtt1][iAtt1] <= 0)
						{
							break;
						}

						if (_drawPartWorths[iAtt1][iLevel1] < _drawPartWorths[iAtt1][iLevel2])
						{
							if (_attHasInteraction[iAtt1])
							{
								ConstrainLevelsWithInteraction(iAtt1, iLevel1, iLevel2, ref bChangeMade);
							}
							else
							{
								// Replaces both values with their mean plus and minus Epsilon,
								// keeping their sum; for example, 0.2 and 0.5 become 0.3501 and
								// 0.3499.
								double dAver = (_drawPartWorths[iAtt1][iLevel1] + _drawPartWorths[iAtt1][iLevel2]) / 2.0;

								_drawPartWorths[iAtt1][iLevel1] = dAver + Epsilon;
								_drawPartWorths[iAtt1][iLevel2] = dAver - Epsilon;

								bChangeMade |= bOneEnforced;
							}
						}
						break;
					case CbcConstraintType.LinearZero:
						var linearZeroConstraint = (CbcLinearZeroConstraint)_constraints[i];
						var iAtt = linearZeroConstraint.Attribute - 1;

						// Linear-to-zero constraints apply only to single-value ramp, step or
						// price attributes; continue moves to the next constraint just as break
						// does in the other cases.
						if (_effects[iAtt][iAtt] >= 0)
						{
							continue;
						}

						if ((linearZeroConstraint.Comparator == CbcConstraintComparator.GreaterThan) &&
							(_drawPartWorths[iAtt][0] < 0.0))
						{
							if (_attHasInteraction[iAtt])
							{
								ConstrainLinearWithInteraction(iAtt, linearZeroConstraint.Comparator, ref bChangeMade);
							}
							else
							{
								// Clamping to zero is the smallest change that satisfies the sign
								// rule.
								_drawPartWorths[iAtt][0] = 0.0;
								bChangeMade |= bOneEnforced;
							}
						}
						else if ((linearZeroConstraint.Comparator == CbcConstraintComparator.LessThan) && (_drawPartWorths[iAtt][0] > 0.0))
						{
							if (_attHasInteraction[iAtt])
							{
								ConstrainLinearWithInteraction(iAtt, linearZeroConstraint.Comparator, ref bChangeMade);
							}
							else
							{
								_drawPartWorths[iAtt][0] = 0.0;
								bChangeMade |= bOneEnforced;
							}
						}
						break;
					case CbcConstraintType.TwoLinears:
						var twoLinearsConstraint = (CbcTwoLinearsConstraint)_constraints[i];
						var iAtt2a = twoLinearsConstraint.Attribute1 - 1;
						var iAtt2b = twoLinearsConstraint.Attribute2 - 1;

						// Both attributes must be single-value types; otherwise the constraint is
						// skipped without being repaired.
						if ((_effects[iAtt2a][iAtt2a] < 0) && (_effects[iAtt2b][iAtt2b] < 0))
						{
							if ((twoLinearsConstraint.Comparator == CbcConstraintComparator.GreaterThan) && (_drawPartWorths[iAtt2a][0] < _drawPartWorths[iAtt2b][0]))
							{
								double dAver = (_drawPartWorths[iAtt2a][0] + _drawPartWorths[iAtt2b][0]) / 2.0;
								_drawPartWorths[iAtt2a][0] = dAver + Epsilon;
								_drawPartWorths[iAtt2b][0] = dAver - Epsilon;

								bChangeMade |= bOneEnforced;
							}
							else if ((twoLinearsConstraint.Comparator == CbcConstraintComparator.LessThan) && (_drawPartWorths[iAtt2b][0] < _drawPartWorths[iAtt2a][0]))
							{
								double dAver = (_drawPartWorths[iAtt2a][0] + _drawPartWorths[iAtt2b][0]) / 2.0;
								// For LessThan the first attribute gets the lower value, so the
								// result is a below b by 2*Epsilon with the pair's sum unchanged.
								_drawPartWorths[iAtt2a][0] = dAver - Epsilon;
								_drawPartWorths[iAtt2b][0] = dAver + Epsilon;

								bChangeMade |= bOneEnforced;
							}
						}
						break;
				}
			}

			//
			// If a change was made, evaluate all constraints again
			//
			if (!bChangeMade)
			{
				break;
			}
		}
		// The counter reaches MaxTries only when every pass made a change, meaning no clean pass
		// was found.
		if (iter == MaxTries)
		{
			throw new Exception("Could not satisfy constraints.  Try using fewer constraints.");
		}
	}
	#endregion


	#region ConstrainLevelsWithInteraction

	//
	// Level constraint for a factor, in the presence of other factor/interactions
	//
	private void ConstrainLevelsWithInteraction(int att, int level1, int level2, ref bool bOneEnforced)
	{
		// Always true, so the ref flag is set on every repair; the flag is the caller's
		// bChangeMade.
		bool bDebug = true;

		for (int iAtt = 0; iAtt < _attributeCount; iAtt++)
		{
			// Visits every attribute that interacts with att; a categorical partner is handled by
			// the cell table and any other partner by repairing att's main effects directly.
			if ((iAtt != att) && (_effects[att][iAtt] != 0))
			{
				if (_effects[iAtt][iAtt] > 0)
				{
					//  Interaction of two factors
					var partWorth = new double[_levelCounts[att]][];
					for (int iL = 0; iL < _levelCounts[att]; iL++)
					{
						partWorth[iL] = new double[_levelCounts[iAtt]];

						for (int iL2 = 0; iL2 < _levelCounts[iAtt]; iL2++)
						{
							partWorth[iL][iL2] = GetEffect(att, iL, iAtt, iL2);
							partWorth[iL][iL2] = partWorth[iL][iL2] + _drawPartWorths[att][iL];
							partWorth[iL][iL2] = partWorth[iL][iL2] + _drawPartWorths[iAtt][iL2];
						}
					}

					//
					//  Looking at each factor in turn, calculate the mean
					//  effects for each interaction level.
					//
					int iter = 0;
					for (; iter < MaxTries; iter++)
					{
						bool bEverChanged = false;
						for (int iL2 = 0; iL2 < _levelCounts[iAtt]; iL2++)
						{
							// Each partner level is a column, and in every column level1 must not
							// fall below level2; the averaging keeps the column sum.
							if (partWorth[level1][iL2] < partWorth[level2][iL2])
							{
								double dAver = (partWorth[level1][iL2] + partWorth[level2][iL2]) / 2.0;

								partWorth[level1][iL2] = dAver + 0.0001;
								partWorth[level2][iL2] = dAver - 0.0001;

								bEverChanged = true;
								bOneEnforced |= bDebug;
							}
						}
						if (!bEverChanged)
						{
							break;
						}
					}
					if (iter == MaxTries)
					{
						throw new Exception("Could not satisfy constraints.  Try using fewer constraints.");
					}

					//  Update all part worths for this attributes and its interactors

					for (int iL = 0; iL < _levelCounts[att]; iL++)
					{
						double sum = 0.0;
						for (int iL2 = 0; iL2 < _levelCounts[iAtt]; iL2++)
						{
							sum += partWorth[iL][iL2];
						}
						// New main effects for att are row means of the repaired table and the
						// partner's are column means.
						_drawPartWorths[att][iL] = sum / _levelCounts[iAtt];
					}

					for (int iL2 = 0; iL2 < _levelCounts[iAtt]; iL2++)
					{
						double sum = 0.0;
						for (int iL = 0; iL < _levelCounts[att]; iL++)
						{
							sum += partWorth[iL][iL2];
						}
						_drawPartWorths[iAtt][iL2] = sum / _levelCounts[att];
					}

					//
					// Interaction term
					//
					for (int iL = 0; iL < _levelCounts[att]; iL++)
					{
						for (int iL2 = 0; iL2 < _levelCounts[iAtt]; iL2++)
						{
							// The interaction term becomes the residual, so main(att) +
							// main(partner) + interaction reproduces each repaired cell exactly.
							SetEffect(att, iL, iAtt, iL2, partWorth[iL][iL2] - _drawPartWorths[att][iL] - _drawPartWorths[iAtt][iL2]);
						}
					}
				}
				else
				{
					//
					//  Interaction of factor with a ramp function; enforce the constraint
					//  between the ramp function and the interacting attribute
					//
					if (_drawPartWorths[att][level1] < _drawPartWorths[att][level2])
					{
						// The same mean plus and minus 0.0001 repair as the no-interaction case,
						// applied only to att's main effects; interaction terms with a
						// non-categorical partner stay unchanged.
						double dAver = (_drawPartWorths[att][level1] + _drawPartWorths[att][level2]) / 2.0;

						_drawPartWorths[att][level1] = dAver + 0.0001;
						_drawPartWorths[att][level2] = dAver - 0.0001;

						bOneEnforced |= bDebug;
					}
				}
			}
		}
	}
	#endregion

	#region ConstrainLinearWithInteraction

	//
	// Linear constraint for a factor, in the presence of other factor/interactions
	//
	private void ConstrainLinearWithInteraction(int att, CbcConstraintComparator comparator, ref bool bOneEnforced)
	{
		bool bDebug = true;
		for (int jAtt = 0; jAtt < _attributeCount; jAtt++)
		{
			if ((jAtt != att) && (_effects[att][jAtt] != 0))
			{
				// For a categorical partner, the effective slope at each partner level is the main
				// value plus its interaction term, and each slope is clamped separately.
				if (_effects[jAtt][jAtt] > 0)
				{
					//  Interaction of a main effects factor with the ramp/step function
					var partWorthSum = new double[_levelCounts[jAtt]];
					for (int iL2 = 0; iL2 < _levelCounts[jAtt]; iL2++)
					{
						partWorthSum[iL2] = GetEffect(att, 0, jAtt, iL2);
						partWorthSum[iL2] = partWorthSum[iL2] + _drawPartWorths[att][0];
					}

					//
					//  Looking at each factor in turn, calculate the mean
					//  effects for each interaction level.
					//
					int iter = 0;
					for (; iter < MaxTries; iter++)
					{
						bool bEverChanged = false;
						for (int iL2 = 0; iL2 < _levelCounts[jAtt]; iL2++)
						{
							if ((comparator == CbcConstraintComparator.GreaterThan) && (partWorthSum[iL2] < 0.0))
							{
								// For example, main 0.1 with terms -0.4 and 0.2 gives slopes -0.3
								// and 0.3; GreaterThan clamps -0.3 to 0.
								partWorthSum[iL2] = 0.0;
								bEverChanged = true;
								bOneEnforced |= bDebug;
							}
							else if ((comparator == CbcConstraintComparator.LessThan) && (partWorthSum[iL2] > 0.0))
							{
								partWorthSum[iL2] = 0.0;

								bEverChanged = true;
								bOneEnforced |= bDebug;
							}
						}
						if (!bEverChanged)
						{
							break;
						}
					}
					if (iter == MaxTries)
					{
						throw new Exception("Could not satisfy constraints.  Try using fewer constraints.");
					}

					//  Update all part worths for this attributes and its interactors
					double dAverage = 0.0;
					for (int i = 0; i < _levelCounts[jAtt]; i++)
					{
						dAverage += partWorthSum[i];
					}
					dAverage = dAverage / _levelCounts[jAtt];
					// The main value becomes the mean slope, 0.15 in the example, and the terms
					// become deviations, -0.15 and 0.15, so main plus term still equals each
					// clamped slope.
					_drawPartWorths[att][0] = dAverage;

					for (int i = 0; i < _levelCounts[jAtt]; i++)
					{
						SetEffect(att, 0, jAtt, i, partWorthSum[i] - dAverage);
					}
				}
				else
				{
					//
					//  Interaction of ramp function with another factor; just enforce the
					//  constraint by itself
					//
					if ((comparator == CbcConstraintComparator.GreaterThan) && (_drawPartWorths[att][0] < 0.0))
					{
						// With a non-categorical partner only the main value is clamped, and the
						// interaction terms are left unchanged.
						_drawPartWorths[att][0] = 0.0;

						bOneEnforced |= bDebug;
					}
					else if ((comparator == CbcConstraintComparator.LessThan) && (_drawPartWorths[att][0] > 0.0))
					{
						_drawPartWorths[att][0] = 0.0;

						bOneEnforced |= bDebug;
					}
				}
			}
		}
	}
	#endregion ConstrainLinearWithInteraction



	#region Effects manipulation support

	//
	// Effect get/sets
	//
	private double GetEffect(int iAtt1, int iLev1, int iAtt2, int iLev2)
	{
		// Blocks are keyed by the lower-numbered attribute, so the pair and their levels are
		// swapped into that order first.
		if (iAtt1 > iAtt2)
		{
			var temp = iAtt1;
			iAtt1 = iAtt2;
			iAtt2 = temp;
			temp = iLev1;
			iLev1 = iLev2;
			iLev2 = temp;
		}

		double val;
		var iLoc = 0;
		//
		//  Locate proper factor by iterating over main effects/interactions
		//
		for (int i = 0; i < iAtt1; i++)
		{
			// Adds the size of every block owned by each earlier attribute, using level counts for
			// categorical sides and 1 for the rest.
			int count = 1;
			if (_effects[i][i] == 1)
				count = _levelCounts[i];

			for (int j = i + 1; j < _attributeCount; j++)
			{
				if ((i != j) && (_effects[i][j] != 0))
				{
					if (_effects[j][j] == 1)
					{
						iLoc += (count * _levelCounts[j]);
					}
					else if (_effects[j][j] < 0)
					{
						iLoc += count;
					}
				}
			}
		}
		// Then skips this attribute's blocks with partners between it and iAtt2, which are laid
		// out in partner index order.
		for (int i = iAtt1 + 1; i < iAtt2; i++)
		{
			if (_effects[iAtt1][i] == 1)
			{
				if ((_effects[iAtt1][iAtt1] > 0) && (_effects[i][i] > 0))
				{
					iLoc += (_levelCounts[iAtt1] * _levelCounts[i]);
				}
				else if ((_effects[iAtt1][iAtt1] > 0) && (_effects[i][i] < 0))
				{
					iLoc += _levelCounts[iAtt1];
				}
				else if ((_effects[iAtt1][iAtt1] < 0) && (_effects[i][i] > 0))
				{
					iLoc += _levelCounts[i];
				}
				else
				{
					iLoc++;
				}
			}
		}

		// Within the block, a single-value side contributes no stride; for example, with A (3
		// levels) × B (linear) and A × C (2 levels), GetEffect(C,1,A,2) swaps to A level 2 and C
		// level 1, skips 3 terms for A×B, then returns index 3 + 2*2 + 1 = 8.
		if (_effects[iAtt1][iAtt1] < 0)
		{
			val = _drawPartWorths[_attributeCount][iLoc + iLev2];
		}
		else if (_effects[iAtt2][iAtt2] < 0)
		{
			val = _drawPartWorths[_attributeCount][iLoc + iLev1];
		}
		else
		{
			val = _drawPartWorths[_attributeCount][iLoc + (iLev1 * _levelCounts[iAtt2]) + iLev2];
		}
		return val;
	}

	/// <summary>
	/// Must use exactly the same offset arithmetic as GetEffect, or repaired interaction terms
	/// would be written to a different term than the one read.
	/// </summary>
	private void SetEffect(int iAtt1, int iLev1, int iAtt2, int iLev2, double dVal)
	{
		if (iAtt1 > iAtt2)
		{
			var temp = iAtt1;
			iAtt1 = iAtt2;
			iAtt2 = temp;
			temp = iLev1;
			iLev1 = iLev2;
			iLev2 = temp;
		}

		var iLoc = 0;
		//
		//  Locate proper factor by iterating over main effects/interactions
		//
		for (int i = 0; i < iAtt1; i++)
		{
			int count = 1;
			if (_effects[i][i] == 1)
				count = _levelCounts[i];

			for (int j = i + 1; j < _attributeCount; j++)
			{
				if ((i != j) && (_effects[i][j] != 0))
				{
					if (_effects[j][j] == 1)
					{
						iLoc += (count * _levelCounts[j]);
					}
					else if (_effects[j][j] < 0)
					{
						iLoc += count;
					}
				}
			}
		}
		for (int i = iAtt1 + 1; i < iAtt2; i++)
		{
			if (_effects[iAtt1][i] == 1)
			{
				if ((_effects[iAtt1][iAtt1] > 0) && (_effects[i][i] > 0))
				{
					iLoc += (_levelCounts[iAtt1] * _levelCounts[i]);
				}
				else if ((_effects[iAtt1][iAtt1] > 0) && (_effects[i][i] < 0))
				{
					iLoc += _levelCounts[iAtt1];
				}
				else if ((_effects[iAtt1][iAtt1] < 0) && (_effects[i][i] > 0))
				{
					iLoc += _levelCounts[i];
				}
				else
				{
					iLoc++;
				}
			}
		}

		if (_effects[iAtt1][iAtt1] < 0)
		{
			_drawPartWorths[_attributeCount][iLoc + iLev2] = dVal;
		}
		else
		{
			if (_effects[iAtt2][iAtt2] < 0)
			{
				_drawPartWorths[_attributeCount][iLoc + iLev1] = dVal;
			}
			else
			{
				_drawPartWorths[_attributeCount][iLoc + (iLev1 * _levelCounts[iAtt2]) + iLev2] = dVal;
			}
		}
	}

	#endregion

	#region internal members

	/// <summary>
	/// Number of attributes in the model, and also the index of the interaction row in
	/// _drawPartWorths.
	/// </summary>
	private int _attributeCount;
	private int[] _levelCounts;
	/// <summary>
	/// Square matrix: the diagonal gives each attribute's storage kind and 1 off the diagonal marks
	/// an interacting pair.
	/// </summary>
	private int[][] _effects;
	/// <summary>
	/// Length of the interaction row, the sum of block sizes computed in InitializeMembers.
	/// </summary>
	private int _totalInteractionTerms;
	private bool[] _attHasInteraction;
	/// <summary>
	/// Per-constraint counts of raw-draw violations across the whole run.
	/// </summary>
	private int[] _violations;
	/// <summary>
	/// Values of the current draw only, overwritten on every draw and modified in place by the
	/// constraint methods.
	/// </summary>
	private double[][] _drawPartWorths;
	#endregion

}
