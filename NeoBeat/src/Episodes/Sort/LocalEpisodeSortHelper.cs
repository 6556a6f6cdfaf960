using System;
using System.Collections.Generic;
using System.Linq;

namespace NeoBeat.Episodes.Sort
{
    /// <summary>
    /// Sorts the stored episodes by a column. The column's entry in SortColumns gives the
    /// direction (true: descending, the "down" icon) and is toggled afterwards, so the next sort
    /// of that column reverses the order; the page reads the icon before sorting.
    /// </summary>
    public class LocalEpisodeSortHelper : EpisodeSortHelper
    {
        public IEnumerable<EpisodesViewModel> Sort(IEnumerable<EpisodesViewModel> episodes, SortPriority sortPriority)
        {
            var key = sortPriority.ToString();
            var descending = SortColumns[key];
            SortColumns[key] = !descending;
            Func<EpisodesViewModel, object> by;
            switch (sortPriority)
            {
                case SortPriority.OnPatientTime: by = e => e.OnPatientTime; break;
                case SortPriority.ByNeoBeatId: by = e => e.NeoBeatSerialNo ?? ""; break;
                case SortPriority.ByEpisodeId: by = e => e.EpisodeId ?? ""; break;
                case SortPriority.ByClinicalSession: by = e => e.IsClinicalSession; break;
                default: by = e => e.TimeStamp; break;
            }
            return descending ? episodes.OrderByDescending(by) : episodes.OrderBy(by);
        }
    }
}
