/*
 * Plays the host's part, through the stand-ins in stubs/: loads the plug-in as BepInEx does, builds
 * the game's prefabs and scene, then runs the game's side of each job and prints what shows its result.
 */
using System;
using System.Linq;
using TameRabbits;
using UnityEngine;
using Object = UnityEngine.Object;

// 1. As BepInEx does: the plug-in goes onto a manager object, whose Awake applies the patches.
var manager = new GameObject("BepInEx_Manager");
manager.AddComponent<Plugin>();

// 2. The game's prefabs, built under an inactive root as assets are, so none of them wakes.
var assets = new GameObject("Assets");
assets.SetActive(false);

var hare = Prefab("Hare");
hare.AddComponent<AnimalAI>();
hare.AddComponent<Character>();
hare.AddComponent<CharacterDrop>();
hare.AddComponent<ZNetView>();
hare.AddComponent<ZSyncAnimation>();

var piglet = Prefab("Boar_piglet");
piglet.AddComponent<Growup>().m_growTime = 3000f;

var boar = Prefab("Boar");
boar.AddComponent<MonsterAI>();
boar.AddComponent<Character>();
boar.AddComponent<Tameable>();
boar.AddComponent<ZSyncAnimation>();
var breeding = boar.AddComponent<Procreation>();
breeding.m_maxCreatures = 5;
breeding.m_totalCheckRange = 15f;
breeding.m_pregnancyDuration = 60f;
breeding.m_offspring = piglet;

var carrot = Prefab("Carrot");
carrot.layer = LayerMask.NameToLayer("item");
carrot.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_carrot";
carrot.AddComponent<Rigidbody>();
carrot.AddComponent<Collider>();
carrot.AddComponent<ZNetView>();

var tamedEffect = Prefab("fx_creature_tamed");
tamedEffect.AddComponent<PrintWhenPlayed>();
var sootheEffect = Prefab("vfx_creature_soothed");
sootheEffect.AddComponent<PrintWhenPlayed>();

// 3. The scene: ZNetScene gets the prefab list while inactive, then wakes with the plug-in's prefix first.
var sceneObject = new GameObject("_NetScene");
sceneObject.SetActive(false);
var scene = sceneObject.AddComponent<ZNetScene>();
scene.m_prefabs.AddRange(new[] { hare, boar, piglet, carrot, tamedEffect, sootheEffect });
sceneObject.SetActive(true);

GameObject adult = scene.GetPrefab("Hare")!;
GameObject kit = scene.GetPrefab("TameRabbits_HareKit")!;
var adultBreeding = adult.GetComponent<Procreation>();
var kitGrowup = kit.GetComponent<Growup>();
Console.WriteLine($"Adult '{adult.name}' at index {scene.m_prefabs.IndexOf(adult)}: {Components(adult)}");
Console.WriteLine($"  fed for {adult.GetComponent<Tameable>().m_fedDuration} s; breeds up to " +
                  $"{adultBreeding.m_maxCreatures} in {adultBreeding.m_totalCheckRange} m, offspring {adultBreeding.m_offspring.name}");
Console.WriteLine($"Kit '{kit.name}', scale {kit.transform.localScale}: {Components(kit)}");
Console.WriteLine($"  grows in {kitGrowup.m_growTime} s into '{kitGrowup.m_grownPrefab.name}' (the adult: {kitGrowup.m_grownPrefab == adult})");

// 4. A spawn system spawns the wild hare prefab.
var spawner = new GameObject("SpawnSystem").AddComponent<SpawnSystem>();
spawner.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = hare });
Time.Advance(1f);
GameObject spawned = spawner.m_spawned[0];
Console.WriteLine($"Spawn of the wild hare produced '{spawned.name}', tameable: {(bool)spawned.GetComponent<Tameable>()}");

// 5a. Carrots dropped near the spawned hare and beyond its reach; the hare eats and is tamed over time.
var stack = Drop(new Vector3(4f, 0f, 0f), 5);
var far = Drop(new Vector3(15f, 0f, 0f), 1);
var tameable = spawned.GetComponent<Tameable>();
string lastStatus = "";
for (int frame = 0; frame < 7200 && !spawned.GetComponent<Character>().IsTamed(); frame++)
{
    Time.Advance(1f);
    string status = tameable.GetHoverText();
    if (status.Split(',')[0] == lastStatus.Split(',')[0]) continue;
    lastStatus = status;
    Console.WriteLine($"t={Time.time:0} s: {status}, hare at {spawned.transform.position}, " +
                      $"carrots left near {(stack ? stack.m_itemData.m_stack : 0)}, far {far.m_itemData.m_stack}");
}

// 5b. The game sends animation values to a hare, a kit and a boar.
int alert = Animator.StringToHash("alert"), sleeping = Animator.StringToHash("sleeping");
foreach (GameObject creature in new[] { spawned, Object.Instantiate(kit, null, false), Object.Instantiate(boar, null, false) })
{
    var animation = creature.GetComponent<ZSyncAnimation>();
    animation.SetBool(alert, true);
    animation.SetBool(sleeping, true);
    animation.SetTrigger("consume");
    Console.WriteLine($"'{creature.name}' kept: alert {animation.m_bools.ContainsKey(alert)}, " +
                      $"sleeping {animation.m_bools.ContainsKey(sleeping)}, consume {animation.m_triggers.Contains("consume")}");
}

// 6. Unloading the plug-in removes its patches, so the next spawn is the wild hare again.
Object.Destroy(manager);
spawner.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = hare });
Time.Advance(1f);
GameObject second = spawner.m_spawned[1];
Console.WriteLine($"After unloading, the spawn produced '{second.name}', tameable: {(bool)second.GetComponent<Tameable>()}");

GameObject Prefab(string name)
{
    var prefab = new GameObject(name);
    prefab.transform.SetParent(assets.transform, false);
    return prefab;
}

ItemDrop Drop(Vector3 position, int count)
{
    GameObject dropped = Object.Instantiate(carrot, null, false);
    dropped.transform.position = position;
    var item = dropped.GetComponent<ItemDrop>();
    item.m_itemData.m_stack = count;
    return item;
}

static string Components(GameObject gameObject) =>
    string.Join(", ", gameObject.GetComponents<Component>().Skip(1).Select(component => component.GetType().Name));

/// <summary>
/// Marks an effect prefab, so that each effect the game plays shows in the output.
/// </summary>
internal sealed class PrintWhenPlayed : MonoBehaviour
{
    private void Awake() => Console.WriteLine($"  effect played: {Utils.GetPrefabName(gameObject)}");
}
