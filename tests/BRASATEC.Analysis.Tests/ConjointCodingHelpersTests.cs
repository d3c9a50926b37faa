using System.Linq;
using BRASATEC.Analysis.Conjoint.Core;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Core.Extensions;
using BRASATEC.Data.VariableCoding.Abstractions;
using Xunit;

namespace BRASATEC.Analysis.Tests
{
    public class ConjointCodingHelpersTests
    {
        /// <summary>
        /// A part-worth attribute of 3 levels, a linear and a log-linear attribute, the part-worth by
        /// linear interaction, and the none utility.
        /// </summary>
        private static IAttributeModel Model() => TestModels.New()
            .AddCategorical("A", 3)
            .Add("B", AttributeCodingMethod.LinearFunction, 10, 20, 30)
            .Add("C", AttributeCodingMethod.StepFunction, 1, 2, 4)
            .Interact(0, 1);

        private static readonly double[] Compact = { 0.4, -0.1, 0.7, -0.2, 0.3, 0.5, 1.5 };

        private static readonly string[] ExpandedLabels = { "A_1", "A_2", "A_3", "B", "C", "A_1 x B", "A_2 x B", "A_3 x B", "NONE" };

        [Fact]
        public void EffectsCodingExpandsToLevelsAndCompressesBack()
        {
            var model = Model();

            var expanded = EffectsCodingHelpers.Expand(Compact, model, true);

            Assert.Equal(new[] { 0.4, -0.1, -0.3, 0.7, -0.2, 0.3, 0.5, -0.8, 1.5 }, expanded.Rounded());
            Assert.Equal(Compact, EffectsCodingHelpers.Compress(expanded, model, true).Rounded());
            Assert.Equal(ExpandedLabels, EffectsCodingHelpers.GetExpandedVariableLabels(model, true, false));
            Assert.Equal(new[] { "1 1 A_1", "1 2 A_2", "2 1 B", "3 1 C", "A_1 x B", "A_2 x B", "NONE" },
                EffectsCodingHelpers.GetCodedVariableLabels(model, true, true));
        }

        [Fact]
        public void DummyTailCodingExpandsWithZeroTailAndCompressesBack()
        {
            var model = Model();

            var expanded = DummyTailCodingHelpers.Expand(Compact, model, true);

            Assert.Equal(new[] { 0.4, -0.1, 0, 0.7, -0.2, 0.3, 0.5, 0, 1.5 }, expanded);
            Assert.Equal(Compact, DummyTailCodingHelpers.Compress(expanded, model, true));
            Assert.Equal(ExpandedLabels, DummyTailCodingHelpers.GetExpandedVariableLabels(model, true, false));
            Assert.Equal(new[] { "A_1", "A_2", "B", "C", "A_1 x B", "A_2 x B", "NONE" },
                DummyTailCodingHelpers.GetCodedVariableLabels(model, true, false));
        }

        [Fact]
        public void EffectsInteractionGridSumsToZeroAlongRowsAndColumns()
        {
            var model = TestModels.New().AddCategorical("A", 3).AddCategorical("B", 2).Interact(0, 1);
            var compact = new[] { 0.2, 0.1, 0.6, 0.5, -0.25 };

            var expanded = EffectsCodingHelpers.Expand(compact, model, false);

            var grid = expanded.Skip(5).ToArray();
            Assert.Equal(new[] { 0.5, -0.5, -0.25, 0.25, -0.25, 0.25 }, grid.Rounded());
            for (int row = 0; row < 3; row++)
            {
                Assert.Equal(0, grid[row * 2] + grid[row * 2 + 1], 10);
            }
            Assert.Equal(0, grid[0] + grid[2] + grid[4], 10);
            Assert.Equal(compact, EffectsCodingHelpers.Compress(expanded, model, false).Rounded());
        }

        [Fact]
        public void CodedParameterCountsMatchTheLayoutsTheHelpersWrite()
        {
            // An excluded attribute in an interaction, and a single-column by single-column
            // interaction ahead of the none value.
            var model = Model()
                .Add("D", AttributeCodingMethod.DotsumSensitivity, 1, 2)
                .Interact(0, 3)
                .Interact(1, 2);
            var compact = new[] { 0.4, -0.1, 0.7, -0.2, 0.3, 0.5, 0.9, 1.5 };

            var expanded = EffectsCodingHelpers.Expand(compact, model, true);

            Assert.Equal(compact.Length, model.GetCodedParameterCount(VariableCodingMethod.EffectsCoding, false, true));
            Assert.Equal(expanded.Length, model.GetCodedParameterCount(VariableCodingMethod.EffectsCoding, true, true));
            Assert.Equal(10, expanded.Length);
            Assert.Equal(new[] { 0.9, 1.5 }, expanded.Skip(8));
            Assert.Equal(compact, EffectsCodingHelpers.Compress(expanded, model, true).Rounded());
            Assert.Equal(expanded.Length, EffectsCodingHelpers.GetExpandedVariableLabels(model, true, false).Count);
            Assert.Equal(compact.Length, EffectsCodingHelpers.GetCodedVariableLabels(model, true, false).Count);
        }

        [Fact]
        public void PriceSensitivityTakesOneSlotInEveryLayout()
        {
            // A price attribute interacting with A: A1 A2, B, C, P, A1xB A2xB, A1xP A2xP, none.
            var model = Model().Add("P", AttributeCodingMethod.PriceSensitivity, 5, 7).Interact(0, 3);
            var compact = new[] { 0.4, -0.1, 0.7, -0.2, 2.0, 0.3, 0.5, 0.6, -0.2, 1.5 };

            var effects = EffectsCodingHelpers.Expand(compact, model, true);
            var dummyTail = DummyTailCodingHelpers.Expand(compact, model, true);

            Assert.Equal(new[] { 0.4, -0.1, -0.3, 0.7, -0.2, 2.0, 0.3, 0.5, -0.8, 0.6, -0.2, -0.4, 1.5 }, effects.Rounded());
            Assert.Equal(new[] { 0.4, -0.1, 0, 0.7, -0.2, 2.0, 0.3, 0.5, 0, 0.6, -0.2, 0, 1.5 }, dummyTail);
            Assert.Equal(compact, EffectsCodingHelpers.Compress(effects, model, true).Rounded());
            Assert.Equal(compact, DummyTailCodingHelpers.Compress(dummyTail, model, true));
            Assert.Equal(effects.Length, EffectsCodingHelpers.GetExpandedVariableLabels(model, true, false).Count);
            Assert.Equal(dummyTail.Length, DummyTailCodingHelpers.GetExpandedVariableLabels(model, true, false).Count);
        }

        [Fact]
        public void ParameterIndexHelpersFindLevelsAndInteractionCellsInEitherOrder()
        {
            var model = TestModels.New()
                .AddCategorical("A", 3)
                .Add("B", AttributeCodingMethod.LinearFunction, 1, 2, 3)
                .AddCategorical("C", 3)
                .Interact(0, 2);

            var effects = new EffectsParameterIndexHelper(model);
            Assert.Equal(1, effects[0, 1]);
            Assert.Equal(2, effects[1, 0]);
            Assert.Equal(EffectsParameterIndexHelper.ParameterIndexNotAvailable, effects[0, 2]);
            Assert.Equal(6, effects[0, 0, 2, 1]);
            Assert.Equal(6, effects[2, 1, 0, 0]);
            Assert.Equal(EffectsParameterIndexHelper.ParameterIndexNotAvailable, effects[2, 0, 0, 2]);

            var dummyFull = new FullDummyParameterIndexHelper(model);
            Assert.Equal(2, dummyFull.GetIndex(0, 2));
            Assert.Equal(3, dummyFull.GetIndex(1, 0));
            Assert.Equal(5, dummyFull.GetIndex(2, 1));
            Assert.Equal(14, dummyFull.GetIndex(0, 2, 2, 1));
            Assert.Equal(14, dummyFull.GetIndex(2, 1, 0, 2));
        }
    }
}
