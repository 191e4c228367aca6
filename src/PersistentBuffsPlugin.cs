/*
 * Keeps chosen timed status effects across logout and login for the local player. A prefix on
 * Player.Save writes each effect that qualifies into the player's custom data as
 * "hash:duration:elapsed" entries joined by ';'. A postfix on Player.Load takes that entry out
 * into a static pending list. A postfix on Player.OnSpawned re-applies those effects with their
 * remaining time, so Load must run before OnSpawned for anything to be restored. The ObjectDB
 * patches fill the set of consumable effects that KeepMeads checks, and Awake binds the settings
 * and registers them with ConditionalConfigSync when it is installed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using ConditionalConfigSync;
using HarmonyLib;
using UnityEngine;

namespace PersistentBuffs
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(ConfigSyncGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class PersistentBuffsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.drabevex.persistentbuffs";
        public const string PluginName = "Persistent Buffs";
        public const string PluginVersion = "1.0.0";
        internal const string ConfigSyncGuid = "_shudnal.ConditionalConfigSync";

        internal static ManualLogSource Log;
        internal static bool ConfigSyncAvailable;

        private static ConfigEntry<bool> lockConfigurationSetting;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> KeepRested;
        internal static ConfigEntry<bool> KeepMeads;
        internal static ConfigEntry<string> ExtraEffects;
        internal static ConfigEntry<string> ExcludedEffects;
        internal static ConfigEntry<bool> LogEvents;
        private static Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            // The soft dependency means the sync plugin may be absent, so every later call into
            // ConfigSyncCompat is guarded by this flag.
            ConfigSyncAvailable = Chainloader.PluginInfos.ContainsKey(ConfigSyncGuid);

            // Initialize has to run before the Add calls below, because they cast the configSync
            // object it creates.
            if (ConfigSyncAvailable) ConfigSyncCompat.Initialize(PluginGuid, PluginName, PluginVersion);
            else Log.LogInfo("ConditionalConfigSync not found; configuration will not be synced from the server.");

            lockConfigurationSetting = Config.Bind("General", "Lock Configuration", true,
                "If on, the configuration is locked and can be changed by server admins only. Requires ConditionalConfigSync.");
            if (ConfigSyncAvailable) ConfigSyncCompat.AddLockingConfigEntry(lockConfigurationSetting);

            Enabled = BindServerControlled("General", "Enabled", true,
                "Keep the buffs chosen below when you quit or disconnect. Their timers are paused while you are offline and continue when you log back in.");
            KeepRested = BindServerControlled("Buffs", "KeepRested", true,
                "Keep the Rested buff from comfort, with its remaining time.");
            KeepMeads = BindServerControlled("Buffs", "KeepMeads", true,
                "Keep the buffs from meads and other drinkable or edible items that give a status effect, with their remaining time. This also keeps the mead's cooldown, so you cannot drink another of the same kind right after logging back in.");
            ExtraEffects = BindServerControlled("Buffs", "ExtraEffects", "",
                "Comma-separated status effect names (e.g. SE_Something) to keep as well. Only effects with a timer are kept.");
            ExcludedEffects = BindServerControlled("Buffs", "ExcludedEffects", "",
                "Comma-separated status effect names that are never kept, even if they match the settings above.");
            // Bound with Config.Bind rather than BindServerControlled, so each client keeps its
            // own logging choice.
            LogEvents = Config.Bind("Debug", "LogEvents", false,
                "Log the buffs that are saved and restored.");

            harmony = new Harmony(PluginGuid);
            harmony.PatchAll();
        }

        /// <summary>
        /// Binds the entry locally and, only when the sync plugin is present, hands it to the
        /// server so the server's value can override the local one.
        /// </summary>
        private ConfigEntry<T> BindServerControlled<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = Config.Bind(section, key, defaultValue, description);
            if (ConfigSyncAvailable) ConfigSyncCompat.AddServerControlled(entry);
            return entry;
        }

        private void OnDestroy()
        {
            // Removes every patch applied under this plugin's Harmony id.
            harmony?.UnpatchSelf();
            harmony = null;
        }
    }

    /// <summary>Kept in a separate class so it only gets loaded when ConditionalConfigSync is present.</summary>
    internal static class ConfigSyncCompat
    {
        /// <summary>
        /// Typed as object so this field's declaration does not name a ConditionalConfigSync type.
        /// </summary>
        private static object configSync;

        /// <summary>
        /// NoInlining stops the JIT from inlining this body into a caller such as Awake, which
        /// would make that caller need the ConfigSync types even when the dependency is missing.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Initialize(string guid, string name, string version)
        {
            // The minimum required version is the same as the current version.
            configSync = new ConfigSync(guid)
            {
                DisplayName = name,
                CurrentVersion = version,
                MinimumRequiredVersion = version,
                ModRequired = false,
                ModRequirementMode = ModRequirementMode.AllOptionalClientsCanJoin,
            };
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void AddLockingConfigEntry(ConfigEntry<bool> entry)
        {
            ((ConfigSync)configSync).AddLockingConfigEntry(entry);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void AddServerControlled<T>(ConfigEntry<T> entry)
        {
            ((ConfigSync)configSync).AddConfigEntry(entry, ConfigSyncMode.ServerAndObservers);
        }
    }

    /// <summary>
    /// One parsed save entry: the effect's name hash, its total ttl and the time already elapsed
    /// when it was saved.
    /// </summary>
    internal sealed class SavedBuff
    {
        public int NameHash;
        public float Duration;
        public float Elapsed;
    }

    internal static class BuffStore
    {
        internal const string CustomDataKey = "PersistentBuffs_Effects";
        /// <summary>
        /// Field reference to the effect's private m_time. Save reads it as time elapsed, and
        /// Restore writes it to resume the timer.
        /// </summary>
        private static readonly AccessTools.FieldRef<StatusEffect, float> TimeRef = AccessTools.FieldRefAccess<StatusEffect, float>("m_time");

        /// <summary>Name hashes of everything an item gives as a status effect when consumed.</summary>
        private static readonly HashSet<int> meadEffects = new HashSet<int>();

        internal static void CollectMeadEffects(ObjectDB db)
        {
            // A null database returns before Clear, so the set from the last successful collection
            // stays in use.
            if (db == null || db.m_items == null) return;

            meadEffects.Clear();
            foreach (GameObject go in db.m_items)
            {
                ItemDrop item = go != null ? go.GetComponent<ItemDrop>() : null;
                StatusEffect effect = item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                    ? item.m_itemData.m_shared.m_consumeStatusEffect
                    : null;
                // Only items whose shared data has a consume status effect add a hash, and
                // duplicates collapse in the set.
                if (effect != null) meadEffects.Add(effect.NameHash());
            }
            // Rested is covered by its own setting.
            meadEffects.Remove(SEMan.s_statusEffectRested);
        }

        /// <summary>
        /// The raw setting text each cached set was last built from. Both start null, so the first
        /// call always parses, even for an empty string.
        /// </summary>
        private static string extraParsedFrom;
        private static string excludedParsedFrom;
        private static HashSet<int> extraEffects = new HashSet<int>();
        private static HashSet<int> excludedEffects = new HashSet<int>();

        /// <summary>
        /// Re-parses only when the setting text has changed. Otherwise it returns the cached set,
        /// and the caller stores whichever set comes back. Example: " SE_A, ,SE_B" gives two
        /// hashes, because blank parts are dropped after trimming.
        /// </summary>
        private static HashSet<int> ParseNames(string raw, ref string parsedFrom, HashSet<int> current)
        {
            raw = raw ?? "";
            if (raw == parsedFrom) return current;

            HashSet<int> next = new HashSet<int>();
            foreach (string part in raw.Split(','))
            {
                string name = part.Trim();
                if (name.Length > 0) next.Add(name.GetStableHashCode());
            }
            parsedFrom = raw;
            return next;
        }

        /// <summary>
        /// Checks run in this order: exclusions, then Rested, then consumable effects, then the
        /// extra list. Because of the early returns, Rested with KeepRested off is not kept even if
        /// it is also named in ExtraEffects. The same holds for a consumable effect when KeepMeads
        /// is off.
        /// </summary>
        private static bool ShouldKeep(StatusEffect effect)
        {
            if (effect == null)
                return false;

            // Only effects with a duration carry anything worth restoring.
            if (effect.m_ttl <= 0f || effect.IsDone())
                return false;

            int name = effect.NameHash();

            excludedEffects = ParseNames(PersistentBuffsPlugin.ExcludedEffects.Value, ref excludedParsedFrom, excludedEffects);
            if (excludedEffects.Contains(name))
                return false;

            if (name == SEMan.s_statusEffectRested)
                return PersistentBuffsPlugin.KeepRested.Value;
            if (meadEffects.Contains(name))
                return PersistentBuffsPlugin.KeepMeads.Value;

            extraEffects = ParseNames(PersistentBuffsPlugin.ExtraEffects.Value, ref extraParsedFrom, extraEffects);
            return extraEffects.Contains(name);
        }

        internal static void Save(Player player)
        {
            if (player.m_customData == null)
                return;

            // The key is removed first, so a save where nothing qualifies, the feature is off or
            // the player is dead leaves no stale entry for the next load to restore.
            player.m_customData.Remove(CustomDataKey);

            if (!PersistentBuffsPlugin.Enabled.Value || player.IsDead())
                return;

            SEMan seMan = player.GetSEMan();
            if (seMan == null) return;

            List<string> saved = new List<string>();
            foreach (StatusEffect effect in seMan.GetStatusEffects())
            {
                if (!ShouldKeep(effect)) continue;

                float duration = effect.m_ttl;
                float elapsed = TimeRef(effect);
                // The "R" round-trip format with the invariant culture lets TakeFromSave parse
                // back the same float on any locale.
                saved.Add(effect.NameHash().ToString(CultureInfo.InvariantCulture)
                    + ":" + duration.ToString("R", CultureInfo.InvariantCulture)
                    + ":" + elapsed.ToString("R", CultureInfo.InvariantCulture));
            }

            // When nothing qualifies, no key is written at all rather than an empty string.
            if (saved.Count > 0)
            {
                player.m_customData[CustomDataKey] = string.Join(";", saved);
                if (PersistentBuffsPlugin.LogEvents.Value) PersistentBuffsPlugin.Log.LogInfo($"Saved {saved.Count} buff(s).");
            }
        }

        private static readonly List<SavedBuff> pending = new List<SavedBuff>();

        /// <summary>
        /// Called after Player.Load. Takes the saved buffs out of the save and keeps them
        /// until the player has spawned.
        /// </summary>
        internal static void TakeFromSave(Player player)
        {
            // Cleared on every load, so buffs from an earlier character never carry over, even if
            // this player has no saved entry.
            pending.Clear();

            string data;
            if (player.m_customData == null || !player.m_customData.TryGetValue(CustomDataKey, out data))
                return;

            // Once removed, the only copy lives in pending until Restore runs or the next Save
            // writes the current effects.
            player.m_customData.Remove(CustomDataKey);

            // Malformed entries are skipped one by one, so a bad entry does not stop the rest from
            // being read.
            foreach (string entry in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split(':');
                int nameHash;
                float duration, elapsed;
                if (parts.Length == 3
                    && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out nameHash)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out duration)
                    && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out elapsed)
                    && !(duration <= 0f) && !(elapsed >= duration))
                {
                    // A negative elapsed time is clamped to 0, so the buff resumes at its full
                    // duration.
                    pending.Add(new SavedBuff { NameHash = nameHash, Duration = duration, Elapsed = Math.Max(0f, elapsed) });
                }
            }
        }

        /// <summary>Called when the player spawns into the world.</summary>
        internal static void Restore(Player player)
        {
            if (pending.Count == 0)
                return;

            // Pending is copied and emptied before the checks below, so saved buffs are used at
            // most once. A later spawn, or a spawn while dead or disabled, finds nothing left to
            // apply.
            List<SavedBuff> saved = new List<SavedBuff>(pending);
            pending.Clear();

            if (!PersistentBuffsPlugin.Enabled.Value || player.IsDead())
                return;

            SEMan seMan = player.GetSEMan();
            if (seMan == null) return;

            int restored = 0;
            foreach (SavedBuff buff in saved)
            {
                try
                {
                    // An effect the player already has is reused rather than added a second time.
                    // Then its ttl and elapsed time are overwritten with the saved values.
                    StatusEffect effect = seMan.GetStatusEffect(buff.NameHash) ?? seMan.AddStatusEffect(buff.NameHash, true);
                    if (effect == null) continue;

                    effect.m_ttl = buff.Duration;
                    TimeRef(effect) = buff.Elapsed;
                    restored++;
                }
                catch (Exception e)
                {
                    // Each buff has its own try block, so one failure does not stop the rest from
                    // being restored.
                    PersistentBuffsPlugin.Log.LogWarning("Could not restore a buff: " + e.Message);
                }
            }

            if (restored > 0 && PersistentBuffsPlugin.LogEvents.Value) PersistentBuffsPlugin.Log.LogInfo($"Restored {restored} buff(s).");
        }
    }

    // Effects are registered once the item database exists; running after other mods gives a
    // chance to add their mead effects first.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBAwakePatch
    {
        /// <summary>
        /// Priority.Last runs this postfix after the other postfixes on the same method.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ObjectDB __instance)
        {
            BuffStore.CollectMeadEffects(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class ObjectDBCopyPatch
    {
        /// <summary>
        /// Collects again after the database is filled by copying. CollectMeadEffects clears the
        /// old set first, so the set matches the copied items.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ObjectDB __instance)
        {
            BuffStore.CollectMeadEffects(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    internal static class PlayerSavePatch
    {
        /// <summary>
        /// As a prefix, this updates m_customData before the body of Player.Save runs. Other Player
        /// instances are ignored.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            try
            {
                if (__instance == Player.m_localPlayer) BuffStore.Save(__instance);
            }
            catch (Exception e) { PersistentBuffsPlugin.Log.LogWarning("Could not save buffs: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    internal static class PlayerLoadPatch
    {
        /// <summary>
        /// Unlike the save and spawn patches, this does not check for the local player.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            try { BuffStore.TakeFromSave(__instance); }
            catch (Exception e) { PersistentBuffsPlugin.Log.LogWarning("Could not read saved buffs: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class PlayerSpawnedPatch
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                // Only the local player's spawn uses up the pending buffs.
                if (__instance == Player.m_localPlayer) BuffStore.Restore(__instance);
            }
            catch (Exception e) { PersistentBuffsPlugin.Log.LogWarning("Could not restore buffs: " + e.Message); }
        }
    }
}
