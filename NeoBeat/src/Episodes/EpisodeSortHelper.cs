/*
 * Maps each sort column name to a descending flag and returns a down or up sort icon for it; an
 * unregistered key throws KeyNotFoundException.
 */
using System.Collections.Generic;
using Zalrevel.NeoBeat.Forms.Util;
using Xamarin.Forms;

namespace NeoBeat.Episodes
{
    public class EpisodeSortHelper
    {
        public Dictionary<string, bool> SortColumns = new Dictionary<string, bool>();

        public Zalrevel.NeoBeat.Forms.Icon GetIconForSortPriority(string key)
        {
            return SortColumns[key] ? Zalrevel.NeoBeat.Forms.Icon.SortVerticalDownBold : Zalrevel.NeoBeat.Forms.Icon.SortVerticalUpBold;
        }
    }
}
