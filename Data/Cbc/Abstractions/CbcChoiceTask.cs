using System;
using System.Linq;

namespace BRASATEC.Data.Cbc.Abstractions
{
    /// <summary>
    /// One choice task: its concepts, each one value per attribute (the 1-based level, 0 when the
    /// attribute is absent), and one response per concept (1 for a single choice, counts or
    /// allocations, or 1 best and -1 worst).
    /// </summary>
    public class CbcChoiceTask
    {
        private readonly double[][] _concepts;

        public CbcChoiceTask(double[][] concepts, double[] responses, int noneConceptIndex = -1, CbcDualNoneResponse dualResponseChoice = CbcDualNoneResponse.Missing)
        {
            _concepts = concepts;
            Responses = responses;
            NoneConceptIndex = noneConceptIndex;
            DualResponseChoice = dualResponseChoice;
        }

        public double[] this[int concept] => _concepts[concept];

        public int NumConcepts => _concepts.Length;

        public double[] Responses { get; }

        /// <summary>
        /// The position of the none concept, -1 when the task has none.
        /// </summary>
        public int NoneConceptIndex { get; }

        public bool HasNoneConcept => NoneConceptIndex >= 0;

        public CbcDualNoneResponse DualResponseChoice { get; }

        public bool HasResponse => Responses.Any(r => r != 0);

        public bool HasBestWorstResponse => Responses.Contains(1) && Responses.Contains(-1);

        public bool HasResponseExcludingNone => Responses.Where((r, i) => i != NoneConceptIndex).Any(r => r != 0);

        /// <summary>
        /// The task without its none concept and that concept's response.
        /// </summary>
        public CbcChoiceTask CopyWithoutNone()
        {
            var keep = Enumerable.Range(0, NumConcepts).Where(i => i != NoneConceptIndex).ToArray();
            return new CbcChoiceTask(keep.Select(i => (double[])_concepts[i].Clone()).ToArray(), keep.Select(i => Responses[i]).ToArray(), -1, DualResponseChoice);
        }

        /// <summary>
        /// The task with its worst (-1) responses set to 0.
        /// </summary>
        public CbcChoiceTask CopyWithoutWorst()
        {
            return CopyWithResponses(r => r == -1 ? 0 : r);
        }

        /// <summary>
        /// The task with its best (1) responses set to 0.
        /// </summary>
        public CbcChoiceTask CopyWithoutBest()
        {
            return CopyWithResponses(r => r == 1 ? 0 : r);
        }

        private CbcChoiceTask CopyWithResponses(Func<double, double> response)
        {
            return new CbcChoiceTask(_concepts.Select(c => (double[])c.Clone()).ToArray(), Responses.Select(response).ToArray(), NoneConceptIndex, DualResponseChoice);
        }
    }
}
