// Stand-in for the ConditionalConfigSync plug-in. The sync itself runs over the game's network to its
// server and is not rebuilt: this only keeps what it is handed, where a caller can read it.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    public enum ModRequirementMode { AllOptionalClientsCanJoin }

    public enum ConfigSyncMode { ServerAndObservers }

    public class ConfigSync
    {
        public ConfigSync(string name) { Name = name; }

        public string Name { get; }
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }
        public ModRequirementMode ModRequirementMode { get; set; }

        /// <summary>The entry that decides whether the server-controlled entries can be changed locally.</summary>
        public ConfigEntry<bool> LockingEntry { get; private set; }

        /// <summary>The server-controlled entries, with the mode each was registered in.</summary>
        public Dictionary<object, ConfigSyncMode> ConfigEntries { get; } = new Dictionary<object, ConfigSyncMode>();

        public void AddLockingConfigEntry(ConfigEntry<bool> entry) => LockingEntry = entry;

        public void AddConfigEntry<T>(ConfigEntry<T> entry, ConfigSyncMode mode) => ConfigEntries[entry] = mode;
    }
}
