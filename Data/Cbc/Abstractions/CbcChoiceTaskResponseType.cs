namespace BRASATEC.Data.Cbc.Abstractions
{
    public enum CbcChoiceTaskResponseType
    {
        /// <summary>
        /// One pick, counts or allocations per task.
        /// </summary>
        Single,
        /// <summary>
        /// A best pick (1) and a worst pick (-1) per task.
        /// </summary>
        BestWorstChoice
    }
}
