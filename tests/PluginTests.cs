using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using ConditionalConfigSync;
using HarmonyLib;
using PersistentBuffs;
using UnityEngine;
using Xunit;

// The plug-in keeps static state and Harmony patches are process-wide, so the tests run one at a time.
[Collection("plugin")]
public class PluginTests : IDisposable
{
    private const string Key = BuffStore.CustomDataKey;
    /// <summary>
    /// Rested and SE_Mead match the keep settings, and SE_Other is kept only when named as an
    /// extra. SE_Untimed has a ttl of 0. SE_Expired lasts 60 s, so spawning it with 60 s gone makes
    /// IsDone true.
    /// </summary>
    private static readonly StatusEffect Rested = Effect("Rested", 600f), Mead = Effect("SE_Mead", 300f),
        Other = Effect("SE_Other", 120f), Untimed = Effect("SE_Untimed", 0f), Expired = Effect("SE_Expired", 60f);
    private readonly List<PersistentBuffsPlugin> loaded = new List<PersistentBuffsPlugin>();
    private readonly StringWriter console = new StringWriter();

    public PluginTests()
    {
        // Console output is caught so the tests can look for the plug-in's log lines, and each
        // test instance gets its own writer.
        Console.SetOut(console);
    }

    public void Dispose() => Unload();

    private static StatusEffect Effect(string name, float ttl) => new StatusEffect { name = name, m_ttl = ttl };

    private void Load()
    {
        loaded.Add(new GameObject().AddComponent<PersistentBuffsPlugin>());
        // The settings are set after Awake, because Bind reads values left in the config file by
        // an earlier run.
        PersistentBuffsPlugin.Enabled.Value = PersistentBuffsPlugin.KeepRested.Value = PersistentBuffsPlugin.KeepMeads.Value = true;
        PersistentBuffsPlugin.ExtraEffects.Value = PersistentBuffsPlugin.ExcludedEffects.Value = "";
        PersistentBuffsPlugin.LogEvents.Value = false;
        Database(Mead);
    }

    private void Unload()
    {
        // Destroy sends OnDestroy to each loaded plug-in, and that is how the tests unload it.
        loaded.ForEach(UnityEngine.Object.Destroy);
        loaded.Clear();
    }

    /// <summary>The game's database: Awake, then a copy of one whose consumable items give these effects.</summary>
    private static void Database(params StatusEffect[] consumed)
    {
        // The source is made with new, so it gets no Awake and never becomes ObjectDB.instance.
        // Only the copy added below does, and CopyOtherDB is what hands that copy the items.
        ObjectDB source = new ObjectDB();
        source.m_statusEffects.AddRange(new[] { Rested, Mead, Other, Untimed, Expired });
        foreach (StatusEffect effect in consumed)
        {
            GameObject item = new GameObject();
            item.AddComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect = effect;
            source.m_items.Add(item);
        }
        new GameObject().AddComponent<ObjectDB>().CopyOtherDB(source);
    }

    private static Player Spawn(params (StatusEffect Effect, float Elapsed)[] effects)
    {
        Player player = new GameObject().AddComponent<Player>();
        Player.m_localPlayer = player;
        // AddStatusEffect with resetTime true returns a fresh clone whose timer is then advanced.
        // An effect missing from the database would give null here.
        foreach (var (effect, elapsed) in effects)
            player.GetSEMan().AddStatusEffect(effect.NameHash(), true).UpdateStatusEffect(elapsed);
        return player;
    }

    /// <summary>Saves a player, then loads the save into a new local player and, if asked, spawns it.</summary>
    private static Player Rejoin(Player from, bool spawn = true)
    {
        MemoryStream save = new MemoryStream();
        from.Save(new BinaryWriter(save));
        // Spawn with no effects makes the new player the local player before Load, as the game
        // would on a rejoin.
        Player player = Spawn();
        player.Load(new BinaryReader(new MemoryStream(save.ToArray())));
        if (spawn) player.OnSpawned();
        return player;
    }

    private static Player Carrying(string entry)
    {
        // The carrier is never made the local player. Only its custom-data entry matters, as the
        // save that Rejoin loads.
        Player carrier = new GameObject().AddComponent<Player>();
        carrier.m_customData[Key] = entry;
        return carrier;
    }

    private static string[] Effects(Player player) =>
        player.GetSEMan().GetStatusEffects().Select(e => $"{e.name}:{e.m_ttl}:{e.GetRemainingTime()}").ToArray();

    /// <summary>The names of the effects a save writes, of all five given to the local player.</summary>
    private static string[] KeptOfAll()
    {
        // Expired is given its full 60 s, so it is done at save time.
        Player player = Spawn((Rested, 0f), (Mead, 0f), (Other, 0f), (Untimed, 0f), (Expired, 60f));
        player.Save(new BinaryWriter(new MemoryStream()));
        string saved = player.m_customData.GetValueOrDefault(Key, "");
        // An effect counts as kept when some ';'-separated part of the saved entry starts with its
        // hash and a colon.
        return player.GetSEMan().GetStatusEffects().Where(e => saved.Split(';').Any(s => s.StartsWith(e.NameHash() + ":"))).Select(e => e.name).ToArray();
    }

    [Fact]
    public void Loading_RegistersWithConfigSyncOnlyWhenItIsInstalled()
    {
        // The private configSync field is cleared first, because static state lasts across tests.
        Traverse field = Traverse.Create(typeof(ConfigSyncCompat)).Field("configSync");
        field.SetValue(null);
        Load();
        Assert.Contains("ConditionalConfigSync not found", console.ToString());
        Assert.Null(field.GetValue());
        Unload();

        // Listing the ConfigSync GUID in PluginInfos is what makes it count as installed. The
        // finally removes it even if Load throws, so later tests find it absent.
        Chainloader.PluginInfos[PersistentBuffsPlugin.ConfigSyncGuid] = new object();
        try { Load(); }
        finally { Chainloader.PluginInfos.Remove(PersistentBuffsPlugin.ConfigSyncGuid); }
        ConfigSync sync = field.GetValue<ConfigSync>();
        Assert.Same(Traverse.Create(typeof(PersistentBuffsPlugin)).Field("lockConfigurationSetting").GetValue(), sync.LockingEntry);
        // The keys must be exactly these five entries in this order, and LogEvents is not among
        // them.
        Assert.Equal(new object[] { PersistentBuffsPlugin.Enabled, PersistentBuffsPlugin.KeepRested, PersistentBuffsPlugin.KeepMeads,
            PersistentBuffsPlugin.ExtraEffects, PersistentBuffsPlugin.ExcludedEffects }, sync.ConfigEntries.Keys);
        Assert.All(sync.ConfigEntries.Values, mode => Assert.Equal(ConfigSyncMode.ServerAndObservers, mode));
    }

    [Fact]
    public void QuitAndRejoin_RestoresRestedAndMeadsWithTheirTimes()
    {
        Load();
        Player player = Spawn((Rested, 100f), (Mead, 50f), (Other, 10f));
        // Raising the live Rested ttl checks that the saved ttl comes back rather than the
        // database's 600: 900 - 100 gone = 800 left. SE_Other is dropped, and the mead keeps 300 -
        // 50 = 250.
        player.GetSEMan().GetStatusEffect(Rested.NameHash()).m_ttl = 900f;
        Assert.Equal(new[] { "Rested:900:800", "SE_Mead:300:250" }, Effects(Rejoin(player)));
    }

    [Fact]
    public void LogEvents_LogsTheSavedAndRestoredCounts()
    {
        Load();
        PersistentBuffsPlugin.LogEvents.Value = true;
        // Of the three effects only Rested and SE_Mead are kept, hence the count of 2 on both
        // sides.
        Rejoin(Spawn((Rested, 0f), (Mead, 0f), (Other, 0f)));
        Assert.Contains("Saved 2 buff(s).", console.ToString());
        Assert.Contains("Restored 2 buff(s).", console.ToString());
    }

    [Fact]
    public void Unloading_StopsSaving()
    {
        Load();
        Unload();
        // After Unload a save must write no entry at all, not even an empty one.
        Player player = Spawn((Rested, 0f));
        Rejoin(player);
        Assert.False(player.m_customData.ContainsKey(Key));
    }

    [Fact]
    public void Selection_FollowsExclusionSettingsAndExtras()
    {
        Load();
        // Exclusion wins over both the keep settings and the extras list.
        PersistentBuffsPlugin.ExtraEffects.Value = "SE_Other";
        PersistentBuffsPlugin.ExcludedEffects.Value = "Rested,SE_Mead,SE_Other";
        Assert.Empty(KeptOfAll());

        PersistentBuffsPlugin.ExcludedEffects.Value = "";
        PersistentBuffsPlugin.KeepRested.Value = PersistentBuffsPlugin.KeepMeads.Value = false;
        // The stray spaces and empty items check the trimming. SE_Mead, SE_Untimed (no timer) and
        // SE_Expired (done) are named but still left out, so only SE_Other remains.
        PersistentBuffsPlugin.ExtraEffects.Value = ", SE_Other ,,SE_Mead,SE_Untimed,SE_Expired,";
        Assert.Equal(new[] { "SE_Other" }, KeptOfAll());
    }

    [Fact]
    public void Saving_LeavesNoEntryWhenDisabledDeadOrNotLocal()
    {
        Load();
        PersistentBuffsPlugin.Enabled.Value = false;
        Player player = Spawn((Rested, 0f));
        // A stale entry is planted, so the save must remove it, not merely write nothing.
        player.m_customData[Key] = "stale";
        Rejoin(player);
        Assert.False(player.m_customData.ContainsKey(Key));

        PersistentBuffsPlugin.Enabled.Value = true;
        player = Spawn((Rested, 0f));
        player.m_dead = true;
        player.m_customData[Key] = "stale";
        Rejoin(player);
        Assert.False(player.m_customData.ContainsKey(Key));

        player = Spawn((Rested, 0f));
        // With no local player, this player's save is someone else's character.
        Player.m_localPlayer = null;
        Rejoin(player);
        Assert.False(player.m_customData.ContainsKey(Key));

        // Restoring also needs the spawning player to be the local one.
        player = Rejoin(Carrying($"{Rested.NameHash()}:600:0"), spawn: false);
        Player.m_localPlayer = null;
        player.OnSpawned();
        Assert.Empty(Effects(player));
    }

    [Fact]
    public void Loading_DropsMalformedEntriesAndAppliesTheRestOnceAtSpawn()
    {
        Load();
        int rested = Rested.NameHash();
        // "abc" is not a number, the second part has two fields, the third has a negative elapsed
        // time, and the fourth has all 10 of its 10 s gone. Only the mead part, with 300 - 50 =
        // 250 left, survives.
        Player player = Rejoin(Carrying($"abc:10:1;{rested}:10;{rested}:0:-1;{rested}:10:10;{Mead.NameHash()}:300:50"), spawn: false);
        // The entry is taken out of the custom data at load, before the spawn.
        Assert.False(player.m_customData.ContainsKey(Key));
        player.OnSpawned();
        Assert.Equal(new[] { "SE_Mead:300:250" }, Effects(player));
        // Clearing the effects and spawning again shows the parsed effects were applied once and
        // not kept for a later spawn.
        player.GetSEMan().GetStatusEffects().Clear();
        player.OnSpawned();
        Assert.Empty(Effects(player));

        // A loaded player that never spawns must not pass its pending effects to the next loaded
        // character.
        Rejoin(Carrying($"{rested}:600:0"), spawn: false);
        player = Rejoin(new GameObject().AddComponent<Player>());
        Assert.Empty(Effects(player));

        player = Rejoin(Carrying($"{rested}:600:0"), spawn: false);
        // Disabling the plug-in between load and spawn stops the restore.
        PersistentBuffsPlugin.Enabled.Value = false;
        player.OnSpawned();
        Assert.Empty(Effects(player));
    }

    [Fact]
    public void Restoring_ReusesAnEffectOnThePlayerAndSkipsUnknownHashes()
    {
        Load();
        // The hash 12345 matches no database effect and is skipped without a "Could not" warning.
        // Rested is already on the player, so its timer goes into that same object: a ttl of 900
        // with 100 gone leaves 800.
        Player player = Rejoin(Carrying($"12345:10:1;{Rested.NameHash()}:900:100;{Mead.NameHash()}:300:50"), spawn: false);
        StatusEffect existing = player.GetSEMan().AddStatusEffect(Rested.NameHash(), true);
        player.OnSpawned();
        Assert.Equal(new[] { "Rested:900:800", "SE_Mead:300:250" }, Effects(player));
        Assert.Same(existing, player.GetSEMan().GetStatusEffect(Rested.NameHash()));
        Assert.DoesNotContain("Could not", console.ToString());
    }

    [Fact]
    public void ItemDatabase_CopyReplacesTheMeadSet()
    {
        Load();
        // A second database copy replaces the first, leaving SE_Other as the only consumable. So
        // SE_Other is kept as a mead, and SE_Mead no longer is.
        Database(Other);
        Assert.Equal(new[] { "Rested", "SE_Other" }, KeptOfAll());
    }
}
