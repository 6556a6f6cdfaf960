using System.Collections.Generic;
using Zalrevel.BLE;

namespace Zalrevel.NeoBeat.Forms
{
    /// <summary>
    /// The platform's Bluetooth adapter, scanning for the given advertised names.
    /// </summary>
    public interface IAdapterProvider
    {
        IAdapter GetCurrentAdapter(List<string> scanFilterNameList);
    }
}
