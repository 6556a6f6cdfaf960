/*
 * Listener told of a command's future-action value changing, with an int and CommandRow, or
 * resetting.
 */
using System;

namespace NeoBeat.VisibleNeoBeat.NeoBeatConfig
{
    public interface IValueChangeListener
    {
        void FutureActionValueChanged(Tuple<int, ConfigRow.CommandRow> tuple);

        void FutureActionValueReset(int commandId);

    }
}
