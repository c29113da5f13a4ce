/*
 * Lists the phases a query-statistics collection can report: waiting, collecting, writing or
 * processing.
 */
namespace SqlWorkloadCollector
{
    internal enum SqlQueryStatCollectionActivity
    {
        Unknown = 0,
        Waiting = 1,
        Collecting = 2,
        Writing = 3,
        Processing = 4,
    }
}
