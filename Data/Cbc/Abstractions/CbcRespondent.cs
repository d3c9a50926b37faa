using System.Collections.Generic;

namespace BRASATEC.Data.Cbc.Abstractions
{
    /// <summary>
    /// One respondent's choice data: the ID, the demographic values and the choice tasks in order.
    /// </summary>
    public class CbcRespondent
    {
        public string ID { get; set; }
        public double[] Demographics { get; set; }
        public IList<CbcChoiceTask> Tasks { get; } = new List<CbcChoiceTask>();
        public int TaskCount => Tasks.Count;
    }
}
