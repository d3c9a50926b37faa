/*
 * Lists the outcomes an operation result can report.
 */
namespace BRASATEC.Shared.OperationResult
{
    public enum OperationResultStatus
    {
        Success,
        Warning,
        Failed,
        Canceled
    }
}
