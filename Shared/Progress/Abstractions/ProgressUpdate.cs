namespace BRASATEC.Shared.Progress.Abstractions
{
    /// <summary>
    /// One progress report. Progress is a fraction from 0 to 1, or NaN when the amount of work is
    /// not known.
    /// </summary>
    public class ProgressUpdate
    {
        public ProgressUpdate(double progress, string message, object state = null)
        {
            Progress = progress;
            Message = message;
            State = state;
        }

        /// <summary>
        /// Reports the position of current between min and max as a fraction.
        /// </summary>
        public ProgressUpdate(int current, int min, int max, string message)
            : this(max > min ? (double)(current - min) / (max - min) : double.NaN, message)
        {
        }

        public double Progress { get; }
        public string Message { get; }
        public object State { get; }
    }
}
