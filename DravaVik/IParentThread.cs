namespace DravaVik
{
    /// <summary>
    /// The thread that owns a worker loop; the loop ends when it is no longer running
    /// </summary>
    public interface IParentThread
    {
        /// <summary>
        /// Polled by JobRunner between jobs and after each sleep slice; returning false makes it
        /// leave the job loop.
        /// </summary>
        bool IsStillRunning();
    }
}
