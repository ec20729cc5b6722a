/*
 * Plays the host as the example does: the plug-in on a manager object, the game's prefabs under an
 * inactive root, and a scene that wakes with a chosen prefab list. Dispose unloads the plug-in and
 * destroys what the test made, since the stand-in world and Harmony's patches are process-wide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TameRabbits.Tests;

/// <summary>
/// Each fact makes one Host in a using block. The field initializers create the manager and the
/// assets root, both active, before the constructor body runs.
/// </summary>
internal sealed class Host : IDisposable
{
    internal readonly StringWriter Log = new();
    internal readonly GameObject Manager = new("BepInEx_Manager");
    internal readonly GameObject Hare, Boar, Piglet, Carrot;
    private readonly GameObject assets = new("Assets");
    private readonly List<GameObject> made = new();
    /// <summary>
    /// Kept so that Dispose can restore the writer that was current before the constructor
    /// redirected the console.
    /// </summary>
    private readonly TextWriter console = Console.Out;

    internal Host()
    {
        // Redirected before the plug-in is added, because its log source writes to the console and
        // the load line is what a test reads back from Log.
        Console.SetOut(Log);
        // The manager has no parent and is active, so the Plugin wakes here, before any prefab or
        // scene exists.
        Manager.AddComponent<Plugin>();
        // This must come before the first Prefab call: parenting under an inactive root makes Wake
        // return early, so no component added to a prefab gets Awake.
        assets.SetActive(false);

        Hare = Prefab("Hare");
        Hare.AddComponent<AnimalAI>();
        Hare.AddComponent<Character>();
        Hare.AddComponent<CharacterDrop>();
        Hare.AddComponent<ZNetView>();
        Hare.AddComponent<ZSyncAnimation>();

        Piglet = Prefab("Boar_piglet");
        var growup = Piglet.AddComponent<Growup>();
        growup.m_growTime = 3000f;
        // Both values differ from the Growup defaults of 60 and true, so JobTests can see that the
        // kit carries the piglet's settings.
        growup.m_inheritTame = false;

        Boar = Prefab("Boar");
        Boar.AddComponent<MonsterAI>();
        Boar.AddComponent<Character>();
        Boar.AddComponent<Tameable>();
        Boar.AddComponent<ZSyncAnimation>();
        var procreation = Boar.AddComponent<Procreation>();
        procreation.m_maxCreatures = 5;
        procreation.m_totalCheckRange = 15f;
        procreation.m_offspring = Piglet;

        Carrot = Prefab("Carrot");
        Carrot.layer = LayerMask.NameToLayer("item");
        Carrot.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_carrot";
        Carrot.AddComponent<Rigidbody>();
        Carrot.AddComponent<Collider>();
        Carrot.AddComponent<ZNetView>();
    }

    /// <summary>
    /// Each call makes a new object, so two calls with the same name give two distinct prefabs.
    /// </summary>
    internal GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(assets.transform, false);
        return prefab;
    }

    /// <summary>
    /// Wakes a scene holding the given prefabs, or all of them with both effects when none are given.
    /// </summary>
    internal ZNetScene Wake(params GameObject[] prefabs)
    {
        // With no arguments, each call builds fresh effect prefabs under the assets root.
        if (prefabs.Length == 0)
            prefabs = new[] { Hare, Boar, Piglet, Carrot, Prefab("fx_creature_tamed"), Prefab("vfx_creature_soothed") };
        var sceneObject = Track(new GameObject("_NetScene"));
        // The scene object stays inactive while ZNetScene is added and filled, so its Awake first
        // runs at SetActive(true), with the whole list in place.
        sceneObject.SetActive(false);
        var scene = sceneObject.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(prefabs);
        sceneObject.SetActive(true);
        return scene;
    }

    internal GameObject Spawn(Vector3 position, SpawnSystem.SpawnData? data = null)
    {
        var spawner = Track(new GameObject("SpawnSystem")).AddComponent<SpawnSystem>();
        spawner.transform.position = position;
        spawner.m_spawners.Add(data ?? new SpawnSystem.SpawnData { m_prefab = Hare });
        // One frame sends Update to every active behaviour, so creatures made earlier also take a
        // 1 s step here.
        Time.Advance(1f);
        // Each call uses a new spawner, so its one spawn is always at index 0.
        return Track(spawner.m_spawned[0]);
    }

    internal GameObject Make(GameObject prefab, Vector3 position)
    {
        var made = Track(Object.Instantiate(prefab, null, false));
        made.transform.position = position;
        return made;
    }

    internal ItemDrop Drop(Vector3 position, int count)
    {
        var item = Make(Carrot, position).GetComponent<ItemDrop>();
        item.m_itemData.m_stack = count;
        return item;
    }

    internal static void Run(int frames, Func<bool>? until = null)
    {
        // until is checked before each frame, so a condition that is already true runs no frame,
        // and a null until runs every frame. Run(5, c), where c turns true after the second frame,
        // moves time on by 2 s.
        for (int frame = 0; frame < frames && until?.Invoke() != true; frame++) Time.Advance(1f);
    }

    private GameObject Track(GameObject gameObject)
    {
        made.Add(gameObject);
        return gameObject;
    }

    public void Dispose()
    {
        // The manager goes first, so the plug-in's OnDestroy removes the patches before the other
        // objects are destroyed.
        Object.Destroy(Manager);
        foreach (GameObject gameObject in made) Object.Destroy(gameObject);
        // Destroying the root also destroys every prefab under it, including the effect prefabs
        // that Wake made.
        Object.Destroy(assets);
        Console.SetOut(console);
    }
}
