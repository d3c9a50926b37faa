/*
 * Tests the choice-based build chain on tiny hand-made models. ToBuildResp turns respondents into
 * coded, expanded tasks. CbcBuildFileWriter stores those tasks and reports on them, and
 * CbcBuildFileReader reads the project data and respondents back. Further tests cover the
 * deficiency test, the CSV design export, the Stan JSON export and the serialization of a built
 * respondent. Helpers build concepts from level pairs, tasks, respondents and a fixed
 * effects-coded model, so most expected rows are sums of the codes listed for Model. Tests that
 * write a file dispose the writer before opening the file again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BRASATEC.Analysis.Build.Cbc.Abstractions;
using BRASATEC.Analysis.Build.Cbc.Legacy;
using BRASATEC.Data.Abstractions;
using BRASATEC.Data.Cbc.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Core;
using BRASATEC.Data.Conjoint.Attributes.Core.Extensions;
using BRASATEC.Data.VariableCoding.Abstractions;
using BRASATEC.Shared.OperationResult;
using BRASATEC.Shared.ReportGrid.Abstractions;
using Newtonsoft.Json.Linq;
using Xunit;
using Attribute = BRASATEC.Data.Conjoint.Attributes.Abstractions.Attribute;

namespace BRASATEC.Analysis.Tests
{
    public class CbcBuildTests
    {
        /// <summary>
        /// Short aliases for the none options and response types that the tests pass again and
        /// again.
        /// </summary>
        private const CbcChoiceTaskNoneOption NoNone = CbcChoiceTaskNoneOption.DoNotIncludeFeature;
        private const CbcChoiceTaskNoneOption ConceptNone = CbcChoiceTaskNoneOption.ConceptNone;
        private const CbcChoiceTaskNoneOption Dual = CbcChoiceTaskNoneOption.IncludeFeatureAndDualResponse;
        private const CbcChoiceTaskResponseType Single = CbcChoiceTaskResponseType.Single;
        private const CbcChoiceTaskResponseType BestWorst = CbcChoiceTaskResponseType.BestWorstChoice;

        // A (3 levels) effects-codes as A1 [1,0], A2 [0,1], A3 [-1,-1]; B (2 levels) as B1 [1], B2 [-1].
        private static IAttributeModel Model() => TestModels.New().AddCategorical("A", 3).AddCategorical("B", 2);

        /// <summary>
        /// Concepts of two attributes from level pairs: Concepts(1,1, 2,2) is (A1,B1), (A2,B2).
        /// </summary>
        private static double[][] Concepts(params double[] levels) =>
            Enumerable.Range(0, levels.Length / 2).Select(i => new[] { levels[2 * i], levels[2 * i + 1] }).ToArray();

        /// <summary>
        /// none is the zero-based index of the none concept, or -1 when the task has none. dual is
        /// the follow-up answer used under dual response.
        /// </summary>
        private static CbcChoiceTask Task(double[][] concepts, double[] responses, int none = -1, CbcDualNoneResponse dual = CbcDualNoneResponse.Missing) =>
            new CbcChoiceTask(concepts, responses, none, dual);

        /// <summary>
        /// Adds the tasks in the order given, so task numbers in the outputs follow argument order.
        /// </summary>
        private static CbcRespondent Resp(string id, params CbcChoiceTask[] tasks)
        {
            var resp = new CbcRespondent { ID = id };
            foreach (var task in tasks)
                resp.Tasks.Add(task);
            return resp;
        }

        /// <summary>
        /// Codes one task of respondent "1" with effects coding and no filter list, and returns the
        /// expanded tasks, of which there may be zero, one or two.
        /// </summary>
        private static CbcBuildRespondent.Task[] Build(CbcChoiceTask task, CbcChoiceTaskNoneOption none, CbcChoiceTaskResponseType type = Single,
            CbcBuildRespondentOptions options = CbcBuildRespondentOptions.None, IAttributeModel model = null) =>
            Resp("1", task).ToBuildResp(model ?? Model(), null, type, none, VariableCodingMethod.EffectsCoding, options).Tasks;

        /// <summary>
        /// Negates every element; worst-choice tasks are expected to carry these rows.
        /// </summary>
        private static double[][] Negate(double[][] x) => x.Select(r => r.Select(v => -v).ToArray()).ToArray();

        /// <summary>
        /// Item i is a new entry whose IncludeTask is the i-th flag, so the build can skip task i
        /// when that flag is false.
        /// </summary>
        private class Filters : ICbcChoiceTaskListItemList
        {
            private readonly bool[] _include;
            public Filters(params bool[] include) => _include = include;
            public ICbcChoiceTaskListItem this[int index] => new Entry { IncludeTask = _include[index] };
            private class Entry : ICbcChoiceTaskListItem { public bool IncludeTask { get; set; } }
        }

        /// <summary>
        /// Records report cells in order, with each line feed stored as "\n" plus its count, so a
        /// test can check the layout cell by cell.
        /// </summary>
        private class Grid : IReportGrid
        {
            public readonly List<string> Cells = new List<string>();
            public void Write(string text) => Cells.Add(text);
            public void LineFeed(int count = 1) => Cells.Add("\\n" + count);
        }

        /// <summary>
        /// Effects-coded rows for (A1,B1), (A2,B2) and (A3,B1): [1,0]+[1], [0,1]+[-1] and
        /// [-1,-1]+[1].
        /// </summary>
        private static readonly double[][] X3 = { new double[] { 1, 0, 1 }, new double[] { 0, 1, -1 }, new double[] { -1, -1, 1 } };

        // ---- 1. CbcBuildExtensions.ToBuildResp ----

        [Fact]
        public void ToBuildResp_CodesSharesWithTheNoneConceptLastAndDropsFilteredAndUnansweredTasks()
        {
            // The three tasks are alike. The second has all-zero responses and the Filters below
            // exclude the third, so only one task survives. Its responses 2, 1 and 1 sum to 4,
            // giving shares of 0.5 for (A1,B1), 0.25 for the none concept and 0.25 for (A2,B2).
            // The none concept moves from index 1 to the last row.
            var resp = Resp("1",
                Task(Concepts(1, 1, 0, 0, 2, 2), new double[] { 2, 1, 1 }, none: 1),
                Task(Concepts(1, 1, 0, 0, 2, 2), new double[] { 0, 0, 0 }, none: 1),
                Task(Concepts(1, 1, 0, 0, 2, 2), new double[] { 1, 0, 0 }, none: 1));

            var build = resp.ToBuildResp(Model(), new Filters(true, true, false), Single, ConceptNone, VariableCodingMethod.EffectsCoding);

            var task = Assert.Single(build.Tasks);
            Assert.Equal(new[] { new double[] { 1, 0, 1, 0 }, new double[] { 0, 1, -1, 0 }, new double[] { 0, 0, 0, 1 } }, task.X);
            Assert.Equal(new[] { 0.5, 0.25, 0.25 }, task.Y);
            Assert.Equal("1", build.ID);
        }

        [Fact]
        public void ToBuildResp_CodesEachAttributeMethodAndInteractions()
        {
            // Concepts give level numbers for A, L and S but the value itself for P. In the first
            // concept, L's 3 codes as 30 and P's 7 codes as 7. In the second, A's 0 codes as
            // zeros, L's level 1 as 10 - 20 = -10 and S's level 1 as ln 1 = 0. The A x D
            // interaction adds no columns.
            var model = TestModels.New().AddCategorical("A", 3).Add("L", AttributeCodingMethod.LinearFunction, 10, 20, 30)
                .Add("S", AttributeCodingMethod.StepFunction, 1, Math.E).Add("P", AttributeCodingMethod.PriceSensitivity, 5, 7)
                .Add("D", AttributeCodingMethod.DotsumSensitivity, 1, 2).Interact(0, 1).Interact(0, 4);
            var concepts = new[] { new double[] { 2, 3, 2, 7, 1 }, new double[] { 0, 1, 1, 5, 2 } };

            var task = Assert.Single(Build(Task(concepts, new double[] { 1, 0 }), NoNone, model: model));

            // A2, L centred (30 - 20), ln(e), P as given, D left out, then A x L; an absent A codes as zeros.
            Assert.Equal(new[] { new double[] { 0, 1, 10, 1, 7, 0, 10 }, new double[] { 0, 0, -10, 0, 5, 0, 0 } }, task.X);
            Assert.Equal(model.GetCodedParameterCount(VariableCodingMethod.EffectsCoding, false, false), task.X[0].Length);

            // A has no level 4, so the coding must fail, and the exception must be a plain
            // Exception, because Assert.Throws matches the exact type.
            var bad = Assert.Throws<Exception>(() => Build(Task(Concepts(4, 1), new double[] { 1 }), NoNone));
            Assert.StartsWith("There was a problem coding a concept", bad.Message);
            // The Ranking coding method is refused with NotImplementedException.
            var ranked = TestModels.New().Add("R", AttributeCodingMethod.Ranking, 1, 2);
            Assert.Throws<NotImplementedException>(() => Build(Task(new[] { new double[] { 1 } }, new double[] { 1 }), NoNone, model: ranked));
        }

        [Fact]
        public void ToBuildResp_DualResponseFollowUpDecidesTheNoneTasks()
        {
            CbcChoiceTask Dr(CbcDualNoneResponse answer) => Task(Concepts(1, 1, 2, 2), new double[] { 1, 0 }, dual: answer);
            // Even without a none row, x has a zero fourth column for the none parameter under
            // dual response; withNone adds the none row [0,0,0,1].
            var x = new[] { new double[] { 1, 0, 1, 0 }, new double[] { 0, 1, -1, 0 } };
            var withNone = x.Append(new double[] { 0, 0, 0, 1 }).ToArray();

            // WouldChoose yields one task: the none row is added and the first concept stays
            // chosen.
            var choose = Assert.Single(Build(Dr(CbcDualNoneResponse.WouldChoose), Dual));
            Assert.Equal(withNone, choose.X);
            Assert.Equal(new double[] { 1, 0, 0 }, choose.Y);

            // WouldNotChoose splits into two tasks: first the concept choice without the none row,
            // then the same concepts plus the none row, with none chosen.
            var notChoose = Build(Dr(CbcDualNoneResponse.WouldNotChoose), Dual);
            Assert.Equal(2, notChoose.Length);
            Assert.Equal(x, notChoose[0].X);
            Assert.Equal(new double[] { 1, 0 }, notChoose[0].Y);
            Assert.Equal(withNone, notChoose[1].X);
            Assert.Equal(new double[] { 0, 0, 1 }, notChoose[1].Y);

            // With no follow-up answer, only the concept choice remains.
            var missing = Assert.Single(Build(Dr(CbcDualNoneResponse.Missing), Dual));
            Assert.Equal(x, missing.X);
            Assert.Equal(new double[] { 1, 0 }, missing.Y);

            // With none treated as missing the none column goes as well.
            var noNone = Assert.Single(Build(Dr(CbcDualNoneResponse.WouldNotChoose), Dual, options: CbcBuildRespondentOptions.TreatNoneAsMissing));
            Assert.Equal(x.Select(r => r.Take(3).ToArray()).ToArray(), noNone.X);
            // A ConceptNone task whose choice is the none concept at index 1 yields no task at all
            // once none is treated as missing.
            Assert.Empty(Build(Task(Concepts(1, 1, 0, 0), new double[] { 0, 1 }, none: 1), ConceptNone, options: CbcBuildRespondentOptions.TreatNoneAsMissing));
        }

        [Fact]
        public void ToBuildResp_BestWorstGivesABestAndANegatedWorstTaskAndTheOptionsDropEither()
        {
            // Responses 1, 0 and -1 mark the first concept as best and the third as worst.
            var bw = Task(Concepts(1, 1, 2, 2, 3, 1), new double[] { 1, 0, -1 });

            // The best task keeps X3 and marks the first concept; the worst task negates X3 and
            // marks the third concept.
            var both = Build(bw, NoNone, BestWorst);
            Assert.Equal(2, both.Length);
            Assert.Equal(X3, both[0].X);
            Assert.Equal(new double[] { 1, 0, 0 }, both[0].Y);
            Assert.Equal(Negate(X3), both[1].X);
            Assert.Equal(new double[] { 0, 0, 1 }, both[1].Y);

            // Each option removes one of the two tasks and leaves the other unchanged.
            var bestOnly = Assert.Single(Build(bw, NoNone, BestWorst, CbcBuildRespondentOptions.TreatWorstAsMissing));
            Assert.Equal(X3, bestOnly.X);
            Assert.Equal(new double[] { 1, 0, 0 }, bestOnly.Y);

            var worstOnly = Assert.Single(Build(bw, NoNone, BestWorst, CbcBuildRespondentOptions.TreatBestAsMissing));
            Assert.Equal(Negate(X3), worstOnly.X);
            Assert.Equal(new double[] { 0, 0, 1 }, worstOnly.Y);

            // Under dual response the none column keeps its sign; once none is missing there is no
            // none column, so every column is negated.
            var dualWorst = Assert.Single(Build(bw, Dual, BestWorst, CbcBuildRespondentOptions.TreatBestAsMissing | CbcBuildRespondentOptions.TreatNoneAsMissing));
            Assert.Equal(Negate(X3), dualWorst.X);
        }

        // ---- 2. CbcBuildFileWriter ----

        private static CbcRespondent[] NoneRespondents() => new[]
        {
            Resp("R1", Task(Concepts(1, 1, 2, 2, 0, 0), new double[] { 1, 0, 0 }, 2), Task(Concepts(3, 1, 1, 2, 0, 0), new double[] { 0, 0, 1 }, 2)),
            Resp("R2", Task(Concepts(1, 1, 2, 2, 0, 0), new double[] { 0, 0, 0 }, 2)),
            Resp("R3", Task(Concepts(1, 1, 2, 2, 0, 0), new double[] { 0, 1, 0 }, 2), Task(Concepts(3, 1, 1, 2, 0, 0), new double[] { 1, 0, 0 }, 2)),
        };

        /// <summary>
        /// Creates a writer that uses effects coding and single-choice responses. Engine bytes
        /// passed here come back through the reader's EngineSettings.
        /// </summary>
        private static CbcBuildFileWriter Writer(string file, IAttributeModel model, CbcChoiceTaskNoneOption none,
            CbcBuildRespondentOptions options = CbcBuildRespondentOptions.None, byte[] engine = null) =>
            new CbcBuildFileWriter(file, model, none, VariableCodingMethod.EffectsCoding, true, null, Single, options, engine);

        [Fact]
        public void FileWriter_AddsRespondentsEndsWithCountsAndReports()
        {
            var file = TestModels.TempFile("build.cbc");
            using var writer = Writer(file, Model(), ConceptNone);

            // Every respondent gets weight 1. R1 chooses position 1 and then the none concept. R2
            // answers nothing and is skipped with a Failed result. R3 chooses position 2 and then
            // position 1.
            var added = NoneRespondents().Select(r => writer.AddRespondent(r, 1)).ToArray();
            Assert.Equal(new[] { OperationResultStatus.Success, OperationResultStatus.Failed, OperationResultStatus.Success }, added.Select(a => a.Status));
            Assert.Contains("'R2' was skipped", added[1].Message);

            // Passing false keeps the deficiency test off; WriteDesign passes true to run it.
            var end = writer.EndBuild(false, null, CancellationToken.None);
            Assert.Equal(OperationResultStatus.Success, end.Status);
            // Only R1 and R3 count, with two tasks each.
            Assert.Equal(2, end.Value.RespondentCount);
            Assert.Equal(4, end.Value.TotalTasks);

            // Positions 1 and 2 were chosen twice and once, none once.
            var text = writer.GetReport();
            Assert.Contains("Build includes 2 respondents.", text);
            // Each report line gives a position, its count and its share of the 4 tasks, so 2 of 4
            // shows as 50.0%.
            Assert.Matches(new Regex(@"^1\s+2\s+50\.0%$", RegexOptions.Multiline), text);
            Assert.Matches(new Regex(@"^None\s+1\s+25\.0%$", RegexOptions.Multiline), text);
            Assert.Contains("There are 4 expanded tasks in total, or an average of 2.0 tasks per respondent.", text);

            var grid = new Grid();
            writer.GetReport(grid);
            Assert.Equal("Build includes 2 respondents.", grid.Cells[0]);
            // Cells run position, count and percent, then a line-feed marker. Skipping from
            // "50.0%" past its line feed leaves the row for position 2 and then the None row.
            Assert.Equal(new[] { "2", "1", "25.0%", "\\n1", "None", "1", "25.0%", "\\n1" }, grid.Cells.SkipWhile(c => c != "50.0%").Skip(2).Take(8));
        }

        [Fact]
        public void FileWriter_WithoutRespondentsEndsFailed()
        {
            // A build with no respondents fails at EndBuild, and the text report opens by saying
            // so.
            using var writer = Writer(TestModels.TempFile("empty.cbc"), Model(), NoNone);

            var end = writer.EndBuild(false, null, CancellationToken.None);

            Assert.Equal(OperationResultStatus.Failed, end.Status);
            Assert.Equal("There are no respondents in the build.", end.Message);
            Assert.StartsWith("There were no qualified respondents.", writer.GetReport());
        }

        // ---- 3. CbcBuildFileReader ----

        [Fact]
        public void FileReader_ReadsBackWhatTheWriterWrote()
        {
            // Repeats the attributes of the coding test, but with labelled levels, explicit rank
            // orders and only the A x L interaction. The reader must restore the labels, values,
            // rank orders, coding methods and interaction.
            IAttributeModel model = TestModels.New();
            model.Add(new Attribute("A", AttributeRankOrder.HighestIsBest, false, VariableType.NominalPredefined,
                Enumerable.Range(1, 3).Select(i => new AttributeLevel("A_" + i, i))));
            model.AttributeCodingMethods[0] = AttributeCodingMethod.CategoricalCoding;
            model.Add(new Attribute("L", AttributeRankOrder.LowestIsBest, false, VariableType.Interval,
                new[] { 10.0, 20, 30 }.Select((v, i) => new AttributeLevel("L_" + (i + 1), v))));
            model.AttributeCodingMethods[1] = AttributeCodingMethod.LinearFunction;
            model.Add("S", AttributeCodingMethod.StepFunction, 1, Math.E).Add("P", AttributeCodingMethod.PriceSensitivity, 5, 7)
                .Add("D", AttributeCodingMethod.DotsumSensitivity, 1, 2).Interact(0, 1);
            var concepts = new[] { new double[] { 2, 3, 2, 7, 1 }, new double[] { 1, 1, 1, 5, 2 } };
            var task = Task(concepts, new double[] { 1, 0 });
            var file = TestModels.TempFile("read.cbc");
            // R0's all-zero responses make AddRespondent fail, so R0 is never stored. The writer
            // is disposed before the reader opens the file.
            using (var writer = Writer(file, model, Dual, engine: new byte[] { 9, 8, 7 }))
            {
                // A skipped first respondent leaves nothing between the engine data and the respondents.
                Assert.Equal(OperationResultStatus.Failed, writer.AddRespondent(Resp("R0", Task(concepts, new double[] { 0, 0 })), 1).Status);
                foreach (var id in new[] { "R1", "R2" })
                {
                    var resp = Resp(id, task);
                    resp.Demographics = new[] { 1.5, 2 };
                    Assert.Equal(OperationResultStatus.Success, writer.AddRespondent(resp, 2.5).Status);
                }
                Assert.Equal(OperationResultStatus.Success, writer.EndBuild(false, null, CancellationToken.None).Status);
            }

            using var reader = new CbcBuildFileReader(file);
            IAttributeModel read = new AttributeModel();
            var none = NoNone;
            var estimateNone = false;
            var coding = VariableCodingMethod.None;
            // ReadProjectData fills the model, none option, none flag and coding method through
            // its ref arguments.
            reader.ReadProjectData(ref read, ref none, ref estimateNone, ref coding);

            Assert.Equal(new[] { "A", "L", "S", "P", "D" }, read.Select(a => a.Label));
            // S was added through the TestModels helper and reads back as NoOrder.
            Assert.Equal(new[] { AttributeRankOrder.HighestIsBest, AttributeRankOrder.LowestIsBest, AttributeRankOrder.NoOrder }, read.Take(3).Select(a => a.RankOrder));
            Assert.Equal(model.AttributeCodingMethods.OrderBy(p => p.Key), read.AttributeCodingMethods.OrderBy(p => p.Key));
            Assert.Equal(new[] { "L_1", "L_2", "L_3" }, read[1].Select(l => l.Label));
            Assert.Equal(new[] { 10.0, 20, 30 }, read[1].Select(l => l.Value));
            var interaction = Assert.Single(read.Interactions);
            Assert.Equal((0, 1), (interaction.Attribute1, interaction.Attribute2));
            Assert.Equal((Dual, true, VariableCodingMethod.EffectsCoding), (none, estimateNone, coding));

            // R0 was never stored, so index 1 is R2, and IDs such as "R1" are not numeric.
            Assert.Equal(2, reader.RespondentCount);
            Assert.Equal("R2", reader.GetRespondentID(1));
            Assert.False(reader.NumericRespondentIDs);
            // The engine block comes back whole: the "ENGNDATA" tag, a four-byte length of 3, then
            // the three bytes given to the writer.
            Assert.Equal(Encoding.ASCII.GetBytes("ENGNDATA").Concat(BitConverter.GetBytes(3)).Concat(new byte[] { 9, 8, 7 }), reader.EngineSettings);

            double weight = 0;
            double[] z = null;
            var x = new List<double[][]>();
            var y = new List<double[]>();
            reader.GetRespondent(1, ref weight, ref z, ref x, ref y);
            Assert.Equal(2.5, weight);
            Assert.Equal(new[] { 1.5, 2 }, z);
            // The row has the same seven columns as the first concept in the coding test, plus a
            // trailing 0 for the none column that dual response keeps. y has two entries because
            // the follow-up answer is missing, so no none row is added.
            Assert.Equal(new double[] { 0, 1, 10, 1, 7, 0, 10, 0 }, x.Single()[0]);
            Assert.Equal(new double[] { 1, 0 }, y.Single());

            // The two-dimensional overload reads R1. Row 1, column 2 is the second concept's L at
            // level 1, 10 - 20 = -10, and column 4 is its P of 5. The overload that also returns
            // task weights gives 1 for the single task.
            var x2 = new List<double[,]>();
            double[] taskWeights = null;
            reader.GetRespondent(0, ref weight, ref x2, ref y);
            Assert.Equal(-10, x2.Single()[1, 2]);
            reader.GetRespondent(0, ref weight, ref x2, ref y, ref taskWeights);
            Assert.Equal(new double[] { 1 }, taskWeights);
            Assert.Equal(5, x2.Single()[1, 4]);

            // A second file checks that DummyFull, and not only effects coding, survives the round
            // trip.
            var full = TestModels.TempFile("full.cbc");
            using (var writer = new CbcBuildFileWriter(full, Model(), NoNone, VariableCodingMethod.DummyFull, true, null, Single, CbcBuildRespondentOptions.None, null))
            {
                writer.AddRespondent(Resp("1", Task(Concepts(1, 1, 2, 2), new double[] { 1, 0 })), 1);
                writer.EndBuild(false, null, CancellationToken.None);
            }
            using var fullReader = new CbcBuildFileReader(full);
            read = new AttributeModel();
            fullReader.ReadProjectData(ref read, ref none, ref estimateNone, ref coding);
            Assert.Equal(VariableCodingMethod.DummyFull, coding);
        }

        [Fact]
        public void FileReader_RefusesAFileThatIsNotABuildFile()
        {
            // A file of 100 'x' characters must be refused by the reader's constructor itself.
            var file = TestModels.TempFile("notes.txt");
            File.WriteAllText(file, new string('x', 100));

            var e = Assert.Throws<Exception>(() => new CbcBuildFileReader(file));

            Assert.Equal("The build file contains an invalid header.", e.Message);
        }

        [Fact]
        public void FileReader_ReadsTheCountAndTrailingEngineDataOfAnOlderFile()
        {
            // Version 5.0: RESPDATA at 64 holds its count after the tag, ENGNDATA follows at 96.
            var bytes = new byte[108];
            // The header holds the tag at 0, the version at 8 and the two block offsets at 16 and
            // 20.
            Encoding.ASCII.GetBytes("CBCBUILD").CopyTo(bytes, 0);
            BitConverter.GetBytes(0x00050000).CopyTo(bytes, 8);
            BitConverter.GetBytes(64).CopyTo(bytes, 16);
            BitConverter.GetBytes(96).CopyTo(bytes, 20);
            Encoding.ASCII.GetBytes("RESPDATA").CopyTo(bytes, 64);
            BitConverter.GetBytes(3).CopyTo(bytes, 72);
            Encoding.ASCII.GetBytes("ENGNDATA").CopyTo(bytes, 96);
            var file = TestModels.TempFile("old.cbc");
            File.WriteAllBytes(file, bytes);

            using var reader = new CbcBuildFileReader(file);

            Assert.Equal(3, reader.RespondentCount);
            // EngineSettings is everything from offset 96 to the end: the tag followed by four
            // zero bytes.
            Assert.Equal(bytes.Skip(96), reader.EngineSettings);
        }

        // ---- 4. CbcBuildDeficiencyTest ----

        private static string WriteDesign(double bLevelOfSecondConcept, out OperationResult<CbcBuildFileWriterResultModel> end,
            CbcChoiceTaskNoneOption none = NoNone, CbcBuildRespondentOptions options = CbcBuildRespondentOptions.None, bool runTest = false)
        {
            // Writes one respondent with two tasks. The argument sets B in the second concept of
            // task 1 and in the first and third concepts of task 2. With 2, B varies within each
            // task; with 1, every concept has B1.
            var file = TestModels.TempFile("design.cbc");
            using var writer = Writer(file, Model(), none, options);
            writer.AddRespondent(Resp("1",
                Task(Concepts(1, 1, 2, bLevelOfSecondConcept, 3, 1), new double[] { 1, 0, 0 }),
                Task(Concepts(1, bLevelOfSecondConcept, 2, 1, 3, bLevelOfSecondConcept), new double[] { 0, 1, 0 })), 1);
            end = writer.EndBuild(runTest, null, CancellationToken.None);
            return file;
        }

        [Fact]
        public void DeficiencyTest_FindsADesignThatCannotEstimateEveryVariable()
        {
            // Run returns true when the design is deficient.
            Assert.False(CbcBuildDeficiencyTest.Run(WriteDesign(2, out _), 3, null, CancellationToken.None));
            // B never varies: its column cannot be estimated.
            Assert.True(CbcBuildDeficiencyTest.Run(WriteDesign(1, out _), 3, null, CancellationToken.None));
        }

        [Fact]
        public void EndBuild_RunsTheDeficiencyTestOnTheColumnsTheBuildWrote()
        {
            // With the test turned on, a deficient design turns EndBuild's result into a Warning.
            WriteDesign(1, out var deficient, runTest: true);
            Assert.Equal(OperationResultStatus.Warning, deficient.Status);
            Assert.Equal("The design is deficient.", deficient.Message);

            // With none treated as missing the tasks carry no none column, and the test must not look for one.
            WriteDesign(2, out var noNone, ConceptNone, CbcBuildRespondentOptions.TreatNoneAsMissing, runTest: true);
            Assert.Equal(OperationResultStatus.Success, noNone.Status);
        }

        // ---- 5. CbcBuildDesignExport ----

        [Fact]
        public void DesignExport_WritesTheHeaderAndOneRowPerConcept()
        {
            // The header lists respondent, task and concept, then the coded column names, NONE and
            // Y, where Y is the concept's share of the task's responses.
            var file = TestModels.TempFile("design.csv");
            string message = null;
            using (var export = new CbcBuildDesignExport(file, Model(), null, ConceptNone, CbcBuildRespondentOptions.None,
                       VariableCodingMethod.EffectsCoding, Single, CultureInfo.InvariantCulture))
            {
                // Respondent 7 chose the second concept; the none concept at index 2 is already
                // the last row.
                Assert.True(export.AddRespondent(Resp("7", Task(Concepts(1, 1, 2, 2, 0, 0), new double[] { 0, 1, 0 }, 2)), ref message));
                // Respondent 8 answered nothing, so AddRespondent returns false and fills in the
                // message.
                Assert.False(export.AddRespondent(Resp("8", Task(Concepts(1, 1, 2, 2, 0, 0), new double[] { 0, 0, 0 }, 2)), ref message));
                Assert.Equal("**Respondent '8' was skipped because there were no eligible tasks for estimation.", message);
                // An ID containing a comma and quotes is written in quotes, with its inner quotes
                // doubled. Its task codes A3 B1 as -1,-1,1, and the none concept at index 1
                // becomes the last row.
                Assert.True(export.AddRespondent(Resp("x,\"y\"", Task(Concepts(3, 1, 0, 0), new double[] { 1, 0 }, 1)), ref message));
            }

            Assert.Equal(new[]
            {
                "Respondent,Task,Concept,A_1,A_2,B_1,NONE,Y",
                "7,1,1,1,0,1,0,0",
                "7,1,2,0,1,-1,0,1",
                "7,1,3,0,0,0,1,0",
                "\"x,\"\"y\"\"\",1,1,-1,-1,1,0,1",
                "\"x,\"\"y\"\"\",1,2,0,0,0,1,0",
            }, File.ReadAllLines(file));
        }

        [Fact]
        public void DesignExport_FormatsValuesInTheGivenCultureAndLabelsNoMissingNone()
        {
            var file = TestModels.TempFile("design.csv");
            string message = null;
            // L's levels 1 and 2 are centred on their mean of 1.5, giving -0.5 and 0.5. Responses
            // 1 and 3 give shares of 0.25 and 0.75. The German culture writes semicolons and
            // decimal commas, and with none treated as missing there is no NONE column.
            using (var export = new CbcBuildDesignExport(file, TestModels.New().Add("L", AttributeCodingMethod.LinearFunction, 1, 2), null, ConceptNone,
                       CbcBuildRespondentOptions.TreatNoneAsMissing, VariableCodingMethod.EffectsCoding, Single, new CultureInfo("de-DE")))
            {
                Assert.True(export.AddRespondent(Resp("1", Task(new[] { new double[] { 1 }, new double[] { 2 } }, new double[] { 1, 3 })), ref message));
            }

            Assert.Equal(new[] { "Respondent;Task;Concept;L;Y", "1;1;1;-0,5;0,25", "1;1;2;0,5;0,75" }, File.ReadAllLines(file));
        }

        // ---- 6. CbcBuildStanExport ----

        private static CbcBuildStanExport Stan(string file, double[][] prior, CbcChoiceTaskResponseType type = Single) =>
            new CbcBuildStanExport(file, Model(), null, NoNone, VariableCodingMethod.EffectsCoding, type, 5, prior, CbcBuildRespondentOptions.None);

        /// <summary>
        /// Each choice c gives a task with the same three concepts as X3, with concept c chosen.
        /// </summary>
        private static CbcRespondent StanResp(string id, params int[] choices) =>
            Resp(id, choices.Select(c => Task(Concepts(1, 1, 2, 2, 3, 1), Enumerable.Range(0, 3).Select(i => i == c ? 1.0 : 0).ToArray())).ToArray());

        /// <summary>
        /// A 3 x 3 prior that matches Model's three effects-coded parameters.
        /// </summary>
        private static readonly double[][] Identity3 = { new double[] { 1, 0, 0 }, new double[] { 0, 1, 0 }, new double[] { 0, 0, 1 } };

        [Fact]
        public void StanExport_WritesTheRespondentsAsJson()
        {
            var file = TestModels.TempFile("stan.json");
            var export = Stan(file, Identity3);
            Assert.Equal(OperationResultStatus.Success, export.AddRespondent(StanResp("1", 1, 2)).Status);
            Assert.Equal(OperationResultStatus.Success, export.AddRespondent(StanResp("2", 0, 1)).Status);
            Assert.Equal(OperationResultStatus.Success, export.WriteLayoutVersion1().Status);

            var json = JObject.Parse(File.ReadAllText(file));
            // r, t, c and p are 2 respondents, 2 tasks, 3 concepts and 3 parameters.
            Assert.Equal(new[] { 1, 2, 2, 3, 3, 8 }, new[] { "version", "r", "t", "c", "p", "v" }.Select(k => (int)json[k]));
            // Choices are written one-based: respondent 1's 1 and 2 become 2 and 3, and respondent
            // 2's 0 and 1 become 1 and 2.
            Assert.Equal(new[] { 2, 3, 1, 2 }, json["y"].SelectMany(r => r.Values<int>()));
            Assert.Equal(X3, json["x"][1][1].ToObject<double[][]>());
            // S is the identity prior scaled by the same 8 that is asserted for v.
            Assert.Equal(Identity3.Select(r => r.Select(v => v * 8).ToArray()).ToArray(), json["S"].ToObject<double[][]>());
        }

        [Fact]
        public void StanExport_RefusesOtherResponsesUnequalTasksAndAWrongPriorSize()
        {
            // The constructor itself refuses best-worst responses.
            var e = Assert.Throws<Exception>(() => Stan(TestModels.TempFile("bw.json"), Identity3, BestWorst));
            Assert.Equal("Only single choice responses are currently supported.", e.Message);

            var export = Stan(TestModels.TempFile("tasks.json"), Identity3);
            export.AddRespondent(StanResp("1", 1, 2));
            // A second respondent with one task fails against the first respondent's two.
            var fewer = export.AddRespondent(StanResp("2", 1));
            Assert.Equal(OperationResultStatus.Failed, fewer.Status);
            Assert.StartsWith("All respondents must have the same number of tasks", fewer.Message);

            // A 2 x 2 prior against three parameters fails at the first AddRespondent, not in the
            // constructor.
            var prior = Stan(TestModels.TempFile("prior.json"), new[] { new double[] { 1, 0 }, new double[] { 0, 1 } }).AddRespondent(StanResp("1", 1));
            Assert.Equal(OperationResultStatus.Failed, prior.Status);
            Assert.Equal("The size of the prior covariances matrix does not match the parameter count.", prior.Message);
        }

        // ---- 7. CbcBuildRespondent ----

        [Fact]
        public void BuildRespondent_SerializesThroughAMappedViewAndClonesDeeply()
        {
            // X is Negate(X3) with a 5 appended to each row, giving a 3 x 4 matrix, so the round
            // trip covers a non-square X and negative values.
            var resp = new CbcBuildRespondent
            {
                ID = "R1",
                Weight = 2,
                Demographics = new double[] { 3, 4 },
                Tasks = new[] { new CbcBuildRespondent.Task { X = Negate(X3).Select(r => r.Append(5).ToArray()).ToArray(), Y = new double[] { 0, 1, 0 } } }
            };
            // The BinaryWriter leaves the stream open, so its bytes can still be read after the
            // writer is disposed.
            var stream = new MemoryStream();
            using (var bw = new BinaryWriter(stream, Encoding.UTF8, true))
                resp.Serialize(bw);
            var bytes = stream.ToArray();
            // GetSerializedSize must equal exactly the number of bytes Serialize wrote.
            Assert.Equal(166, resp.GetSerializedSize());
            Assert.Equal(bytes.Length, resp.GetSerializedSize());

            var back = new CbcBuildRespondent();
            // Deserialize reads through a view accessor and returns the number of bytes it
            // consumed, which must be the full length.
            using (var mmf = MemoryMappedFile.CreateNew(null, bytes.Length))
            using (var va = mmf.CreateViewAccessor())
            {
                va.WriteArray(0, bytes, 0, bytes.Length);
                Assert.Equal(bytes.Length, back.Deserialize(va));
            }
            Assert.Equal((resp.ID, resp.Weight), (back.ID, back.Weight));
            Assert.Equal(resp.Demographics, back.Demographics);
            Assert.Equal(resp.Tasks[0].X, back.Tasks[0].X);
            Assert.Equal(resp.Tasks[0].Y, back.Tasks[0].Y);

            // Changes to the clone's demographics, X and Y must leave the original's 3, -1 and 0
            // untouched.
            var clone = resp.Clone();
            clone.Demographics[0] = clone.Tasks[0].X[0][0] = clone.Tasks[0].Y[0] = 99;
            Assert.Equal((3.0, -1.0, 0.0), (resp.Demographics[0], resp.Tasks[0].X[0][0], resp.Tasks[0].Y[0]));

            // A respondent without tasks, as Deserialize leaves one of zero tasks.
            var empty = new CbcBuildRespondent { ID = "R2" };
            // An ID with no weight change, no demographics and no tasks takes 22 bytes, and
            // cloning keeps Tasks null.
            Assert.Equal(22, empty.GetSerializedSize());
            Assert.Null(empty.Clone().Tasks);
        }
    }
}
