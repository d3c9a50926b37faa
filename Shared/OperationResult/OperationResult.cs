namespace BRASATEC.Shared.OperationResult
{
    /// <summary>
    /// The outcome of an operation: its status and an optional message for the user.
    /// </summary>
    public class OperationResult
    {
        public OperationResult(OperationResultStatus status = OperationResultStatus.Success, string message = null)
        {
            Status = status;
            Message = message;
        }

        public OperationResultStatus Status { get; }
        public string Message { get; }
    }

    /// <summary>
    /// An outcome that also carries the operation's value.
    /// </summary>
    public class OperationResult<T> : OperationResult
    {
        public OperationResult(OperationResultStatus status, string message, T value) : base(status, message)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
