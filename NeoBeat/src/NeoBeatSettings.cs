/*
 * Stores app settings in the CrossSettings key-value store. Each property uses its own name (via
 * nameof) as the key, so renaming a property changes where its value is stored. The alias map and
 * the bonded-device map are kept as JSON strings. Each read of them deserializes a fresh
 * dictionary, so the helper methods read the map, change it, then assign it back.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace NeoBeat {
    public class NeoBeatSettings {
        // ReSharper disable once InconsistentNaming
        private ISettings AppSettings => CrossSettings.Current;

        // ReSharper disable once UnusedMember.Local
        public string GetAlias(string serialNumber) {
            // Dictionary.TryGetValue throws on a null key, so a null serial number is answered
            // with null before the lookup.
            if (serialNumber == null) {
                return null;
            }

            // An unknown serial number gives null rather than an empty string.
            return NeobeatAliases.TryGetValue(serialNumber, out var result) ? result : null;
        }

        /// <summary>
        /// The getter returns a new dictionary on every read, so a change only persists because of
        /// the reassignment below, which re-serializes the whole map.
        /// </summary>
        public void SetAlias(string serialNumber, string alias) {
            var aliases = NeobeatAliases;
            aliases[serialNumber] = alias;
            NeobeatAliases = aliases;
        }

        public bool CompletedFirstLogin {
            get => AppSettings.GetValueOrDefault(nameof(CompletedFirstLogin), false);
            set => AppSettings.AddOrUpdateValue(nameof(CompletedFirstLogin), value);
        } 

        [JsonIgnore]
        // ReSharper disable once ConvertToAutoProperty
        private Dictionary<string, string> NeobeatAliases {
            // The default "{}" makes the first read, before anything is saved, return an empty
            // dictionary instead of null.
            get => JsonConvert.DeserializeObject<Dictionary<string, string>>(AppSettings.GetValueOrDefault(nameof(NeobeatAliases), "{}"));
            set {
                var serializableObject = JsonConvert.SerializeObject(value);
                AppSettings.AddOrUpdateValue(nameof(NeobeatAliases), serializableObject);
            }
        }

        public bool HasNeoBeatBeenBonded(string serialNumber) {
            // Null and empty serial numbers both count as not bonded.
            if (string.IsNullOrEmpty(serialNumber)){
                return false;
            }

            // Only the key's presence matters; the stored timestamp is discarded.
            return BondedNeoBeats.TryGetValue(serialNumber, out long _);
        }

        public void MarkNeoBeatAsHasBonded(string serialNumber, long timeStamp) {
            var bondedNeoBeats = BondedNeoBeats;
            // Marking a device that is already stored overwrites its earlier timestamp.
            bondedNeoBeats[serialNumber] = timeStamp;
            BondedNeoBeats = bondedNeoBeats;
        }

        public void RemoveBondedNeoBeat(string serialNumber) {
            var bondedNeoBeats = BondedNeoBeats;
            // Removing a serial number that is not in the map leaves the map unchanged and still
            // rewrites it.
            bondedNeoBeats.Remove(serialNumber);
            BondedNeoBeats = bondedNeoBeats;
        }

        [JsonIgnore]
        // ReSharper disable once MemberCanBePrivate.Global
        public Dictionary<string, long> BondedNeoBeats {
            get => JsonConvert.DeserializeObject<Dictionary<string, long>>(AppSettings.GetValueOrDefault(nameof(BondedNeoBeats), "{}"));
            set {
                var serializableObject = JsonConvert.SerializeObject(value);
                AppSettings.AddOrUpdateValue(nameof(BondedNeoBeats), serializableObject);
            }
        }

        public string DeviceId {
            // Stays null until a value has been set.
            get => AppSettings.GetValueOrDefault(nameof(DeviceId), null);
            set => AppSettings.AddOrUpdateValue(nameof(DeviceId), value);
        }

        public bool IsInDebugMode {
            get => AppSettings.GetValueOrDefault(nameof(IsInDebugMode), false);
            set => AppSettings.AddOrUpdateValue(nameof(IsInDebugMode), value);
        }
    }
}
