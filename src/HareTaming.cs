/*
 * Rewrites the IL of Tameable's TamingUpdate, Tame and GetStatusString so they work for hares.
 * Each read of Tameable.m_monsterAI becomes a call to GetTamingAI. Calls to three MonsterAI
 * methods become calls to static helpers that take a BaseAI: these forward to MonsterAI as before,
 * or handle an AnimalAI themselves.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TameRabbits;

/// <summary>
/// Tameable's taming code works through its MonsterAI field. Hares use AnimalAI, so
/// those uses are redirected to helpers that also accept an AnimalAI.
/// </summary>
[HarmonyPatch]
internal static class HareTaming
{
    private static readonly AccessTools.FieldRef<Tameable, MonsterAI?> MonsterAIField =
        AccessTools.FieldRefAccess<Tameable, MonsterAI?>("m_monsterAI");
    private static readonly AccessTools.FieldRef<AnimalAI, Character?> AnimalTarget =
        AccessTools.FieldRefAccess<AnimalAI, Character?>("m_target");
    private static readonly Action<AnimalAI, bool> SetAnimalAlerted =
        AccessTools.MethodDelegate<Action<AnimalAI, bool>>(AccessTools.Method(typeof(AnimalAI), "SetAlerted"));

    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Tameable), "TamingUpdate");
        yield return AccessTools.Method(typeof(Tameable), "Tame");
        yield return AccessTools.Method(typeof(Tameable), "GetStatusString");
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var replacements = new Dictionary<MemberInfo, MethodInfo>
        {
            [AccessTools.Field(typeof(Tameable), "m_monsterAI")] =
                AccessTools.Method(typeof(HareTaming), nameof(GetTamingAI)),
            [AccessTools.Method(typeof(MonsterAI), nameof(MonsterAI.MakeTame))] =
                AccessTools.Method(typeof(HareTaming), nameof(MakeTame)),
            [AccessTools.Method(typeof(MonsterAI), nameof(MonsterAI.SetDespawnInDay))] =
                AccessTools.Method(typeof(HareTaming), nameof(SetDespawnInDay)),
            [AccessTools.Method(typeof(MonsterAI), nameof(MonsterAI.SetEventCreature))] =
                AccessTools.Method(typeof(HareTaming), nameof(SetEventCreature)),
        };
        foreach (CodeInstruction instruction in instructions)
        {
            // The stack shapes match. A field load pops a Tameable and pushes the AI, just as
            // GetTamingAI(Tameable) does. An instance call pops the receiver and its arguments in
            // the order the static helpers take them. So replacing the operand and forcing
            // OpCodes.Call is enough, and every other instruction passes through unchanged.
            if (instruction.operand is MemberInfo member &&
                replacements.TryGetValue(member, out MethodInfo replacement))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
            }
            yield return instruction;
        }
    }

    /// <summary>
    /// A HareFeeding component marks the creature as a hare, whose AnimalAI is returned; anything
    /// else gets the stored m_monsterAI value.
    /// </summary>
    private static BaseAI? GetTamingAI(Tameable tameable)
    {
        return tameable.TryGetComponent(out HareFeeding _) ?
            tameable.GetComponent<AnimalAI>() : MonsterAIField(tameable);
    }

    private static void MakeTame(BaseAI ai)
    {
        if (ai is MonsterAI monster)
            monster.MakeTame();
        else
        {
            // Anything other than a MonsterAI is expected to be the AnimalAI from GetTamingAI.
            // Taming it marks the character tamed, clears the alert and drops its current target.
            AnimalAI animal = (AnimalAI)ai;
            animal.GetComponent<Character>().SetTamed(true);
            SetAnimalAlerted(animal, false);
            AnimalTarget(animal) = null;
        }
    }

    /// <summary>
    /// Hares have no counterpart for this setting, so for them the call does nothing;
    /// SetEventCreature behaves the same way.
    /// </summary>
    private static void SetDespawnInDay(BaseAI ai, bool value)
    {
        if (ai is MonsterAI monster) monster.SetDespawnInDay(value);
    }

    private static void SetEventCreature(BaseAI ai, bool value)
    {
        if (ai is MonsterAI monster) monster.SetEventCreature(value);
    }
}
