/*
 * Rebuilds the wild hare as a tameable, breeding creature when the network scene registers its
 * prefabs, then redirects world spawns to it and filters some of its animations. The ZNetScene
 * patch clones the hare twice under an inactive holder. ConfigureAdult turns one clone into the
 * adult, which takes the hare's name and list slot. The other clone becomes a smaller kit that
 * grows into that adult, and Breeding.Configure links the two. The spawn and animation patches
 * recognise hares and kits only by their prefab names.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TameRabbits
{
    [BepInPlugin(Guid, "TameRabbits", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        private const string Guid = "example.author.tamerabbits";
        private const string Version = "1.0.1";
        private const string HareName = "Hare";
        private const string KitName = "TameRabbits_HareKit";
        /// <summary>
        /// Static so the nested patch classes, which have no plugin instance, can log.
        /// </summary>
        private static ManualLogSource log;
        private Harmony harmony;

        private void Awake()
        {
            log = Logger;
            harmony = new Harmony(Guid);
            // Applies every HarmonyPatch-attributed nested class in this assembly.
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("TameRabbits 1.0.1 loaded (example.author.tamerabbits).");
        }

        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Swaps components on a cloned hare. Each removed component is saved as JSON first and
        /// written back into its replacement by field name, so the hare keeps its own stats, drops
        /// and AI tuning. The boar supplies the alert, flee, eating and taming settings.
        /// </summary>
        private static void ConfigureAdult(GameObject adult, MonsterAI boarAI, Tameable boarTameable, ItemDrop carrot)
        {
            AnimalAI animal = adult.GetComponent<AnimalAI>();
            string animalJson = JsonUtility.ToJson(animal);
            UnityEngine.Object.DestroyImmediate(animal);

            CharacterDrop drop = adult.GetComponent<CharacterDrop>();
            // Drops are optional, and null records that none existed, so none is re-added.
            string dropJson = drop ? JsonUtility.ToJson(drop) : null;
            if (drop)
            {
                UnityEngine.Object.DestroyImmediate(drop);
            }

            Character beast = adult.GetComponent<Character>();
            string beastJson = JsonUtility.ToJson(beast);
            UnityEngine.Object.DestroyImmediate(beast);
            // A destroyed Unity object compares as false, so a true value here means the removal
            // failed.
            if (beast)
            {
                throw new InvalidOperationException("Could not remove the original Character from the adult hare.");
            }

            Humanoid humanoid = adult.AddComponent<Humanoid>();
            JsonUtility.FromJsonOverwrite(beastJson, humanoid);
            // Empties the Humanoid's item lists so the hare is given no equipment.
            humanoid.m_defaultItems = Array.Empty<GameObject>();
            humanoid.m_randomWeapon = Array.Empty<GameObject>();
            humanoid.m_randomArmor = Array.Empty<GameObject>();
            humanoid.m_randomShield = Array.Empty<GameObject>();
            humanoid.m_randomSets = Array.Empty<Humanoid.ItemSet>();
            humanoid.m_randomItems = Array.Empty<Humanoid.RandomItem>();
            if (dropJson != null)
            {
                JsonUtility.FromJsonOverwrite(dropJson, adult.AddComponent<CharacterDrop>());
            }

            MonsterAI ai = adult.AddComponent<MonsterAI>();
            JsonUtility.FromJsonOverwrite(animalJson, ai);
            ai.m_alertRange = boarAI.m_alertRange;
            ai.m_fleeIfNotAlerted = boarAI.m_fleeIfNotAlerted;
            ai.m_fleeIfHurtWhenTargetCantBeReached = boarAI.m_fleeIfHurtWhenTargetCantBeReached;
            ai.m_attackPlayerObjects = false;
            // Carrots become the only item the hare searches for and eats.
            ai.m_consumeItems = new List<ItemDrop> { carrot };
            ai.m_consumeRange = boarAI.m_consumeRange;
            ai.m_consumeSearchRange = boarAI.m_consumeSearchRange;
            ai.m_consumeSearchInterval = boarAI.m_consumeSearchInterval;

            // Copies every serialized Tameable setting from the boar through a JSON round trip.
            JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(boarTameable), adult.AddComponent<Tameable>());
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class RegisterHares
        {
            /// <summary>
            /// Runs before ZNetScene.Awake, so the list edits are in place when that method begins.
            /// </summary>
            private static void Prefix(ZNetScene __instance)
            {
                List<GameObject> prefabs = __instance.m_prefabs;
                int index = prefabs.FindIndex(prefab => prefab && prefab.name == HareName);
                GameObject boar = prefabs.Find(prefab => prefab && prefab.name == "Boar");
                GameObject carrot = prefabs.Find(prefab => prefab && prefab.name == "Carrot");
                if (index < 0 || !boar || !carrot)
                {
                    log.LogWarning("Cannot configure hares. The scene is missing Hare, Boar, or Carrot.");
                    return;
                }

                GameObject childPrefab = prefabs[index];
                AnimalAI originalAnimal = childPrefab.GetComponent<AnimalAI>();
                Character originalCreature = childPrefab.GetComponent<Character>();
                MonsterAI boarAI = boar.GetComponent<MonsterAI>();
                Tameable boarTameable = boar.GetComponent<Tameable>();
                Procreation boarProcreation = boar.GetComponent<Procreation>();
                // Kit grow time and tame inheritance come from the boar's offspring, so if that
                // offspring or its Growup is missing, setup stops.
                Growup originalGrowth = boarProcreation && boarProcreation.m_offspring
                    ? boarProcreation.m_offspring.GetComponent<Growup>()
                    : null;
                ItemDrop carrotItem = carrot.GetComponent<ItemDrop>();
                if (!originalAnimal || !originalCreature || !boarAI || !boarTameable || !boarProcreation ||
                    !originalGrowth || !carrotItem || prefabs.Exists(prefab => prefab && prefab.name == KitName))
                {
                    log.LogWarning("Cannot configure hares. The creature components or kit prefab are incompatible.");
                    return;
                }

                GameObject factory = new GameObject("TameRabbits prefabs");
                // Clones parented to an inactive object stay inactive, so their components do not
                // wake while they are being edited.
                factory.SetActive(false);
                factory.transform.SetParent(__instance.transform, false);
                try
                {
                    GameObject adultPrefab = UnityEngine.Object.Instantiate(childPrefab, factory.transform, false);
                    adultPrefab.name = HareName;
                    ConfigureAdult(adultPrefab, boarAI, boarTameable, carrotItem);

                    GameObject kitPrefab = UnityEngine.Object.Instantiate(childPrefab, factory.transform, false);
                    kitPrefab.name = KitName;
                    // A unit scale becomes 0.65, so kits are about two thirds of adult size.
                    kitPrefab.transform.localScale *= 0.65f;
                    CharacterDrop kitDrop = kitPrefab.GetComponent<CharacterDrop>();
                    if (kitDrop)
                    {
                        UnityEngine.Object.DestroyImmediate(kitDrop);
                    }
                    Growup growth = kitPrefab.AddComponent<Growup>();
                    growth.m_growTime = originalGrowth.m_growTime;
                    growth.m_inheritTame = originalGrowth.m_inheritTame;
                    // A grown kit turns into the configured adult, not the wild hare.
                    growth.m_grownPrefab = adultPrefab;

                    Procreation procreation = adultPrefab.AddComponent<Procreation>();
                    Breeding.Configure(procreation, boarProcreation, kitPrefab);

                    // The adult takes the wild hare's slot, and the kit is appended so it is
                    // registered too.
                    prefabs[index] = adultPrefab;
                    prefabs.Add(kitPrefab);
                    log.LogInfo($"Hare prefabs registered. Breeding threshold: {procreation.m_maxCreatures} in {procreation.m_totalCheckRange:g} m.");
                }
                catch (Exception error)
                {
                    // Destroying the holder removes any partly built clones. The list itself stays
                    // unchanged, because its edits come last.
                    UnityEngine.Object.Destroy(factory);
                    log.LogError($"Could not configure hares: {error}");
                }
            }
        }

        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        private static class SpawnAdult
        {
            /// <summary>
            /// Redirects any spawn entry named Hare that is not yet the registered adult.
            /// </summary>
            private static void Prefix(ref SpawnSystem.SpawnData __0)
            {
                if (__0.m_prefab.name != HareName || !ZNetScene.instance)
                {
                    return;
                }
                GameObject adult = ZNetScene.instance.GetPrefab(HareName);
                // Nothing changes if the scene lacks the adult or the entry already uses it.
                if (!adult || adult == __0.m_prefab)
                {
                    return;
                }
                // Replaces the ref argument with Clone's result and changes only that result's
                // prefab.
                __0 = __0.Clone();
                __0.m_prefab = adult;
            }
        }

        [HarmonyPatch(typeof(ZSyncAnimation), "SetBool", typeof(int), typeof(bool))]
        private static class HareBoolAnimation
        {
            /// <summary>
            /// Hashes are computed once and compared with the parameter id passed to SetBool.
            /// </summary>
            private static readonly int Alert = Animator.StringToHash("alert");
            private static readonly int Sleeping = Animator.StringToHash("sleeping");

            private static bool Prefix(ZSyncAnimation __instance, int __0)
            {
                if (__0 != Alert && __0 != Sleeping)
                {
                    return true;
                }
                string name = Utils.GetPrefabName(__instance.gameObject);
                // Returning false skips the original SetBool, so alert and sleeping are never set
                // on hares or kits. Other objects and parameters pass through.
                return name != HareName && name != KitName;
            }
        }

        [HarmonyPatch(typeof(ZSyncAnimation), "SetTrigger", typeof(string))]
        private static class HareEatingAnimation
        {
            private static bool Prefix(ZSyncAnimation __instance, string __0)
            {
                // Skips the consume trigger for adult hares only, so kits and other creatures keep
                // it.
                return __0 != "consume" || Utils.GetPrefabName(__instance.gameObject) != HareName;
            }
        }
    }
}
