/*
 * Loads the add-on and applies every Harmony patch in the assembly. In a prefix on
 * ZNetScene.Awake, the hare prefab is cloned into a tameable adult and a smaller kit that grows
 * into that adult. The adult gets the boar's breeding settings with the kit as offspring, and the
 * scene's prefab list is edited in place. A spawn prefix then redirects spawn entries for the hare
 * prefab to the registered adult.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TameRabbits;

[BepInPlugin(Guid, "TameRabbits", Version)]
public sealed partial class Plugin : BaseUnityPlugin
{
    private const string Guid = "fr.cylero.tamerabbits";
    private const string Version = "1.0.3";
    private const string HareName = "Hare";
    private const string KitName = "TameRabbits_HareKit";

    /// <summary>
    /// The log is static so the static patch classes can log; it is assigned in Awake.
    /// </summary>
    private static ManualLogSource log = null!;
    private Harmony harmony = null!;

    private void Awake()
    {
        log = Logger;
        harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo("TameRabbits " + Version + " loaded (" + Guid + ").");
    }

    private void OnDestroy()
    {
        harmony?.UnpatchAll(harmony.Id);
    }

    private static void ConfigureAdult(GameObject adult, ItemDrop carrot, List<GameObject> prefabs)
    {
        var tameable = adult.AddComponent<Tameable>();
        tameable.m_fedDuration = 600f;
        SetEffect(tameable.m_tamedEffect, "fx_creature_tamed", prefabs);
        SetEffect(tameable.m_sootheEffect, "vfx_creature_soothed", prefabs);

        var feeding = adult.AddComponent<HareFeeding>();
        feeding.SetFood(carrot);
    }

    /// <summary>
    /// Looks up the named effect prefab in the scene list and makes it the only entry; if it is
    /// absent, the effect list is left as it was.
    /// </summary>
    private static void SetEffect(EffectList effect, string name, List<GameObject> prefabs)
    {
        GameObject? prefab = prefabs.Find(candidate => candidate && candidate.name == name);
        if (prefab) effect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab } };
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class RegisterHares
    {
        private static void Prefix(ZNetScene __instance)
        {
            List<GameObject> prefabs = __instance.m_prefabs;
            int hareIndex = prefabs.FindIndex(prefab => prefab && prefab.name == HareName);
            GameObject? boar = prefabs.Find(prefab => prefab && prefab.name == "Boar");
            GameObject? carrot = prefabs.Find(prefab => prefab && prefab.name == "Carrot");
            if (hareIndex < 0 || !boar || !carrot)
            {
                log.LogWarning("Cannot configure hares. The scene is missing Hare, Boar, or Carrot.");
                return;
            }

            GameObject harePrefab = prefabs[hareIndex];
            var ai = harePrefab.GetComponent<AnimalAI>();
            var character = harePrefab.GetComponent<Character>();
            var boarProcreation = boar.GetComponent<Procreation>();
            Growup? boarKidGrowup = boarProcreation && boarProcreation.m_offspring ?
                boarProcreation.m_offspring.GetComponent<Growup>() : null;
            var carrotItem = carrot.GetComponent<ItemDrop>();
            // A kit already in the list means registration has already run, so the method stops
            // instead of adding a duplicate.
            if (!ai || !character || !boarProcreation || !boarKidGrowup || !carrotItem ||
                prefabs.Exists(prefab => prefab && prefab.name == KitName))
            {
                log.LogWarning("Cannot configure hares. The creature components or kit prefab are incompatible.");
                return;
            }

            var holder = new GameObject("TameRabbits prefabs");
            // Cloning under an inactive holder keeps the copies inactive, so they are not woken as
            // live creatures and serve only as prefabs.
            holder.SetActive(false);
            holder.transform.SetParent(__instance.transform, false);
            try
            {
                var adult = Object.Instantiate(harePrefab, holder.transform, false);
                // Instantiate adds a clone suffix. Restoring the name keeps lookups by HareName,
                // such as the spawn patch's, finding this copy.
                adult.name = HareName;
                ConfigureAdult(adult, carrotItem, prefabs);

                var kit = Object.Instantiate(harePrefab, holder.transform, false);
                kit.name = KitName;
                kit.transform.localScale *= 0.65f;
                var kitDrop = kit.GetComponent<CharacterDrop>();
                if (kitDrop) Object.DestroyImmediate(kitDrop);
                var growup = kit.AddComponent<Growup>();
                growup.m_growTime = boarKidGrowup.m_growTime;
                growup.m_inheritTame = boarKidGrowup.m_inheritTame;
                // A grown kit becomes the tameable adult, not the original hare.
                growup.m_grownPrefab = adult;

                var procreation = adult.AddComponent<Procreation>();
                Breeding.Configure(procreation, boarProcreation, kit);

                // Replacing the entry at the same index swaps the original hare out of the list
                // that the original Awake then processes; the kit is appended as a new prefab.
                prefabs[hareIndex] = adult;
                prefabs.Add(kit);
                log.LogInfo($"Hare prefabs registered. Breeding threshold: {procreation.m_maxCreatures} " +
                            $"in {procreation.m_totalCheckRange:g} m.");
            }
            catch (System.Exception error)
            {
                // Destroying the holder discards every clone made so far.
                Object.Destroy(holder);
                log.LogError($"Could not configure hares: {error}");
            }
        }
    }

    /// <summary>
    /// Spawn data may still reference the original hare prefab; swap in the registered
    /// adult hare so natural spawns are tameable.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    private static class SpawnAdult
    {
        private static void Prefix(ref SpawnSystem.SpawnData __0)
        {
            // The registered adult keeps the name Hare, so the name alone cannot tell the two
            // apart; the identity check below does.
            if (__0.m_prefab.name != HareName || !ZNetScene.instance) return;
            GameObject? adult = ZNetScene.instance.GetPrefab(HareName);
            if (!adult || adult == __0.m_prefab) return;
            // Reassigning the ref argument to a clone lets the spawn system use the adult, while
            // the SpawnData object it was passed stays unmodified.
            __0 = __0.Clone();
            __0.m_prefab = adult;
        }
    }
}
