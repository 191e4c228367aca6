// Does BepInEx's and the game's part around the plug-in: loads it, fills the item database, plays a
// quit and a rejoin, and unloads it. What comes back after the rejoin is what the plug-in restored.
using System.IO;
using PersistentBuffs;
using UnityEngine;

// 1. BepInEx loads the plug-in: its Awake binds the settings and patches the game.
PersistentBuffsPlugin plugin = new GameObject().AddComponent<PersistentBuffsPlugin>();

// 2. The game's item database: Awake, then a copy of the database that holds the items.
StatusEffect[] effects =
{
    new StatusEffect { name = "Rested", m_ttl = 600f },
    new StatusEffect { name = "SE_HealthMead", m_ttl = 300f },
    new StatusEffect { name = "SE_StaminaMead", m_ttl = 240f },
    new StatusEffect { name = "SE_Wet", m_ttl = 120f },
    new StatusEffect { name = "SE_Shelter", m_ttl = 0f },
};
ObjectDB items = new GameObject().AddComponent<ObjectDB>();
items.m_statusEffects.AddRange(effects);
foreach (StatusEffect mead in new[] { effects[1], effects[2] })
{
    GameObject item = new GameObject();
    item.AddComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect = mead;
    items.m_items.Add(item);
}
new GameObject().AddComponent<ObjectDB>().CopyOtherDB(items);

// 3. The local player spawns, gets every effect with some time gone, is saved and quits.
Player player = new GameObject().AddComponent<Player>();
Player.m_localPlayer = player;
player.OnSpawned();
float gone = 30f;
foreach (StatusEffect effect in effects)
{
    player.GetSEMan().AddStatusEffect(effect.NameHash(), true).UpdateStatusEffect(gone);
    gone += 15f;
}
Show("Before quitting", player);
MemoryStream save = new MemoryStream();
player.Save(new BinaryWriter(save));

// 4. Rejoining: a new player loads the character from the save and spawns.
player = new GameObject().AddComponent<Player>();
Player.m_localPlayer = player;
player.Load(new BinaryReader(new MemoryStream(save.ToArray())));
player.OnSpawned();
Show("After rejoining", player);

// 5. The game quits and the plug-in is destroyed.
Object.Destroy(plugin);

static void Show(string title, Player player)
{
    System.Console.WriteLine(title + ":");
    if (player.GetSEMan().GetStatusEffects().Count == 0) System.Console.WriteLine("  (no effects)");
    foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects())
        System.Console.WriteLine($"  {effect.name}: " + (effect.m_ttl > 0f ? $"{effect.GetRemainingTime():0}s left" : "no timer"));
}
