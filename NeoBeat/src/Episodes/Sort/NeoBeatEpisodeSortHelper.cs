using System;
using System.Collections.Generic;
using System.Linq;
using NeoBeat.Episodes.ViewModel;

namespace NeoBeat.Episodes.Sort
{
    /// <summary>
    /// Sorts the device's episode list by a column. The column's entry in SortColumns gives the
    /// direction (true: descending, the "down" icon) and is toggled afterwards. With
    /// keepLastOrder the list is re-sorted in the direction last applied, without toggling (for
    /// re-filtering a list whose order the user already chose).
    /// </summary>
    public class NeoBeatEpisodeSortHelper : EpisodeSortHelper
    {
        public IEnumerable<NeoBeatFileInfoModel> Sort(IEnumerable<NeoBeatFileInfoModel> files, SortPriority sortPriority, bool keepLastOrder = false)
        {
            var key = sortPriority.ToString();
            var descending = keepLastOrder ? !SortColumns[key] : SortColumns[key];
            if (!keepLastOrder)
            {
                SortColumns[key] = !descending;
            }
            Func<NeoBeatFileInfoModel, long> by;
            switch (sortPriority)
            {
                case SortPriority.OnPatientTime: by = f => f.PatientTime; break;
                case SortPriority.EpisodeStatus: by = f => (long)f.FileStatus * 2 + (f.EpisodeExistsLocally ? 1 : 0); break;
                default: by = f => f.TimeStamp; break;
            }
            return descending ? files.OrderByDescending(by) : files.OrderBy(by);
        }
    }
}
