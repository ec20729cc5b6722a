/*
 * xUnit facts check each job of the plug-in, and each fact runs inside its own Host, which builds
 * the game's prefabs and destroys them at the end. A fact wakes a scene through Host.Wake and
 * makes creatures and carrots. It then drives whole 1 s frames with Host.Run or Host.Spawn and
 * reads back stub fields, hover text or Harmony's patch state. Private game members are reached
 * through HarmonyLib's AccessTools. The stub world, the console and Harmony's patches belong to
 * the whole process, so Host.cs turns off parallel test runs.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TameRabbits.Tests;

public sealed class JobTests
{
    private static readonly Vector3 Origin = new(0f, 0f, 0f);

    [Fact]
    public void LoadingPatchesAndDestroyingUnpatches()
    {
        using var host = new Host();
        // The plug-in's log source writes to the console, which Host has redirected into Log.
        Assert.Contains("TameRabbits 1.0.3 loaded", host.Log.ToString());
        Assert.True(Harmony.HasAnyPatches("fr.cylero.tamerabbits"));

        // The Plugin has been woken, so Destroy sends it OnDestroy, and the patches come off at
        // once.
        Object.Destroy(host.Manager);
        Assert.False(Harmony.HasAnyPatches("fr.cylero.tamerabbits"));
        // With no patch left, the scene keeps the list as given, and the first prefab is still the
        // host's own hare.
        Assert.Same(host.Hare, host.Wake().m_prefabs[0]);
    }

    [Fact]
    public void SceneWakeRegistersTameableAdultAndKit()
    {
        using var host = new Host();
        var prefabs = host.Wake().m_prefabs;

        // Registration puts the adult first, in place of the host's hare, and appends the kit at
        // the end.
        GameObject adult = prefabs[0], kit = prefabs.Last();
        Assert.NotSame(host.Hare, adult);
        Assert.Equal("Hare", adult.name);
        Assert.False(adult.activeInHierarchy);
        var tameable = adult.GetComponent<Tameable>();
        // Tameable's default is 30 s, so 600 s shows that the plug-in set it.
        Assert.Equal(600f, tameable.m_fedDuration);
        Assert.Equal("fx_creature_tamed", tameable.m_tamedEffect.m_effectPrefabs.Single().m_prefab.name);
        Assert.Equal("vfx_creature_soothed", tameable.m_sootheEffect.m_effectPrefabs.Single().m_prefab.name);
        Assert.NotNull(adult.GetComponent<HareFeeding>());
        var procreation = adult.GetComponent<Procreation>();
        // The count of 10 differs from the boar's 5, while the range of 15 m matches the boar's.
        Assert.Equal((10, 15f), (procreation.m_maxCreatures, procreation.m_totalCheckRange));
        Assert.Same(kit, procreation.m_offspring);

        Assert.Equal("TameRabbits_HareKit", kit.name);
        // Compared to three decimal places, because the scale is a float.
        Assert.Equal(0.65f, kit.transform.localScale.x, 3);
        // The host's hare has a CharacterDrop, but the kit lacks one.
        Assert.Null(kit.GetComponent<CharacterDrop>());
        var growup = kit.GetComponent<Growup>();
        // Both values match the host's piglet, not the Growup defaults.
        Assert.Equal((3000f, false), (growup.m_growTime, growup.m_inheritTame));
        Assert.Same(adult, growup.m_grownPrefab);
    }

    [Fact]
    public void RegistrationLeavesAnIncompleteOrRegisteredSceneAlone()
    {
        using var host = new Host();
        // Without a boar, a piglet or the effects, the list stays as given and a warning is
        // logged.
        Assert.Equal(new[] { host.Hare, host.Carrot }, host.Wake(host.Hare, host.Carrot).m_prefabs);
        Assert.Contains("[Warning: TameRabbits] Cannot configure hares", host.Log.ToString());

        // A list that already holds a prefab with the kit's name keeps the host's hare first and
        // gains no second kit.
        var prefabs = host.Wake(host.Hare, host.Boar, host.Carrot, host.Prefab("TameRabbits_HareKit")).m_prefabs;
        Assert.Same(host.Hare, prefabs[0]);
        Assert.Single(prefabs, prefab => prefab.name == "TameRabbits_HareKit");
    }

    [Fact]
    public void WildHareSpawnProducesTheAdult()
    {
        using var host = new Host();
        host.Wake();
        var data = new SpawnSystem.SpawnData { m_prefab = host.Hare };

        Assert.NotNull(host.Spawn(Origin, data).GetComponent<Tameable>());
        // The spawn produced a tameable creature, but the spawn data still refers to the host's
        // original hare.
        Assert.Same(host.Hare, data.m_prefab);
    }

    [Fact]
    public void IdleHungryHareEatsTheNearestCarrotInReach()
    {
        using var host = new Host();
        host.Wake();
        GameObject hare = host.Spawn(Origin);
        var tameable = hare.GetComponent<Tameable>();
        // The nearest stack holds 2 carrots at 3 m; the farther carrot is at 6 m, on the other
        // side.
        ItemDrop farther = host.Drop(new Vector3(-6f, 0f, 0f), 1), nearest = host.Drop(new Vector3(3f, 0f, 0f), 2);

        Host.Run(20, () => !tameable.IsHungry());
        Assert.False(tameable.IsHungry());
        // One carrot is gone from the nearest stack, leaving 1, and none is gone from the farther
        // one.
        Assert.Equal((1, 1), (nearest.m_itemData.m_stack, farther.m_itemData.m_stack));
        Assert.True((hare.transform.position - nearest.transform.position).sqrMagnitude <= 1f);

        // A fed hare no longer looks for food.
        Vector3 fedAt = hare.transform.position;
        // 30 more seconds is well within the 600 s fed duration, so the hare stays hungry-free and
        // still.
        Host.Run(30);
        Assert.Equal((1, 1), (nearest.m_itemData.m_stack, farther.m_itemData.m_stack));
        Assert.Equal(fedAt, hare.transform.position);
    }

    [Fact]
    public void CarrotBeyondTenMetresIsLeft()
    {
        using var host = new Host();
        host.Wake();
        GameObject hare = host.Spawn(Origin);
        // 10.5 m is just beyond the ten metres named by the test.
        ItemDrop far = host.Drop(new Vector3(10.5f, 0f, 0f), 1);

        Host.Run(10);
        Assert.True(hare.GetComponent<Tameable>().IsHungry());
        Assert.Equal(Origin, hare.transform.position);
        Assert.Equal(1, far.m_itemData.m_stack);
    }

    [Fact]
    public void FedHareIsTamedOverTime()
    {
        using var host = new Host();
        host.Wake();
        GameObject hare = host.Spawn(Origin);
        var tameable = hare.GetComponent<Tameable>();
        host.Drop(new Vector3(1f, 0f, 0f), 5);
        Assert.Equal("Hare (hungry)", tameable.GetHoverText());

        Host.Run(5, () => !tameable.IsHungry());
        Assert.StartsWith("Hare (fed", tameable.GetHoverText());
        // Each frame is 1 s, and the loop stops as soon as the hare is tamed.
        Host.Run(2400, () => hare.GetComponent<Character>().IsTamed());
        Assert.Equal("Hare (tamed)", tameable.GetHoverText());
    }

    [Fact]
    public void TamingClearsAHaresAlertAndStillTamesABoar()
    {
        using var host = new Host();
        host.Wake();
        GameObject hare = host.Spawn(Origin), boar = host.Make(host.Boar, Origin);
        var ai = hare.GetComponent<AnimalAI>();
        FieldInfo target = AccessTools.Field(typeof(AnimalAI), "m_target");
        // SetAlerted is private, so reflection sets the alert and the target as the game's
        // AnimalAI would.
        AccessTools.Method(typeof(AnimalAI), "SetAlerted").Invoke(ai, new object[] { true });
        target.SetValue(ai, boar.GetComponent<Character>());
        Assert.Equal("Hare (frightened)", hare.GetComponent<Tameable>().GetHoverText());

        Tame(hare);
        Assert.True(hare.GetComponent<Character>().IsTamed());
        Assert.False(ai.IsAlerted());
        // Taming has cleared the target that was set above.
        Assert.Null(target.GetValue(ai));

        Tame(boar);
        Assert.True(boar.GetComponent<Character>().IsTamed());
        Assert.False(boar.GetComponent<MonsterAI>().m_despawnInDay);
    }

    [Fact]
    public void HaresAndKitsSkipAlertSleepingAndAdultsConsume()
    {
        using var host = new Host();
        GameObject kit = host.Wake().m_prefabs.Last();
        int alert = Animator.StringToHash("alert"), sleeping = Animator.StringToHash("sleeping");
        // Select is lazy, so the creatures are made here, but the animation calls run only when
        // Assert.Equal enumerates kept.
        var kept = new[] { host.Spawn(Origin), host.Make(kit, Origin), host.Make(host.Boar, Origin) }.Select(creature =>
        {
            var animation = creature.GetComponent<ZSyncAnimation>();
            animation.SetBool(alert, true);
            animation.SetBool(sleeping, true);
            animation.SetTrigger("consume");
            return (animation.m_bools.Count, animation.m_triggers.Count);
        });

        // The hare keeps neither the bools nor the trigger, the kit keeps only the trigger, and
        // the boar keeps both bools and the trigger.
        Assert.Equal(new[] { (0, 0), (0, 1), (2, 1) }, kept);
    }

    /// <summary>
    /// Calls the private Tame directly, skipping TamingUpdate's checks on hunger, alert and elapsed
    /// time.
    /// </summary>
    private static void Tame(GameObject creature) =>
        AccessTools.Method(typeof(Tameable), "Tame").Invoke(creature.GetComponent<Tameable>(), null);
}
