/*
 * Turns one respondent's choice-based conjoint tasks into design matrices X and response vectors Y
 * for estimation. ToBuildResp walks the tasks, applies the task filter and the missing-data
 * options, then picks a coder by none option and dual-response answer. Each coder builds its rows
 * with CodeConcept, which emits main-effect columns, then interaction products, then a trailing
 * none column. None rows are all zero except a 1 in that last column, so every row must have the
 * width given by model.GetCodedParameterCount(varcoding). A best-worst task can yield up to three
 * built tasks and a plain task up to two.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRASATEC.Analysis.Build.Cbc.Legacy;
using BRASATEC.Analysis.Build.Cbc.Abstractions;
using BRASATEC.Data.Cbc.Abstractions;
using BRASATEC.Data.VariableCoding.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Core.Extensions;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Extensions.Core;

namespace BRASATEC.Analysis.Build.Cbc.Legacy
{
    /// <summary>
    /// Static coders; ToBuildResp is the only public entry and the other methods are private
    /// helpers it calls.
    /// </summary>
    public static class CbcBuildExtensions
    {
        /// <summary>
        /// Builds one CbcBuildRespondent from every kept task of resp. When TreatNoneAsMissing is
        /// set and a none feature exists, the none answer is removed from each task and coding runs
        /// as if DoNotIncludeFeature, so no none column or none row is produced.
        /// </summary>
        public static CbcBuildRespondent ToBuildResp(
            this CbcRespondent resp, 
            IAttributeModel model, 
            ICbcChoiceTaskListItemList taskfilters, 
            CbcChoiceTaskResponseType response, 
            CbcChoiceTaskNoneOption none,
            VariableCodingMethod varcoding,
            CbcBuildRespondentOptions options = CbcBuildRespondentOptions.None
            )
        {
            CbcBuildRespondent build = new CbcBuildRespondent() { ID = resp.ID };

            if (resp.Demographics != null)
            {
                // Clone gives the build its own array, so later changes to one set of demographics
                // do not reach the other.
                build.Demographics = (double[])resp.Demographics.Clone();
            }

            List<CbcBuildRespondent.Task> btasks = new List<CbcBuildRespondent.Task>();
           
            // taskfilters is indexed by task position and must hold at least TaskCount entries; a
            // null filter keeps every task.
            for (int t = 0; t < resp.TaskCount; t++)
            {
                if (taskfilters == null || taskfilters[t].IncludeTask)
                {
                    CbcChoiceTask task = resp.Tasks[t];
                    // Removals run in the order none, worst, best, each on the result of the one
                    // before; with both best and worst flags set, both removals apply.
                    if ((none != CbcChoiceTaskNoneOption.DoNotIncludeFeature) && ((options & CbcBuildRespondentOptions.TreatNoneAsMissing) == CbcBuildRespondentOptions.TreatNoneAsMissing))
                    {
                        task = task.CopyWithoutNone();
                    }
                    // Best and worst removal applies only to BestWorstChoice tasks; other response
                    // types ignore those two flags.
                    if (response == CbcChoiceTaskResponseType.BestWorstChoice && (options & CbcBuildRespondentOptions.TreatWorstAsMissing) == CbcBuildRespondentOptions.TreatWorstAsMissing)
                    {
                        task = task.CopyWithoutWorst();
                    }
                    if (response == CbcChoiceTaskResponseType.BestWorstChoice && (options & CbcBuildRespondentOptions.TreatBestAsMissing) == CbcBuildRespondentOptions.TreatBestAsMissing)
                    {
                        task = task.CopyWithoutBest();
                    }

                    // buildNone is the option used for coding; the none parameter itself is left
                    // unchanged because the negation step after the loop still reads it.
                    CbcChoiceTaskNoneOption buildNone = none;
                    if ((none != CbcChoiceTaskNoneOption.DoNotIncludeFeature) && ((options & CbcBuildRespondentOptions.TreatNoneAsMissing) == CbcBuildRespondentOptions.TreatNoneAsMissing))
                    {
                        buildNone = CbcChoiceTaskNoneOption.DoNotIncludeFeature;
                    }

                    // A buildNone outside the three cases listed adds no task.
                    switch (buildNone)
                    {
                        case CbcChoiceTaskNoneOption.DoNotIncludeFeature:
                        case CbcChoiceTaskNoneOption.ConceptNone:
                            {
                                AddRange(btasks, CodeTask(task, model, buildNone, varcoding));
                                break;
                            }
                        case CbcChoiceTaskNoneOption.IncludeFeatureAndDualResponse:
                            {
                                // With dual response the coder follows the follow-up answer; a
                                // DualResponseChoice outside these three cases adds no task.
                                switch (task.DualResponseChoice)
                                {
                                    case CbcDualNoneResponse.Missing:
                                        {
                                            AddRange(btasks, CodeTask_DualResponseMissing(task, model, buildNone, varcoding));
                                            break;
                                        }
                                    case CbcDualNoneResponse.WouldNotChoose:
                                        {
                                            AddRange(btasks, CodeTask_DualResponseWouldNotChoose(task, model, buildNone, varcoding));
                                            break;
                                        }
                                    case CbcDualNoneResponse.WouldChoose:
                                        {
                                            // WouldChoose uses the plain coder, which appends a
                                            // none row with Y 0 under
                                            // IncludeFeatureAndDualResponse.
                                            AddRange(btasks, CodeTask(task, model, buildNone, varcoding));
                                            break;
                                        }
                                }
                                break;
                            }
                    }
                }
            }
            // Negates the coded columns of every built task. With dual response the last column is
            // the none indicator and keeps its sign; for example, with 10 columns only the first 9
            // are negated. A none treated as missing has no column. The column count is read from
            // the first task, so all tasks must share that width.
            if (btasks.Count > 0 && ((options & CbcBuildRespondentOptions.TreatBestAsMissing) == CbcBuildRespondentOptions.TreatBestAsMissing))
            {
                int columns = btasks[0].X.ColumnCount();
                if (none == CbcChoiceTaskNoneOption.IncludeFeatureAndDualResponse && (options & CbcBuildRespondentOptions.TreatNoneAsMissing) != CbcBuildRespondentOptions.TreatNoneAsMissing)
                {
                    columns--;
                }

                for (int t = 0; t < btasks.Count; t++)
                {
                    for (int r = 0; r < btasks[t].X.RowCount(); r++)
                    {
                        for (int c = 0; c < columns; c++)
                        {
                            btasks[t].X[r][c] *= -1;
                        }
                    }
                }
            }

            // Drops any null entries so Tasks holds only built tasks.
            build.Tasks = btasks.Where(t => t != null).ToArray();
            return build;
        }

        /// <summary>
        /// Lets a coder return null for a task with nothing to build; CodeTask does so when the
        /// task has no response.
        /// </summary>
        static void AddRange<T>(List<T> lst, IEnumerable<T> col)
        {
            if (col != null)
            {
                lst.AddRange(col);
            }
        }

        /// <summary>
        /// Codes one concept, given as one value per attribute in model order, into a row. A value
        /// of 0 means the attribute is absent and codes as zeros of that attribute's width, so
        /// every row has the same width.
        /// </summary>
        static IEnumerable<double> CodeConcept(IEnumerable<double> concept, IAttributeModel model, VariableCodingMethod varcoding, CbcChoiceTaskNoneOption enumNone)
        {
            try
            {
                List<double> codes = new List<double>();

                List<double> conceptList = concept.ToList();
                
                // concept must hold at least model.Count values; a shorter list makes List
                // indexing raise ArgumentOutOfRangeException, which the catch below rewraps.
                for (int a = 0; a < model.Count; a++)
                {
                    AttributeCodingMethod method = model.AttributeCodingMethods[a];
                    switch (method)
                    {
                        // DotsumSensitivity attributes contribute no columns.
                        case AttributeCodingMethod.DotsumSensitivity:
                            {
                                continue;
                            }
                        case AttributeCodingMethod.CategoricalCoding:
                            {
                                // A coder is built anew for every attribute of every concept, from
                                // that attribute's level values.
                                var coder = BRASATEC.Data.VariableCoding.Core.VariableCoderFactory.That.Create(BRASATEC.Data.Abstractions.VariableType.Continuous, varcoding, model[a].GetLevelValues(), Double.Epsilon);
                                if (conceptList[a] == 0)
                                {
                                    codes.AddRange(new double[coder.CodedParameterCount]);
                                }
                                else
                                {
                                    codes.AddRange(coder.CodeValue(conceptList[a]));
                                }
                                break;
                            }
                        case AttributeCodingMethod.Ranking:
                            {
                                throw new NotImplementedException();
                            }
                        case AttributeCodingMethod.LinearFunction:
                            {
                                // Levels are 1-based: level 2 reads level value index 1, and level
                                // 0 codes as 0. Convert.ToInt32 rounds to the nearest integer, so
                                // 1.6 is read as level 2.
                                int level = Convert.ToInt32(conceptList[a]);
                                codes.Add(level > 0 ? model[a].GetLevelValue(level - 1, true) : 0);
                                break;
                            }
                        case AttributeCodingMethod.StepFunction:
                            {
                                int level = Convert.ToInt32(conceptList[a]);
                                // The natural log of the level's Value is coded, e.g. level 3 with
                                // Value 20 gives Math.Log(20), about 3.0; level 0 codes as 0.
                                codes.Add(level > 0 ? Math.Log(model[a][level - 1].Value) : 0);
                                break;
                            }
                        case AttributeCodingMethod.PriceSensitivity:
                            // PriceSensitivity passes the raw concept value through unchanged.
                            codes.Add(conceptList[a]);
                            break;

                    }
                }

                for (int i = 0; i < model.Interactions.Count; i++)
                {
                    AttributeInteraction interaction = model.Interactions[i];

                    // An interaction is skipped when either attribute is DotsumSensitivity, in
                    // line with that attribute having no main-effect columns.
                    if ((model.AttributeCodingMethods[interaction.Attribute1] != AttributeCodingMethod.DotsumSensitivity) && (model.AttributeCodingMethods[interaction.Attribute2] != AttributeCodingMethod.DotsumSensitivity))
                    {
                        // Each side of the interaction is coded by the same rules as the main
                        // effects above.
                        double[] a1codes = null;
                        AttributeCodingMethod method = model.AttributeCodingMethods[interaction.Attribute1];
                        switch (method)
                        {
                            case AttributeCodingMethod.CategoricalCoding:
                                {
                                    var coder = BRASATEC.Data.VariableCoding.Core.VariableCoderFactory.That.Create(BRASATEC.Data.Abstractions.VariableType.Continuous, varcoding, model[interaction.Attribute1].GetLevelValues(), Double.Epsilon);

                                    if (conceptList[interaction.Attribute1] == 0)
                                    {
                                        a1codes = new double[coder.CodedParameterCount];
                                    }
                                    else
                                    {
                                        a1codes = coder.CodeValue(conceptList[interaction.Attribute1]).ToArray();
                                    }

                                    break;
                                    
                                }
                            case AttributeCodingMethod.Ranking:
                                {
                                    throw new NotImplementedException();
                                }
                            case AttributeCodingMethod.LinearFunction:
                                {
                                    int level = Convert.ToInt32(conceptList[interaction.Attribute1]);
                                    a1codes = new double[] { level > 0 ? model[interaction.Attribute1].GetLevelValue(level - 1, true) : 0 };
                                    break;
                                }
                            case AttributeCodingMethod.StepFunction:
                                {
                                    int level = Convert.ToInt32(conceptList[interaction.Attribute1]);
                                    a1codes = new double[] { level > 0 ? Math.Log(model[interaction.Attribute1][level - 1].Value) : 0 };
                                    break;
                                }
                            case AttributeCodingMethod.PriceSensitivity:
                                {
                                    a1codes = new double[] { conceptList[interaction.Attribute1] };
                                    break;
                                }
                        }

                        double[] a2codes = null;
                        method = model.AttributeCodingMethods[interaction.Attribute2];
                        switch (method)
                        {
                            case AttributeCodingMethod.CategoricalCoding:
                                {
                                    var coder = BRASATEC.Data.VariableCoding.Core.VariableCoderFactory.That.Create(BRASATEC.Data.Abstractions.VariableType.Continuous, varcoding, model[interaction.Attribute2].GetLevelValues(), Double.Epsilon);

                                    if (conceptList[interaction.Attribute2] == 0)
                                    {
                                        a2codes = new double[coder.CodedParameterCount];
                                    }
                                    else
                                    {
                                        a2codes = coder.CodeValue(conceptList[interaction.Attribute2]).ToArray();
                                    }

                                    break;

                                }
                            case AttributeCodingMethod.Ranking:
                                {
                                    throw new NotImplementedException();
                                }
                            case AttributeCodingMethod.LinearFunction:
                                {
                                    int level = Convert.ToInt32(conceptList[interaction.Attribute2]);
                                    a2codes = new double[] { level > 0 ? model[interaction.Attribute2].GetLevelValue(level - 1, true) : 0 };
                                    break;
                                }
                            case AttributeCodingMethod.StepFunction:
                                {
                                    int level = Convert.ToInt32(conceptList[interaction.Attribute2]);
                                    a2codes = new double[] { level > 0 ? Math.Log(model[interaction.Attribute2][level - 1].Value) : 0 };
                                    break;
                                }
                            case AttributeCodingMethod.PriceSensitivity:
                                {
                                    a2codes = new double[] { conceptList[interaction.Attribute2] };
                                    break;
                                }
                        }

                        // Adds the outer product row by row: with 2 codes for the first attribute
                        // and 3 for the second, 6 columns follow in the order a1[0]*a2[0],
                        // a1[0]*a2[1], a1[0]*a2[2], a1[1]*a2[0], and so on.
                        for (int r = 0; r < a1codes.Length; r++)
                        {
                            for (int c = 0; c < a2codes.Length; c++)
                            {
                                codes.Add(a1codes[r] * a2codes[c]);

                            }
                            
                        }
                    }
                }

                // The none column is last and 0 for a real concept; none rows built by the coders
                // set only this column to 1.
                if (enumNone != CbcChoiceTaskNoneOption.DoNotIncludeFeature)
                {
                    codes.Add(0);
                }
                return codes;
            }
            catch (ArgumentOutOfRangeException)
            {
                // An out-of-range index, such as too few concept values, becomes a general
                // Exception with this message; the original exception is not attached.
                throw new Exception("There was a problem coding a concept for a task.  There may be an invalid level or value in the data.");
            }
            catch 
            {
                // Every other exception passes through unchanged.
                throw;
            }
        }

        /// <summary>
        /// Builds a single task from a plain choice or allocation, with one row per non-none
        /// concept. Returns null when the task has no response and hands best-worst tasks to
        /// CodeBestWorstTasks.
        /// </summary>
        static IEnumerable<CbcBuildRespondent.Task> CodeTask(CbcChoiceTask task, IAttributeModel model, CbcChoiceTaskNoneOption none, VariableCodingMethod varcoding)
        {
            if (task.HasBestWorstResponse)
            {
                return CodeBestWorstTasks(task, model, none, varcoding);
            }

            if (!task.HasResponse)
            {
                return null;
            }

            // Only ConceptNone treats a concept as the none option; under the other options every
            // concept is coded as a real concept.
            int noneIndex = none == CbcChoiceTaskNoneOption.ConceptNone ? task.NoneConceptIndex : -1;
            List<double[]> tXs = new List<double[]>();
            List<double> tYs = new List<double>();
            for (int iConcept = 0; iConcept < task.NumConcepts; iConcept++)
            {
                if (noneIndex != iConcept)
                {
                    tXs.Add(CodeConcept(task[iConcept], model, varcoding, none).ToArray());
                    // Y is each concept's share of the response total, e.g. an allocation of 2, 1,
                    // 1 gives 0.5, 0.25, 0.25, and a single choice of 1 gives a one-hot vector.
                    tYs.Add(task.Responses[iConcept] / task.Responses.Sum());
                }
            }
            // The none concept's own coding is not used; it becomes a row that is zero except for
            // the last, none column, placed after all real concepts.
            if (noneIndex > -1)
            {
                double[] noneRow = new double[model.GetCodedParameterCount(varcoding)];
                noneRow[noneRow.Length - 1] = 1;
                tXs.Add(noneRow);
                tYs.Add(task.Responses[noneIndex] / task.Responses.Sum());
            }
            if (none == CbcChoiceTaskNoneOption.IncludeFeatureAndDualResponse)
            {
                // In ToBuildResp this case is reached only for a WouldChoose answer, so the extra
                // none row gets Y 0.
                double[] noneRow = new double[model.GetCodedParameterCount(varcoding)];
                noneRow[noneRow.Length - 1] = 1;
                tXs.Add(noneRow);
                tYs.Add(0);
            }

            // The matrix takes its width from the first row, so every row, none rows included,
            // must share that width.
            var build = new CbcBuildRespondent.Task() { X = tXs.Count.AllocateMatrix<double>(tXs[0].Count()) };
            for (int r = 0; r < tXs.Count; r++)
            {
                for (int c = 0; c < tXs[r].Count(); c++)
                    build.X[r][c] = tXs[r][c];
            }
            build.Y = tYs.ToArray();

            return new CbcBuildRespondent.Task[] { build };
        }

        /// <summary>
        /// Splits a best-worst answer into a best task and a worst task over the same rows.
        /// Responses mark the best with 1 and the worst with -1, and an index of -1 is treated as
        /// no answer.
        /// </summary>
        static IEnumerable<CbcBuildRespondent.Task> CodeBestWorstTasks(CbcChoiceTask task, IAttributeModel model, CbcChoiceTaskNoneOption none, VariableCodingMethod varcoding)
        {
            int numConcepts = task.NumConcepts;
            int noneIndex = none == CbcChoiceTaskNoneOption.ConceptNone ? task.NoneConceptIndex : -1;
            List<double[]> tXs = new List<double[]>();
            for (int iConcept = 0; iConcept < task.NumConcepts; iConcept++)
            {
                if (noneIndex != iConcept)
                {
                    tXs.Add(CodeConcept(task[iConcept], model, varcoding, none).ToArray());
                }
            }

            // A none row is added for a concept none or a dual-response none and stays the last
            // row.
            if (noneIndex > -1 || none == CbcChoiceTaskNoneOption.IncludeFeatureAndDualResponse)
            {
                double[] noneRow = new double[model.GetCodedParameterCount(varcoding)];
                noneRow[noneRow.Length - 1] = 1;
                tXs.Add(noneRow);
            }

            int best = task.Responses.IndexOf(y => y == 1);
            int worst = task.Responses.IndexOf(y => y == -1);
            var list = new List<CbcBuildRespondent.Task>();
            // best indexes both Responses and the rows, so it names the matching row when any none
            // concept is the last concept; an index at or beyond NumConcepts builds no best task.
            if (best != -1 && best < numConcepts)
            {
                var build = new CbcBuildRespondent.Task() { X = tXs.Count.AllocateMatrix<double>(tXs[0].Count()) };
                for (int r = 0; r < tXs.Count; r++)
                {
                    for (int c = 0; c < tXs[r].Count(); c++)
                        build.X[r][c] = tXs[r][c];
                }
                // Y is one-hot: with 3 concepts plus a none row and best at 1, Y is {0, 1, 0, 0}.
                build.Y = new double[tXs.Count];
                build.Y[best] = 1;
                list.Add(build);
            }
            if (worst != -1 && worst < numConcepts)
            {
                // Under dual response the worst task leaves out the last row, the none row, so the
                // worst is picked among real concepts only; with a concept none that row is kept
                // and negated.
                if (none == CbcChoiceTaskNoneOption.IncludeFeatureAndDualResponse)
                {
                    var build = new CbcBuildRespondent.Task() { X = (tXs.Count - 1).AllocateMatrix<double>(tXs[0].Count()) };
                    for (int r = 0; r < tXs.Count - 1; r++)
                    {
                        for (int c = 0; c < tXs[r].Count(); c++)
                            build.X[r][c] = tXs[r][c] * -1;
                    }
                    build.Y = new double[tXs.Count - 1];
                    build.Y[worst] = 1;
                    list.Add(build);
                }
                else
                {
                    var build = new CbcBuildRespondent.Task() { X = tXs.Count.AllocateMatrix<double>(tXs[0].Count()) };
                    for (int r = 0; r < tXs.Count; r++)
                    {
                        for (int c = 0; c < tXs[r].Count(); c++)
                            build.X[r][c] = tXs[r][c] * -1;
                    }
                    build.Y = new double[tXs.Count];
                    build.Y[worst] = 1;
                    list.Add(build);
                }
            }
            return list;
        }

        /// <summary>
        /// Codes a dual-response task whose follow-up says the respondent would not choose: an
        /// optional task over the real concepts with the raw responses as Y, then a task in which
        /// an added none row is the pick.
        /// </summary>
        static IEnumerable<CbcBuildRespondent.Task> CodeTask_DualResponseWouldNotChoose(CbcChoiceTask task, IAttributeModel model, CbcChoiceTaskNoneOption none, VariableCodingMethod varcoding)
        {
            if (task.HasBestWorstResponse)
            {
                return CodeBestWorstTasks_DualResponseWouldNotChoose(task, model, none, varcoding);
            }

            List<CbcBuildRespondent.Task> list = new List<CbcBuildRespondent.Task>();
            int conceptCount = task.NumConcepts;
            // A none concept is taken to be last, so only the first conceptCount concepts are coded.
            if (task.HasNoneConcept)
                conceptCount--;

            List<double[]> tbXs = new List<double[]>();
            List<double> tbYs = new List<double>();
            // A zero response total skips the first task, but the none task below is still built.
            // Y here is the raw response, not a share as in CodeTask.
            if (task.Responses.Sum() != 0)
            {
                for (int iConcept = 0; iConcept < conceptCount; iConcept++)
                {
                    tbXs.Add(CodeConcept(task[iConcept], model, varcoding, none).ToArray());
                    tbYs.Add(task.Responses[iConcept]);
                }

                var build2 = new CbcBuildRespondent.Task() { X = tbXs.Count.AllocateMatrix<double>(tbXs[0].Count()) };
                for (int r = 0; r < tbXs.Count; r++)
                {
                    for (int c = 0; c < tbXs[r].Count(); c++)
                        build2.X[r][c] = tbXs[r][c];
                }
                build2.Y = tbYs.ToArray();

                list.Add(build2);
            }

            tbXs.Clear();
            tbYs.Clear();
            for (int iConcept = 0; iConcept < conceptCount; iConcept++)
            {
                tbXs.Add(CodeConcept(task[iConcept], model, varcoding, none).ToArray());
                tbYs.Add(0);
            }
            // One extra row is allocated and left zero except for its last, none column; e.g. 3
            // concepts with 10 columns give a 4 by 10 X whose last row is nine zeros then 1, and Y
            // {0, 0, 0, 1}.
            var build = new CbcBuildRespondent.Task() { X = (tbXs.Count + 1).AllocateMatrix<double>(tbXs[0].Count()) };
            for (int r = 0; r < tbXs.Count; r++)
            {
                for (int c = 0; c < tbXs[r].Count(); c++)
                    build.X[r][c] = tbXs[r][c];
            }
            build.X[build.X.RowCount() - 1][build.X.ColumnCount() - 1] = 1;
            tbYs.Add(1);
            build.Y = tbYs.ToArray();
            list.Add(build);

            return list;
        }

        /// <summary>
        /// Builds up to three tasks: best and worst over the concepts without a none row, then a
        /// task over the concepts plus a none row in which the none row is the pick.
        /// </summary>
        static IEnumerable<CbcBuildRespondent.Task> CodeBestWorstTasks_DualResponseWouldNotChoose(CbcChoiceTask task, IAttributeModel model, CbcChoiceTaskNoneOption none, VariableCodingMethod varcoding)
        {
            List<CbcBuildRespondent.Task> list = new List<CbcBuildRespondent.Task>();

            int best = task.Responses.IndexOf(y => y == 1);
            int worst = task.Responses.IndexOf(y => y == -1);
            // From ToBuildResp this runs with IncludeFeatureAndDualResponse, so noneIndex is -1
            // there and the checks below reduce to whether an answer was found.
            int noneIndex = none == CbcChoiceTaskNoneOption.ConceptNone ? task.NoneConceptIndex : -1;

            List<double[]> tXs = new List<double[]>();
            for (int iConcept = 0; iConcept < task.NumConcepts; iConcept++)
            {
                if (noneIndex != iConcept)
                {
                    tXs.Add(CodeConcept(task[iConcept], model, varcoding, none).ToArray());
                }
            }

            // A best task is built only when a best was found and it is not the concept none.
            if (best != noneIndex && best != -1)
            {
                var build = new CbcBuildRespondent.Task() { X = tXs.Count.AllocateMatrix<double>(tXs[0].Count()) };
                for (int r = 0; r < tXs.Count; r++)
                {
                    for (int c = 0; c < tXs[r].Count(); c++)
                        build.X[r][c] = tXs[r][c];
                }
                build.Y = new double[tXs.Count];
                build.Y[best] = 1;
                list.Add(build);
            }

            if (worst != noneIndex && worst != -1)
            {
                var build = new CbcBuildRespondent.Task() { X = tXs.Count.AllocateMatrix<double>(tXs[0].Count()) };
                for (int r = 0; r < tXs.Count; r++)
                {
                    for (int c = 0; c < tXs[r].Count(); c++)
                        build.X[r][c] = tXs[r][c] * -1;
                }
                build.Y = new double[tXs.Count];
                build.Y[worst] = 1;
                list.Add(build);
            }

            // The none row is added only after the best and worst tasks are built, so neither
            // contains it; adding it earlier would give them an extra row.
            double[] noneRow = new double[model.GetCodedParameterCount(varcoding)];
            noneRow[noneRow.Length - 1] = 1;
            tXs.Add(noneRow);

            var build2 = new CbcBuildRespondent.Task() { X = tXs.Count.AllocateMatrix<double>(tXs[0].Count()) };
            for (int r = 0; r < tXs.Count; r++)
            {
                for (int c = 0; c < tXs[r].Count(); c++)
                    build2.X[r][c] = tXs[r][c];
            }
            build2.Y = new double[tXs.Count];
            // The none row is the last row, so it is the one Y marks as chosen.
            build2.Y[tXs.Count - 1] = 1;
            list.Add(build2);

            return list;
        }

        /// <summary>
        /// Codes a dual-response task whose follow-up is missing: one task over the real concepts
        /// with raw responses as Y and no none row, or an empty list when no real concept was
        /// answered. The none column is still present in each row but stays 0.
        /// </summary>
        static IEnumerable<CbcBuildRespondent.Task> CodeTask_DualResponseMissing(CbcChoiceTask task, IAttributeModel model, CbcChoiceTaskNoneOption none, VariableCodingMethod varcoding)
        {
            if (task.HasBestWorstResponse)
            {
                return CodeBestWorstTasks_DualResponseMissing(task, model, none, varcoding);
            }

            List<CbcBuildRespondent.Task> list = new List<CbcBuildRespondent.Task>();

            if (task.HasResponseExcludingNone)
            {
                var conceptCount = task.NumConcepts;
                if (task.HasNoneConcept)
                    conceptCount--;

                List<double[]> tXs = new List<double[]>();
                List<double> tYs = new List<double>();
                for (int iConcept = 0; iConcept < conceptCount; iConcept++)
                {
                    tXs.Add(CodeConcept(task[iConcept], model, varcoding, none).ToArray());
                    tYs.Add(task.Responses[iConcept]);
                }

                var build = new CbcBuildRespondent.Task() { X = tXs.Count.AllocateMatrix<double>(tXs[0].Count()) };
                for (int r = 0; r < tXs.Count; r++)
                {
                    for (int c = 0; c < tXs[r].Count(); c++)
                        build.X[r][c] = tXs[r][c];
                }
                build.Y = tYs.ToArray();

                list.Add(build);
            }

            return list;
        }

        /// <summary>
        /// Builds the same best and worst tasks as the would-not-choose case but adds no none row
        /// and no none task.
        /// </summary>
        static IEnumerable<CbcBuildRespondent.Task> CodeBestWorstTasks_DualResponseMissing(CbcChoiceTask task, IAttributeModel model, CbcChoiceTaskNoneOption none, VariableCodingMethod varcoding)
        {
            List<CbcBuildRespondent.Task> list = new List<CbcBuildRespondent.Task>();

            int best = task.Responses.IndexOf(y => y == 1);
            int worst = task.Responses.IndexOf(y => y == -1);
            int noneIndex = none == CbcChoiceTaskNoneOption.ConceptNone ? task.NoneConceptIndex : -1;

            List<double[]> tXs = new List<double[]>();
            for (int iConcept = 0; iConcept < task.NumConcepts; iConcept++)
            {
                if (noneIndex != iConcept)
                {
                    tXs.Add(CodeConcept(task[iConcept], model, varcoding, none).ToArray());
                }
            }

            if (best != noneIndex && best != -1)
            {
                var build = new CbcBuildRespondent.Task() { X = tXs.Count.AllocateMatrix<double>(tXs[0].Count()) };
                for (int r = 0; r < tXs.Count; r++)
                {
                    for (int c = 0; c < tXs[r].Count(); c++)
                        build.X[r][c] = tXs[r][c];
                }
                build.Y = new double[tXs.Count];
                build.Y[best] = 1;
                list.Add(build);
            }

            if (worst != noneIndex && worst != -1)
            {
                var build = new CbcBuildRespondent.Task() { X = tXs.Count.AllocateMatrix<double>(tXs[0].Count()) };
                for (int r = 0; r < tXs.Count; r++)
                {
                    // Worst rows are negated, as in CodeBestWorstTasks, so the worst pick is fit
                    // as an ordinary choice.
                    for (int c = 0; c < tXs[r].Count(); c++)
                        build.X[r][c] = tXs[r][c] * -1;
                }
                build.Y = new double[tXs.Count];
                build.Y[worst] = 1;
                list.Add(build);
            }

            return list;
        }
    }
}
