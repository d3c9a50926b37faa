namespace BRASATEC.Data.Cbc.Abstractions
{
    /// <summary>
    /// The task filters of a study, indexed by task position.
    /// </summary>
    public interface ICbcChoiceTaskListItemList
    {
        ICbcChoiceTaskListItem this[int index] { get; }
    }

    public interface ICbcChoiceTaskListItem
    {
        /// <summary>
        /// False when the task is left out of the analysis.
        /// </summary>
        bool IncludeTask { get; }
    }
}
