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
    public sealed partial class Plugin : BaseUnityPlugin
    {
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
