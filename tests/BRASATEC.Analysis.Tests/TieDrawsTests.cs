/*
 * Runs the CBC tie steps end to end: CbcTieDraws on expanded draws from a CSV provider and
 * StanCbcTieDraws on compact Stan draws. Each step constrains every draw, averages a respondent's
 * draws, writes a .hbu and a CSV, and returns a text report. Helpers write the draw files into
 * fresh temp folders. ReadHbu reads the .hbu back with LegacyUtilityFileReader, so the averages
 * are compared after rounding to 10 decimals. The report is checked for the share of draws that
 * broke each constraint, and the failure and cancellation paths are checked for their
 * OperationResult status.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BRASATEC.Analysis.Cbc.Constraints;
using BRASATEC.Analysis.Cbc.TieDraws;
using BRASATEC.Analysis.Utilities.Providers.Draws.Csv;
using BRASATEC.Analysis.Utilities.Providers.Draws.Stan;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Files.Readers.Conjoint.LegacyHbu;
using BRASATEC.Shared.OperationResult;
using BRASATEC.Shared.Progress.Abstractions;
using Xunit;

namespace BRASATEC.Analysis.Tests
{
    public class TieDrawsTests
    {
        /// <summary>
        /// A Progress with no handler, shared by every CbcTieDraws run; the Stan runs pass null
        /// instead.
        /// </summary>
        private static readonly IProgress<ProgressUpdate> Progress = new Progress<ProgressUpdate>();

        /// <summary>
        /// A draws CSV (id, draw, fit, utilities) of one line per draw, in the invariant culture.
        /// </summary>
        private static CsvFileDrawsUtilitiesProvider Draws(params (string Id, int Draw, double[] Utilities)[] draws)
        {
            // The header names one u column per value of the first draw, so the call needs at
            // least one draw and every draw should have that many values; every line's fit is
            // fixed at 0.5.
            var file = TestModels.TempFile("draws.csv");
            // "R" formatting round-trips each double, so the provider reads back exactly the value
            // written.
            File.WriteAllLines(file, new[] { "id,draw,fit," + string.Join(",", draws[0].Utilities.Select((u, i) => $"u{i + 1}")) }
                .Concat(draws.Select(d => $"{d.Id},{d.Draw},0.5," + string.Join(",", d.Utilities.Select(u => u.ToString("R", CultureInfo.InvariantCulture))))));
            return new CsvFileDrawsUtilitiesProvider(file, CultureInfo.InvariantCulture, CancellationToken.None);
        }

        /// <summary>
        /// A Stan output CSV of respondent 1's draws, with comment lines and other columns.
        /// </summary>
        private static StanFileDrawsUtilitiesProvider StanDraws(params double[][] draws)
        {
            // All draws belong to respondent 1, as beta.1.k columns between an lp__ of -10 and a
            // sigma of 3, and each data row is followed by a comment line, so the reader must skip
            // comments and ignore the other columns.
            var file = TestModels.TempFile("stan.csv");
            File.WriteAllLines(file, new[] { "# Stan output", "lp__," + string.Join(",", draws[0].Select((u, i) => $"beta.1.{i + 1}")) + ",sigma" }
                .Concat(draws.SelectMany(d => new[] { "-10," + string.Join(",", d.Select(u => u.ToString("R", CultureInfo.InvariantCulture))) + ",3", "# adaptation" })));
            return new StanFileDrawsUtilitiesProvider(file, CultureInfo.InvariantCulture, CancellationToken.None);
        }

        /// <summary>
        /// The utilities of each respondent in the .hbu file, by respondent number.
        /// </summary>
        private static double[][] ReadHbu(string file)
        {
            // ReadHeader must run first to move past the header. Its values are discarded, and
            // only each respondent's utilities are kept, in file order.
            using (var reader = new LegacyUtilityFileReader(file))
            {
                int attributes = 0, respNum = 0;
                int[] levels = null;
                AttributeCodingMethod[] methods = null;
                int[][] interactions = null;
                string[] labels = null;
                bool none = false;
                double fit = 0;
                double[] utilities = null;
                reader.ReadHeader(ref attributes, ref levels, ref methods, ref interactions, ref labels, ref none);
                var result = new System.Collections.Generic.List<double[]>();
                while (reader.ReadNextRespondent(ref respNum, ref fit, ref utilities))
                {
                    result.Add(utilities);
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Ties one draw of respondent 1, compact for StanCbcTieDraws or expanded for CbcTieDraws,
        /// with no none utility, and returns the utilities written to the .hbu file.
        /// </summary>
        private static double[] TieDrawsOfOneRespondent(bool stan, IAttributeModel model, CbcConstraint[] constraints, double[] compact, double[] expanded)
        {
            var hbu = TestModels.TempFile("tied.hbu");
            var csv = TestModels.TempFile("tied.csv");

            OperationResult<string> result;
            // The Stan path gets the compact draw and null progress, the CSV path the expanded
            // draw. A theory passes both encodings of one draw and expects the same tied result.
            if (stan)
            {
                using var draws = StanDraws(compact);
                result = new StanCbcTieDraws(model, false, constraints).RunAsync(draws, hbu, csv, CultureInfo.InvariantCulture, null, CancellationToken.None).Result;
            }
            else
            {
                using var draws = Draws(("1", 1, expanded));
                result = new CbcTieDraws(model, false, constraints).RunAsync(draws, hbu, csv, CultureInfo.InvariantCulture, Progress, CancellationToken.None).Result;
            }

            // The status is checked before the .hbu is read; only respondent 1 exists, hence index
            // 0.
            Assert.Equal(OperationResultStatus.Success, result.Status);
            return ReadHbu(hbu)[0];
        }

        /// <summary>
        /// A part-worth attribute of 3 levels interacting with a linear one, a second linear
        /// attribute, and none. The expanded draw: A1 A2 A3, B, C, A1xB A2xB A3xB, none.
        /// </summary>
        private static IAttributeModel Model() => TestModels.New()
            .AddCategorical("A", 3)
            .Add("B", AttributeCodingMethod.LinearFunction, 1, 2, 3)
            .Add("C", AttributeCodingMethod.LinearFunction, 1, 2, 3)
            .Interact(0, 1);

        /// <summary>
        /// Attribute numbers are 1-based: A's level 1 above its level 2, B above zero, and B above
        /// C. The report shows these as "1, 1 &gt; 2", "2 &gt; zero" and "2 &gt; 3".
        /// </summary>
        private static CbcConstraint[] Constraints() => new CbcConstraint[]
        {
            new CbcLevelConstraint(1, 1, 2),
            new CbcLinearZeroConstraint(2, CbcConstraintComparator.GreaterThan),
            new CbcTwoLinearsConstraint(2, CbcConstraintComparator.GreaterThan, 3)
        };

        [Fact]
        public void CbcTieDrawsConstrainsEveryDrawAndWritesTheAverages()
        {
            // Respondent 1's second draw breaks all three constraints (A1 -0.2 below A2 0.2, B
            // -0.3 below zero and below C 0.2), while respondent 2's two identical draws already
            // meet them.
            using var draws = Draws(
                ("1", 1, new[] { 0.5, -0.2, -0.3, 0.4, 0.1, 0.1, -0.05, -0.05, 1.0 }),
                ("1", 2, new[] { -0.2, 0.2, 0, -0.3, 0.2, 0.1, 0.2, -0.3, 0 }),
                ("2", 1, new[] { 0.3, 0.1, -0.4, 0.2, 0.1, 0, 0, 0, 2.0 }),
                ("2", 2, new[] { 0.3, 0.1, -0.4, 0.2, 0.1, 0, 0, 0, 2.0 }));
            var hbu = TestModels.TempFile("tied.hbu");
            var csv = TestModels.TempFile("tied.csv");

            var result = new CbcTieDraws(Model(), true, Constraints())
                .RunAsync(draws, hbu, csv, CultureInfo.InvariantCulture, Progress, CancellationToken.None).Result;

            Assert.Equal(OperationResultStatus.Success, result.Status);
            // Each value is the mean of a respondent's two tied draws: NONE's 0.5 is (1.0 + 0) /
            // 2, and A1xB's 0.05 is (0.1 + 0) / 2 with draw 2's term ending at 0.
            var expected = new[] { 0.25005, -0.10005, -0.15, 0.25005, 0.09995, 0.05, -0.025, -0.025, 0.5 };
            var utilities = ReadHbu(hbu);
            Assert.Equal(2, utilities.Length);
            Assert.Equal(expected, utilities[0].Rounded());
            // Respondent 2 comes back as its draw, since both draws are equal and meet every
            // constraint.
            Assert.Equal(new[] { 0.3, 0.1, -0.4, 0.2, 0.1, 0, 0, 0, 2.0 }, utilities[1].Rounded());
            var lines = File.ReadAllLines(csv);
            Assert.Equal("Respondent,Fit Statistic (RLH),A_1,A_2,A_3,B,C,A_1 x B,A_2 x B,A_3 x B,NONE", lines[0]);
            // One header line plus one line per respondent; the fit column carries the 0.5 that
            // every draw was given.
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("1,0.5,", lines[1]);
            Assert.Contains("There were 2 respondents processed.", result.Value);
            // Each constraint was broken in 1 of the 4 draws, all in respondent 1's second draw,
            // hence 25.0 percent.
            Assert.Contains("\n1, 1 > 2\t\t      25.0", result.Value);
            Assert.Contains("\n2 > zero\t\t      25.0", result.Value);
            Assert.Contains("\n2 > 3\t\t      25.0", result.Value);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TieDrawsFindTheTermsOfALaterInteraction(bool stan)
        {
            // Interactions (0,1) and (2,3): the C x D terms follow the four A x B terms.
            var model = TestModels.New().AddCategorical("A", 2).AddCategorical("B", 2).AddCategorical("C", 2).AddCategorical("D", 3)
                .Interact(0, 1).Interact(2, 3);
            // D's constraint reaches the C x D terms from the higher attribute of the pair.
            var constraints = new[] { new CbcLevelConstraint(3, 1, 2), new CbcLevelConstraint(4, 1, 2) };
            // Both arrays encode one draw: the compact effects A, B, C, D1 D2, AxB, CxD1 CxD2
            // expand to 19 values. The AxB effect 0.4 becomes 0.4, -0.4, -0.4, 0.4, and the CxD
            // effects 0 and 0.3 become 0, 0.3, -0.3, 0, -0.3, 0.3.
            var u = TieDrawsOfOneRespondent(stan, model, constraints, new[] { 0, 0, -0.1, -0.1, 0.1, 0.4, 0, 0.3 },
                new[] { 0, 0, 0, 0, -0.1, 0.1, -0.1, 0.1, 0, 0.4, -0.4, -0.4, 0.4, 0, 0.3, -0.3, 0, -0.3, 0.3 });
            // The A x B terms at indices 9 to 12 stay as given, since neither constraint names A
            // or B.
            Assert.Equal(new[] { 0.4, -0.4, -0.4, 0.4 }, u.Skip(9).Take(4).Rounded());
            // C's level 1 must beat level 2 at every level d of D: C1 plus C1xD(d), at 4 and 13+d,
            // against C2 plus C2xD(d), at 5 and 16+d. The input breaks this: at d = 0, -0.1 + 0 is
            // below 0.1 + 0.
            for (int d = 0; d < 3; d++)
            {
                Assert.True(u[4] + u[13 + d] > u[5] + u[16 + d]);
            }
            // D's level 1 must beat level 2 at each level c of C, reading the C x D1 term at 13+3c
            // and the C x D2 term at 14+3c.
            for (int c = 0; c < 2; c++)
            {
                Assert.True(u[6] + u[13 + 3 * c] > u[7] + u[14 + 3 * c]);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TieDrawsHoldAPriceAttributeAsOneValue(bool stan)
        {
            // The price attribute keeps a single value in both layouts, so the expanded draw has
            // three values and the compact draw two.
            var model = TestModels.New().AddCategorical("A", 2).Add("P", AttributeCodingMethod.PriceSensitivity, 5, 7);
            var constraints = new[] { new CbcLinearZeroConstraint(2, CbcConstraintComparator.LessThan) };
            // P's 0.3 breaks the less-than-zero constraint and comes back as 0, while A's effect
            // 0.2 expands to 0.2 and -0.2 unchanged.
            Assert.Equal(new[] { 0.2, -0.2, 0 }, TieDrawsOfOneRespondent(stan, model, constraints, new[] { 0.2, 0.3 }, new[] { 0.2, -0.2, 0.3 }).Rounded());
        }

        [Fact]
        public void CbcTieDrawsRefusesAWrongUtilityCountAndStopsWhenCanceled()
        {
            // Model() lays out 9 expanded values, so a draw of 2 utilities makes the run return
            // Failed with a message naming the count, rather than throw.
            using var wrong = Draws(("1", 1, new[] { 0.1, 0.2 }));
            var result = new CbcTieDraws(Model(), true, Constraints())
                .RunAsync(wrong, TestModels.TempFile("a.hbu"), TestModels.TempFile("a.csv"), CultureInfo.InvariantCulture, Progress, CancellationToken.None).Result;
            Assert.Equal(OperationResultStatus.Failed, result.Status);
            Assert.Contains("contains 2 utilities", result.Message);

            using var draws = Draws(("1", 1, new double[9]), ("2", 1, new double[9]));
            // An already cancelled token yields a Canceled result instead of an exception; the
            // all-zero draws are otherwise well formed.
            var canceled = new CbcTieDraws(Model(), true, Constraints())
                .RunAsync(draws, TestModels.TempFile("b.hbu"), TestModels.TempFile("b.csv"), CultureInfo.InvariantCulture, Progress, new CancellationToken(true)).Result;
            Assert.Equal(OperationResultStatus.Canceled, canceled.Status);
        }

        [Fact]
        public void StanCbcTieDrawsExpandsConstrainsAndAveragesCompactDraws()
        {
            // Compact effects draws: A1 A2, B, A1xB A2xB, none.
            using var draws = StanDraws(new[] { -0.2, 0.2, 0.4, 0.1, -0.05, 1 }, new[] { 0.5, -0.2, -0.1, 0.3, -0.2, 0 });
            var hbu = TestModels.TempFile("stan.hbu");
            var csv = TestModels.TempFile("stan.csv");
            var model = TestModels.New().AddCategorical("A", 3).Add("B", AttributeCodingMethod.LinearFunction, 1, 2, 3).Interact(0, 1);

            var result = new StanCbcTieDraws(model, true, new CbcConstraint[] { new CbcLevelConstraint(1, 1, 2), new CbcLinearZeroConstraint(2, CbcConstraintComparator.GreaterThan) })
                .RunAsync(draws, hbu, csv, CultureInfo.InvariantCulture, null, CancellationToken.None).Result;

            Assert.Equal(OperationResultStatus.Success, result.Status);
            // Draw 1 ties levels 1 and 2 of A at 0.0001 and -0.0001. Draw 2 clamps B's worth at
            // A's levels, 0.2, -0.3 and -0.2, to 0.2, 0 and 0: B becomes their mean, the
            // interaction terms what is left.
            var expected = new[] { 0.25005, -0.10005, -0.15, (0.4 + 0.2 / 3) / 2, (0.1 + 0.4 / 3) / 2, (-0.05 - 0.2 / 3) / 2, (-0.05 - 0.2 / 3) / 2, 0.5 };
            Assert.Equal(expected.Rounded(), ReadHbu(hbu)[0].Rounded());
            Assert.Equal("Respondent,Fit Statistic (RLH),A_1,A_2,A_3,B,A_1 x B,A_2 x B,A_3 x B,NONE", File.ReadLines(csv).First());
            // Stan draws report a fit of -1, so the CSV's fit column shows -1.
            Assert.StartsWith("1,-1,", File.ReadLines(csv).Last());
            // Each constraint was broken in one of the two draws, hence 50.0 percent.
            Assert.Contains("\n1, 1 > 2\t\t      50.0", result.Value);
            Assert.Contains("\n2 > zero\t\t      50.0", result.Value);
        }
    }
}
