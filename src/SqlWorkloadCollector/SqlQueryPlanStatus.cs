namespace SqlWorkloadCollector
{
    /// <summary>
    /// States a query plan can move through between collections. Unknown is 0, so a field left
    /// unset reads as Unknown rather than New.
    /// </summary>
    internal enum SqlQueryPlanStatus
    {
        Unknown = 0,
        /// <summary>
        /// This plan is new.
        /// </summary>
        New = 1,
        /// <summary>
        /// This is a new plan for an existing query.
        /// </summary>
        Reset = 2,
        /// <summary>
        /// This is an existing plan.
        /// </summary>
        Existing = 3,
        /// <summary>
        /// This plan has been deleted, no query has produced this plan for a long time.
        /// </summary>
        Deleted = 4,
        /// <summary>
        /// This plan existed but was ignored several times, then it was found again.
        /// </summary>
        SkippedAndFoundAgain = 5,
        /// <summary>
        /// This plan existed but was ignored several times, then it was deemed inactive and discarded.
        /// </summary>
        SkippedAndDiscarded = 6
    }
}
