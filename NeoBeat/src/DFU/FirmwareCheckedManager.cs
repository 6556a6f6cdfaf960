/*
 * Remembers, for the life of the process, which device serial numbers have had a firmware check
 * and the flag stored with each, all in one static dictionary. Add keeps only the first flag for a
 * serial, so Remove must come first to replace it. HasOldFirmware returns that stored flag, and
 * null or empty serials are ignored or read as false.
 */
using System.Collections.Generic;

namespace NeoBeat.DFU
{
    public static class FirmwareCheckedManager
    {
        private static readonly Dictionary<string, bool> DidCheckFirmwareCollection = new Dictionary<string, bool>();

        public static void Add(string serialNumber, bool newFirmware)
        {
            if (string.IsNullOrEmpty(serialNumber)) return;

            if (!DidCheckFirmwareCollection.ContainsKey(serialNumber)) DidCheckFirmwareCollection.Add(serialNumber, newFirmware);
        }

        public static void Remove(string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber)) return;

            if (DidCheckFirmwareCollection.ContainsKey(serialNumber)) DidCheckFirmwareCollection.Remove(serialNumber);
        }
        
        public static bool DidCheck(string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber)) return false;

            return DidCheckFirmwareCollection.ContainsKey(serialNumber);
        }
        
        public static bool HasOldFirmware(string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber)) return false;

            // An unknown serial and a stored false both give false; use DidCheck to tell them
            // apart.
            return DidCheckFirmwareCollection.ContainsKey(serialNumber) && DidCheckFirmwareCollection[serialNumber];
        }
    }
}
