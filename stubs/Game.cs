// Stand-in for the game: the item database, items, status effects, their manager and the player, with
// only what the plug-in, the example and the tests use. The game itself is not rebuilt. The methods the
// plug-in patches are never inlined, so the patches take effect wherever they are called.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensions
{
    /// <summary>A hash that is the same on every run (FNV-1a), unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    /// <summary>Item prefabs: GameObjects holding an ItemDrop.</summary>
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_statusEffects = new List<StatusEffect>(other.m_statusEffects);
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(e => e.NameHash() == nameHash);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public StatusEffect m_consumeStatusEffect;
        }
    }
}

public class StatusEffect : ScriptableObject
{
    /// <summary>Duration in seconds; 0 means no timer.</summary>
    public float m_ttl;
    /// <summary>Seconds elapsed since the effect started.</summary>
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();

    public bool IsDone() => m_ttl > 0f && m_time >= m_ttl;

    public float GetRemainingTime() => m_ttl - m_time;

    /// <summary>Advances the timer, as the game does each frame.</summary>
    public void UpdateStatusEffect(float dt) => m_time += dt;

    internal StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();

    private readonly List<StatusEffect> statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects() => statusEffects;

    public StatusEffect GetStatusEffect(int nameHash) => statusEffects.Find(e => e.NameHash() == nameHash);

    /// <summary>
    /// Adds a fresh copy of the database's effect with that hash, or returns null for a hash it does not
    /// know. An effect already on the player is kept unless resetTime asks for a fresh one.
    /// </summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime)
    {
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null && !resetTime) return existing;
        StatusEffect template = ObjectDB.instance.GetStatusEffect(nameHash);
        if (template == null) return null;
        statusEffects.Remove(existing);
        StatusEffect effect = template.Clone();
        statusEffects.Add(effect);
        return effect;
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public bool m_dead;

    private readonly SEMan seMan = new SEMan();

    public bool IsDead() => m_dead;

    public SEMan GetSEMan() => seMan;

    /// <summary>Writes the character's custom data into the save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(BinaryWriter save)
    {
        save.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            save.Write(pair.Key);
            save.Write(pair.Value);
        }
    }

    /// <summary>Reads the character's custom data back from a save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(BinaryReader save)
    {
        m_customData.Clear();
        for (int count = save.ReadInt32(); count > 0; count--)
            m_customData[save.ReadString()] = save.ReadString();
    }

    /// <summary>Called once the player has spawned into the world; the game's own work here is not rebuilt.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
    }
}
