/*
 * Tests a round trip of conjoint utility files. A legacy .hbu file is built with
 * LegacyUtilityFileWriter and read back by LegacyUtilityFileDataProvider. It can also be fed, with
 * a text calibration file, through CbcUtilityCalibrate, whose output file is read again by the
 * provider. WriteHbu and Calibrate are the shared path: Calibrate numbers respondents from 1 in
 * argument order and returns a provider only when calibration succeeded. As written here, a
 * calibration file holds a line "respondent conceptCount", then one line per concept with a level
 * number per attribute and a rating on the 1..5 scale.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BRASATEC.Analysis.Cbc.UtilityCalibration;
using BRASATEC.Analysis.Utilities.Abstractions;
using BRASATEC.Analysis.Utilities.Providers.Individual.Hbu;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Files.Writers.Conjoint.LegacyHbu;
using BRASATEC.Shared.OperationResult;
using Xunit;

namespace BRASATEC.Analysis.Tests
{
    public class UtilityFileTests
    {
        /// <summary>
        /// Writes a .hbu file with a none utility; each respondent's fit is its number / 7.
        /// </summary>
        private static string WriteHbu(IAttributeModel model, params (int Id, double[] Utilities)[] respondents)
        {
            var file = TestModels.TempFile("in.hbu");
            using (var writer = new LegacyUtilityFileWriter(file))
            {
                writer.WriteHeader(model, true);
                foreach (var (id, utilities) in respondents)
                {
                    writer.WriteRespondent(id, id / 7.0, true, utilities);
                }
            }
            return file;
        }

        /// <summary>
        /// Calibrates respondents 1, 2, ... on a 1..5 scale; the output is read back by the provider.
        /// </summary>
        private static (OperationResult<string> Result, LegacyUtilityFileDataProvider Output) Calibrate(
            IAttributeModel model, string calibration, bool defaults, CancellationToken token, params double[][] utilities)
        {
            // Index i becomes respondent i + 1, so the first utilities array is respondent "1"
            // and, through WriteHbu, gets fit 1/7 in the input file.
            var hbu = WriteHbu(model, utilities.Select((u, i) => (i + 1, u)).ToArray());
            // calib.txt and out.hbu sit beside the temporary input file; File.WriteAllText
            // replaces any earlier calib.txt there.
            var calib = Path.Combine(Path.GetDirectoryName(hbu), "calib.txt");
            var output = Path.Combine(Path.GetDirectoryName(hbu), "out.hbu");
            File.WriteAllText(calib, calibration);
            // The 1 and 5 are the rating scale bounds; in the traced numbers below, ratings map to
            // 0..1 as (rating - 1) / 4, so 5 becomes 1 and 3 becomes 0.5.
            var result = new CbcUtilityCalibrate().Calibrate(calib, hbu, output, 1, 5, defaults, null, token);
            // The output file is opened only on Success, so failed or canceled runs return a null
            // provider and callers may read only Result.
            return (result, result.Status == OperationResultStatus.Success ? new LegacyUtilityFileDataProvider(output) : null);
        }

        /// <summary>
        /// Blocks on the asynchronous read so each test can assert on the record directly.
        /// </summary>
        private static UtilityRecord Get(LegacyUtilityFileDataProvider provider, string id) => provider.GetUtilitiesAsync(id, CancellationToken.None).Result;

        /// <summary>
        /// Six utilities per respondent for this model: two levels of A, three of B, then the none
        /// value last.
        /// </summary>
        private static IAttributeModel TwoByThree() => TestModels.New().AddCategorical("A", 2).AddCategorical("B", 3);

        [Fact]
        public void Provider_ReadsModelAndRespondentsOfWrittenFile()
        {
            var model = TestModels.New().AddCategorical("Brand", 3).Add("Price", AttributeCodingMethod.LinearFunction, 10, 20, 30)
                                        .Add("Skip", AttributeCodingMethod.DotsumSensitivity, 1, 2).AddCategorical("Color", 2).Interact(0, 3);
            // Each respondent gets 13 values offset by its id, so a record read for one id cannot
            // match another's.
            double[] Utilities(int id) => Enumerable.Range(0, 13).Select(i => (i + id) / 3.0).ToArray();
            var file = WriteHbu(model, (7, Utilities(7)), (3, Utilities(3)), (12, Utilities(12)));

            var provider = new LegacyUtilityFileDataProvider(file);

            var read = provider.Model;
            // Only Price keeps its label on read-back; the other attributes come back as
            // AttributeN by position. Categorical levels come back as Name_n, while the linear
            // attribute's levels become LevelN.
            Assert.Equal(new[] { "Attribute1", "Price", "Attribute3", "Attribute4" }, read.Select(a => a.Label));
            Assert.Equal(new[] { "Brand_1", "Brand_2", "Brand_3" }, read[0].Select(l => l.Label));
            Assert.Equal(new[] { "Level1", "Level2", "Level3" }, read[1].Select(l => l.Label));
            Assert.Equal(new[] { "Color_1", "Color_2" }, read[3].Select(l => l.Label));
            Assert.Equal(new double[] { 1, 2 }, read[3].Select(l => l.Value));
            Assert.Equal(2, read[2].Count);
            Assert.Equal(new[] { AttributeCodingMethod.CategoricalCoding, AttributeCodingMethod.LinearFunction, AttributeCodingMethod.DotsumSensitivity, AttributeCodingMethod.CategoricalCoding },
                         Enumerable.Range(0, 4).Select(a => read.AttributeCodingMethods[a]));
            Assert.Equal((0, 3), (read.Interactions.Single().Attribute1, read.Interactions.Single().Attribute2));
            Assert.True(provider.ContainsNoneParameter);
            Assert.Equal(3, provider.RespondentCount);
            Assert.Equal(13, provider.UtilityCount);
            // Ids come back in file order, 7, 3, 12, not sorted.
            Assert.Equal(new[] { "7", "3", "12" }, provider.GetRespondentIdsAsync(CancellationToken.None).Result);
            var record = Get(provider, "3");
            // The fit is the 3/7 that WriteHbu wrote, and the weight reads back as 1.0.
            Assert.Equal(("3", 3 / 7.0, 1.0), (record.ID, record.Fit, record.Weight));
            Assert.Equal(Utilities(3), record.Utilities);
        }

        [Fact]
        public void Provider_RejectsUnknownIdAndDuplicateRespondent()
        {
            var model = TestModels.New().AddCategorical("A", 2);
            var provider = new LegacyUtilityFileDataProvider(WriteHbu(model, (5, new[] { 1.0, 2, 3 }), (6, new[] { 4.0, 5, 6 })));
            // Asking for an id that was never written throws rather than returning a record.
            Assert.Contains("'9' does not exist", Assert.Throws<Exception>(() => Get(provider, "9")).Message);

            // Header: 2 count lines, 1 matrix line, 3 labels; the second respondent ends on line 10.
            var duplicate = WriteHbu(model, (5, new[] { 1.0, 2, 3 }), (5, new[] { 4.0, 5, 6 }));
            var error = Assert.Throws<Exception>(() => new LegacyUtilityFileDataProvider(duplicate));
            Assert.Contains("duplicate respondent number (5) near or on line 10", error.Message);
        }

        [Fact]
        public void Calibrate_FitsRatingsAndUsesDefaultConceptsForSingleConcept()
        {
            // Respondent 1: concept sums -1, 0, 1 rated 1, 5, 3 (0, 1, 0.5 on 0..1): slope 0.25,
            // bias 0.5, r 0.5. Respondent 2: one concept; the defaults map sums -3 and 3 to 0.05
            // and 0.95: slope 0.15, bias 0.5. The bias is spread over the two attributes, not none.
            const string calibration = "1 3\n2 1 1\n1 1 5\n1 3 3\n2 1\n1 1 4\n";
            // The -3 and 3 are respondent 2's lowest and highest possible concept sums: A's -1
            // plus B's -2, and A's 1 plus B's 2.
            var (result, output) = Calibrate(TwoByThree(), calibration, true, CancellationToken.None,
                new[] { 0.5, -0.5, -0.5, 0, 0.5, 0.2 }, new[] { 1.0, -1, 2, 0, -2, 0.4 });

            Assert.Equal(OperationResultStatus.Success, result.Status);
            Assert.Contains("default calibration concepts for respondent 2.", result.Value);
            Assert.Contains("calibrated for 2 respondents.", result.Value);
            var first = Get(output, "1");
            // The fit is r squared: the r of 0.5 traced above gives 0.25.
            Assert.Equal(0.25, first.Fit, 12);
            // Each level is scaled by the slope 0.25 and gets half the bias, 0.25. For example, A1
            // is 0.5 × 0.25 + 0.25 = 0.375, while the none value 0.2 is only scaled, giving 0.05.
            Assert.Equal(new[] { 0.375, 0.125, 0.125, 0.25, 0.375, 0.05 }, first.Utilities.Select(u => Math.Round(u, 12)));
            var second = Get(output, "2");
            // A respondent calibrated from default concepts gets fit -1 rather than a
            // correlation-based value.
            Assert.Equal(-1, second.Fit);
            // With slope 0.15 and 0.25 of bias per attribute: A1 is 1 × 0.15 + 0.25 = 0.4, B3 is
            // -2 × 0.15 + 0.25 = -0.05, and none is 0.4 × 0.15 = 0.06.
            Assert.Equal(new[] { 0.4, 0.1, 0.55, 0.25, -0.05, 0.06 }, second.Utilities.Select(u => Math.Round(u, 12)));
        }

        [Fact]
        public void Calibrate_LeavesSingleConceptUncalibratedAndFloorsNegativeFit()
        {
            // Respondent 2 rates higher sums lower: negative slope, fit 0.
            const string calibration = "1 1\n1 1 4\n2 2\n1 1 1\n2 3 5\n";
            var utilities = new[] { 1.0, -1, 2, 0, -2, 0.4 };
            var (result, output) = Calibrate(TwoByThree(), calibration, false, CancellationToken.None, utilities, utilities);

            // Without defaults a single concept is not enough, so respondent 1 is written
            // unchanged with fit -1, replacing the 1/7 from the input file.
            Assert.Contains("No calibration data is available for respondent 1.", result.Value);
            Assert.Equal(-1.0, Get(output, "1").Fit);
            Assert.Equal(utilities, Get(output, "1").Utilities);
            // Levels (1,1) sum to 1 + 2 = 3 and are rated 1 (0 on 0..1); levels (2,3) sum to -1 -
            // 2 = -3 and are rated 5 (1). The slope is therefore negative and the fit is floored
            // at 0.
            Assert.Equal(0, Get(output, "2").Fit);
            // The negative slope reverses A's order: input A1 1 above A2 -1 becomes A1 below A2,
            // which shows the utilities were still rescaled.
            Assert.True(Get(output, "2").Utilities[0] < Get(output, "2").Utilities[1]);
        }

        [Fact]
        public void Calibrate_SumsMainEffectsAndEachInteractionInItsBlock()
        {
            // Main effects A 1, 2; interaction A x B cells 1..6 and B x C cells 10..60, row-major
            // by the first attribute's level. Ratings are 1 + 4 sum / 100, so only the right cells
            // fit exactly.
            var model = TestModels.New().AddCategorical("A", 2).AddCategorical("B", 3).AddCategorical("C", 2).Interact(0, 1).Interact(1, 2);
            // Twenty values: A 2, B 3 and C 2 (all but A zero), A x B 6, B x C 6, and none 7.
            var utilities = new double[] { 1, 2, 0, 0, 0, 0, 0, 1, 2, 3, 4, 5, 6, 10, 20, 30, 40, 50, 60, 7 };
            // Sums: (1,1,1) 12, (2,3,2) 68, (1,2,1) 33, (2,1,2) 26.
            const string calibration = "1 4\n1 1 1 1.48\n2 3 2 3.72\n1 2 1 2.32\n2 1 2 2.04\n";
            // The A x B cell is (a - 1) × 3 + b and the B x C cell is (b - 1) × 2 + c. Concept
            // (2,3,2) takes A2 2, cell value 6 and cell value 60, giving 68, rated 1 + 4 × 0.68 =
            // 3.72.
            var (result, output) = Calibrate(model, calibration, false, CancellationToken.None, utilities);

            Assert.Equal(OperationResultStatus.Success, result.Status);
            // The mapping (rating - 1) / 4 turns each rating back into sum / 100, an exact line,
            // so the fit is 1.
            Assert.Equal(1, Get(output, "1").Fit, 12);
        }

        [Fact]
        public void Calibrate_ReportsFailuresAndCancellation()
        {
            const string calibration = "1 2\n1 1 2\n2 2 4\n";
            var u = new[] { 1.0, -1, 2, 0, -2, 0.4 };
            var linear = TestModels.New().AddCategorical("A", 2).Add("P", AttributeCodingMethod.LinearFunction, 1, 2, 3);
            // Expected failures: a model with a linear attribute (four utilities: A 2, P 1, none);
            // two respondents against a file that holds only respondent 1; three level numbers for
            // a two-attribute model; and a respondent with zero concepts.
            var cases = new[]
            {
                (Calibrate(linear, calibration, false, CancellationToken.None, new[] { 1.0, -1, 2, 0.4 }).Result, "linear terms"),
                (Calibrate(TwoByThree(), calibration, false, CancellationToken.None, u, u).Result, "not present in the calibration file"),
                (Calibrate(TwoByThree(), "1 1\n1 1 1 3\n", false, CancellationToken.None, u).Result, "different number of attributes"),
                (Calibrate(TwoByThree(), "1 0\n", false, CancellationToken.None, u).Result, "no calibration concept information"),
            };
            foreach (var (result, message) in cases)
            {
                Assert.Equal(OperationResultStatus.Failed, result.Status);
                Assert.Contains(message, result.Message);
            }

            // A token that is already canceled yields Canceled with a null Value, and so no output
            // provider.
            var canceled = Calibrate(TwoByThree(), calibration, false, new CancellationToken(true), u).Result;
            Assert.Equal((OperationResultStatus.Canceled, null), (canceled.Status, canceled.Value));
        }
    }
}
