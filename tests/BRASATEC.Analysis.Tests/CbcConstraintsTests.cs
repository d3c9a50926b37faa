using System;
using System.Linq;
using BRASATEC.Analysis.Cbc.Constraints;
using BRASATEC.Analysis.Conjoint.Core;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Data.VariableCoding.Abstractions;
using Xunit;

namespace BRASATEC.Analysis.Tests
{
    public class CbcConstraintsTests
    {
        /// <summary>
        /// A part-worth attribute of 3 levels and two linear attributes.
        /// </summary>
        private static IAttributeModel Model() => TestModels.New()
            .AddCategorical("A", 3)
            .Add("B", AttributeCodingMethod.LinearFunction, 1, 2, 3)
            .Add("C", AttributeCodingMethod.LinearFunction, 1, 2, 3);

        private static CbcConstraint[] Constraints() => new CbcConstraint[]
        {
            new CbcLevelConstraint(1, 1, 2),
            new CbcLinearZeroConstraint(2, CbcConstraintComparator.GreaterThan),
            new CbcTwoLinearsConstraint(2, CbcConstraintComparator.GreaterThan, 3)
        };

        [Theory]
        [InlineData(VariableCodingMethod.EffectsCoding, typeof(CbcEffectsConstraintAlgorithm), new[] { -0.5, 0.5, -0.3, 0.2 }, new[] { 0.0001, -0.0001, 0.1001, 0.0999 })]
        [InlineData(VariableCodingMethod.DummyTail, typeof(CbcDummyConstraintAlgorithm), new[] { -0.5, 0.5, -0.3, 0.2 }, new[] { 0.0001, -0.0001, 0.1001, 0.0999 })]
        [InlineData(VariableCodingMethod.DummyFull, typeof(CbcDummyFullConstraintAlgorithm), new[] { -0.3, 0.7, 0.2, -0.3, 0.2 }, new[] { 0.0001, -0.0001, 0.1001, 0.0999, 0 })]
        public void FactoryAlgorithmsEnforceLevelLinearZeroAndTwoLinears(VariableCodingMethod coding, Type algorithmType, double[] utilities, double[] expected)
        {
            var algorithm = CbcConstraintAlgorithmFactory.CreateConstraintAlgorithm(coding, Model(), utilities.Length, Constraints());

            Assert.IsType(algorithmType, algorithm);
            Assert.Equal(expected, algorithm.Constrain(utilities).Rounded());
        }

        [Fact]
        public void DummyAlgorithmReadsAPriceAttributeAsOneValue()
        {
            var model = TestModels.New().AddCategorical("A", 3).Add("P", AttributeCodingMethod.PriceSensitivity, 5, 7);
            var algorithm = CbcConstraintAlgorithmFactory.CreateConstraintAlgorithm(VariableCodingMethod.DummyTail, model, 3,
                new[] { new CbcLinearZeroConstraint(2, CbcConstraintComparator.LessThan) });

            Assert.Equal(new[] { 0.2, 0.1, -0.4 }, algorithm.Constrain(new[] { 0.2, 0.1, -0.4 }).Rounded());
        }

        [Fact]
        public void FactoryRefusesACodingWithoutAlgorithm()
        {
            Assert.Throws<CbcConstraintException>(() => CbcConstraintAlgorithmFactory.CreateConstraintAlgorithm(VariableCodingMethod.None, Model(), 4));
        }

        [Theory]
        [InlineData(VariableCodingMethod.DummyTail)]
        [InlineData(VariableCodingMethod.DummyFull)]
        public void DummyAlgorithmsRejectAConstraintOnAnInteractingAttribute(VariableCodingMethod coding)
        {
            var model = Model().AddCategorical("D", 2).Interact(3, 0);

            var e = Assert.Throws<Exception>(() => CbcConstraintAlgorithmFactory.CreateConstraintAlgorithm(coding, model, 6, new[] { new CbcLevelConstraint(1, 1, 2) }));
            Assert.Contains("interactions", e.Message);
        }

        [Theory]
        [InlineData(VariableCodingMethod.EffectsCoding)]
        [InlineData(VariableCodingMethod.DummyTail)]
        [InlineData(VariableCodingMethod.DummyFull)]
        public void ConstraintsThatCannotBeMetThrow(VariableCodingMethod coding)
        {
            var algorithm = CbcConstraintAlgorithmFactory.CreateConstraintAlgorithm(coding, Model(), 5,
                new[] { new CbcLevelConstraint(1, 1, 2), new CbcLevelConstraint(1, 2, 1) });

            Assert.Throws<CbcConstraintException>(() => algorithm.Constrain(new[] { 0.1, 0.2, 0.3, 0.4, 0.5 }));
        }

        [Fact]
        public void EffectsLevelConstraintHoldsInEveryCellOfAnInteraction()
        {
            var model = TestModels.New().AddCategorical("A", 3).AddCategorical("B", 3).Interact(0, 1);
            var utilities = new[] { -0.2, 0.1, 0.3, -0.1, 0.6, -0.4, 0.2, 0.1 };
            var algorithm = CbcConstraintAlgorithmFactory.CreateConstraintAlgorithm(VariableCodingMethod.EffectsCoding, model, utilities.Length, new[] { new CbcLevelConstraint(1, 1, 2) });

            var expanded = EffectsCodingHelpers.Expand(algorithm.Constrain(utilities), model, false);

            for (int b = 0; b < 3; b++)
            {
                Assert.True(expanded[0] + expanded[3 + b] + expanded[6 + b] > expanded[1] + expanded[3 + b] + expanded[9 + b]);
            }
            Assert.Equal(0, expanded.Skip(6).Sum(), 10);
        }

        [Fact]
        public void EffectsLinearZeroConstraintHoldsAtEveryLevelOfAnInteractingAttribute()
        {
            var model = TestModels.New()
                .Add("A", AttributeCodingMethod.LinearFunction, 1, 2, 3)
                .AddCategorical("B", 2)
                .Interact(0, 1);
            var utilities = new[] { 0.1, 0.2, -0.5, 0.1 };
            var algorithm = CbcConstraintAlgorithmFactory.CreateConstraintAlgorithm(VariableCodingMethod.EffectsCoding, model, utilities.Length,
                new[] { new CbcLinearZeroConstraint(1, CbcConstraintComparator.GreaterThan) });

            var expanded = EffectsCodingHelpers.Expand(algorithm.Constrain(utilities), model, false);

            for (int b = 0; b < 2; b++)
            {
                Assert.True(expanded[0] + expanded[3 + b] >= -1e-12);
            }
        }
    }
}
