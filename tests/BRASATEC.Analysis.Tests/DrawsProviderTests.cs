/*
 * Checks the three draws providers (a whitespace-separated .dra file, a culture-dependent CSV and
 * a Stan output CSV) by writing small files into fresh temp folders and reading them back through
 * IUtilityDrawsProvider. Read errors and cancellation are expected from the constructors
 * themselves, before any async getter is called. The getters are blocked on with .Result. In the
 * .dra and CSV files, draws are addressed by a zero-based index that follows ascending draw
 * number, whatever order the file lists them in.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BRASATEC.Analysis.Utilities.Abstractions;
using BRASATEC.Analysis.Utilities.Providers.Draws.Csv;
using BRASATEC.Analysis.Utilities.Providers.Draws.Dra;
using BRASATEC.Analysis.Utilities.Providers.Draws.Stan;
using Xunit;

namespace BRASATEC.Analysis.Tests
{
    public class DrawsProviderTests
    {
        /// <summary>
        /// Every call gets its own random folder from TestModels.TempFile, so tests can reuse names
        /// such as "u.dra" without clashing.
        /// </summary>
        private static string Write(string name, params string[] lines)
        {
            var file = TestModels.TempFile(name);
            File.WriteAllLines(file, lines);
            return file;
        }

        /// <summary>
        /// Comparison is exact, so expected doubles must equal what the parser yields; an expected
        /// NaN matches a read NaN, which the CSV test relies on.
        /// </summary>
        private static void AssertDraw(IUtilityDrawsProvider provider, string id, int draw, double fit, params double[] utilities)
        {
            var record = provider.GetDrawAsync(id, draw, CancellationToken.None).Result;
            Assert.Equal(id, record.ID);
            Assert.Equal(fit, record.Fit);
            Assert.Equal(utilities, record.Utilities);
        }

        private static string[] Ids(IUtilityDrawsProvider provider)
        {
            return provider.GetRespondentIdsAsync(CancellationToken.None).Result.ToArray();
        }

        [Fact]
        public void DraProvider_ReadsEachRespondentsDraws_AndDisposeRemovesItsTempFile()
        {
            // Columns are id, draw number, fit, then utilities, split on any run of spaces or
            // tabs. Respondent 7's draw 2 comes first in the file yet is read as index 1, and
            // "1e-3" must parse as 0.001.
            var file = Write("u.dra",
                "7 2 0.6 1.5 -2 0.25",
                "7 1 0.5 1 2 3",
                "12\t1\t0.4\t-1\t-0.5\t4",
                "12  2  0.3  0  1e-3  -4");

            var provider = new DraFileDrawsUtilitiesProvider(file, CancellationToken.None);
            Assert.Equal(UtilityType.Draws, provider.UtilityType);
            Assert.Equal(2, provider.RespondentCount);
            Assert.Equal(2, provider.DrawCount);
            Assert.Equal(3, provider.UtilityCount);
            // The expected order is the file's order of first appearance; ordinal string sorting
            // would put "12" before "7".
            Assert.Equal(new[] { "7", "12" }, Ids(provider));
            AssertDraw(provider, "7", 0, 0.5, 1, 2, 3);
            AssertDraw(provider, "7", 1, 0.6, 1.5, -2, 0.25);
            AssertDraw(provider, "12", 0, 0.4, -1, -0.5, 4);
            AssertDraw(provider, "12", 1, 0.3, 0, 0.001, -4);

            // The private _mmfFileName field is read by reflection, so renaming it breaks this
            // test; the file it names must exist while the provider lives and be gone after
            // Dispose.
            var temp = (string)typeof(DraFileDrawsUtilitiesProvider)
                .GetField("_mmfFileName", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(provider);
            Assert.True(File.Exists(temp));
            provider.Dispose();
            Assert.False(File.Exists(temp));
        }

        [Theory]
        [InlineData("")]
        [InlineData("de-DE")]
        public void CsvProvider_ReadsEachRespondentsDraws_InTheCulture(string cultureName)
        {
            // An empty name gives the invariant culture, whose list separator is a comma; de-DE
            // formats numbers with a decimal comma, so the reader must split and parse with the
            // culture the writer used.
            var culture = new CultureInfo(cultureName);
            string sep = culture.TextInfo.ListSeparator;
            // A NaN value is written as an empty field, which the provider must read back as NaN
            // (see r1's draw 2).
            string Line(string id, params double[] values) =>
                string.Join(sep, new[] { id }.Concat(values.Select(v => double.IsNaN(v) ? "" : v.ToString(culture))));
            // The second id is quoted: it holds the separator and a doubled quote.
            var file = Write("u.csv",
                string.Join(sep, "id", "draw", "fit", "u1", "u2"),
                Line("r1", 1, 0.5, 1.25, -2),
                Line("r1", 2, 0.75, double.NaN, 3.5),
                Line($"\"r\"\"2{sep}x\"", 2, 0.1, 0, 1),
                Line($"\"r\"\"2{sep}x\"", 1, 0.2, -0.5, 1e-4));

            // The utility count of 2 comes from the u1 and u2 header columns. id2's rows list draw
            // 2 first, yet index 0 returns draw 1 with its fit of 0.2.
            using (var provider = new CsvFileDrawsUtilitiesProvider(file, culture, CancellationToken.None))
            {
                Assert.Equal(2, provider.RespondentCount);
                Assert.Equal(2, provider.DrawCount);
                Assert.Equal(2, provider.UtilityCount);
                // The expected id is the field after unquoting: the outer quotes are dropped, the
                // doubled quote collapses to one and the separator is kept.
                string id2 = $"r\"2{sep}x";
                Assert.Equal(new[] { "r1", id2 }, Ids(provider));
                AssertDraw(provider, "r1", 0, 0.5, 1.25, -2);
                AssertDraw(provider, "r1", 1, 0.75, double.NaN, 3.5);
                AssertDraw(provider, id2, 0, 0.2, -0.5, 1e-4);
                AssertDraw(provider, id2, 1, 0.1, 0, 1);
            }
        }

        [Fact]
        public void StanProvider_ReadsTheBetaColumnsOfEachDraw_WithFitMinusOne()
        {
            // Stan writes beta column-major (beta.1.1, beta.2.1, beta.1.2, ...) beside other columns.
            var file = Write("stan.csv",
                "# model = hb",
                "# method = sample",
                "lp__,accept_stat__,beta.1.1,beta.2.1,beta.1.2,beta.2.2,mu.1",
                "# Adaptation terminated",
                "-10.5,0.9,1,2,3,4,9",
                "-11,0.8,1.5,2.5,3.5,4.5,9",
                "-12,0.7,-1,-2,-3,-4,9",
                "# Elapsed Time: 0.1 seconds");

            // Only beta columns count. The respondent and utility counts come from the two indices
            // of beta.r.k, the draw count from the three non-comment data rows, and each id is the
            // first index as text. Every draw reports a fit of -1.
            using (var provider = new StanFileDrawsUtilitiesProvider(file, CultureInfo.InvariantCulture, CancellationToken.None))
            {
                Assert.Equal(UtilityType.Draws, provider.UtilityType);
                Assert.Equal(2, provider.RespondentCount);
                Assert.Equal(3, provider.DrawCount);
                Assert.Equal(2, provider.UtilityCount);
                Assert.Equal(new[] { "1", "2" }, Ids(provider));
                // Draw 0 of respondent 1 takes beta.1.1 and beta.1.2, which are 1 and 3;
                // respondent 2 takes beta.2.1 and beta.2.2, which are 2 and 4.
                AssertDraw(provider, "1", 0, -1, 1, 3);
                AssertDraw(provider, "2", 0, -1, 2, 4);
                AssertDraw(provider, "1", 1, -1, 1.5, 3.5);
                AssertDraw(provider, "2", 2, -1, -2, -4);
            }
        }

        [Fact]
        public void EachProvider_ReportsANonNumberAsAReadError()
        {
            // Each file holds one good row and then a row with "x" where a number belongs.
            var dra = Write("u.dra", "1 1 0.5 1 2", "1 2 0.5 1 x");
            var csv = Write("u.csv", "id,draw,fit,u1", "a,1,0.5,1", "a,2,0.5,x");
            var stan = Write("stan.csv", "lp__,beta.1.1", "-1,2", "-1,x");

            // Assert.Throws matches the exact type, so each provider must throw System.Exception
            // itself, not a subclass.
            Assert.Throws<Exception>(() => new DraFileDrawsUtilitiesProvider(dra, CancellationToken.None));
            var e = Assert.Throws<Exception>(() => new CsvFileDrawsUtilitiesProvider(csv, CultureInfo.InvariantCulture, CancellationToken.None));
            Assert.Contains("Line 3", e.Message);
            Assert.Throws<Exception>(() => new StanFileDrawsUtilitiesProvider(stan, CultureInfo.InvariantCulture, CancellationToken.None));
        }

        [Fact]
        public void EachProvider_StopsOnACancelledToken()
        {
            // The token is cancelled before any call, so each constructor must throw
            // OperationCanceledException exactly (a subclass would fail Assert.Throws) instead of
            // returning a provider.
            var cancelled = new CancellationToken(true);
            var dra = Write("u.dra", "1 1 0.5 1 2", "1 2 0.5 1 3");
            var csv = Write("u.csv", "id,draw,fit,u1", "a,1,0.5,1", "a,2,0.5,3");
            var stan = Write("stan.csv", "lp__,beta.1.1", "-1,2", "-1,3");

            Assert.Throws<OperationCanceledException>(() => new DraFileDrawsUtilitiesProvider(dra, cancelled));
            Assert.Throws<OperationCanceledException>(() => new CsvFileDrawsUtilitiesProvider(csv, CultureInfo.InvariantCulture, cancelled));
            Assert.Throws<OperationCanceledException>(() => new StanFileDrawsUtilitiesProvider(stan, CultureInfo.InvariantCulture, cancelled));
        }
    }
}
