/*
 * Seven sort options, from date through clinical session, with default zero-based values.
 */
namespace NeoBeat.Episodes
{
    public enum SortPriority
    {
        ByDate,
        ByDuration,
        OnPatientTime,
        EpisodeStatus,
        ByNeoBeatId,
        ByEpisodeId,
        ByClinicalSession
    }
}
