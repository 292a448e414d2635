namespace ZenroLix
{
    /// <summary>
    /// How often a <see cref="Schedule"/> runs
    /// </summary>
    public enum Recursion
    {
        /// <summary>
        /// Values are implicit, 0 to 5; None is the enum's default value.
        /// </summary>
        None,
        Once,
        PerMinute,
        Hourly,
        Daily,
        Weekly
    }

    /// <summary>
    /// Result of <see cref="Schedule.Reschedule"/>
    /// </summary>
    public enum RescheduleResult
    {
        rescheduled,
        noMoreInstance,
        error
    }
}
