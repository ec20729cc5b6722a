/*
 * Plain stand-in for the game that hosts the plug-in, which no registry serves: its types with the
 * names and member forms that the plug-in and the example use, and the plainest behaviour that
 * lets the plug-in's jobs run. Creatures here stand still when idle and every point is reachable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance = null!;
    public List<GameObject> m_prefabs = new();
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab) m_namedPrefabs[prefab.name] = prefab;
    }

    public GameObject? GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab = null!;

        public SpawnData Clone() => (SpawnData)MemberwiseClone();
    }

    public List<SpawnData> m_spawners = new();
    /// <summary>
    /// Stand-in only: what each spawn produced, so that the host can show it.
    /// </summary>
    public readonly List<GameObject> m_spawned = new();
    private int m_nextSpawner;

    // The plainest rule: each entry spawns once, at the spawn system's position.
    private void Update()
    {
        while (m_nextSpawner < m_spawners.Count) Spawn(m_spawners[m_nextSpawner++], transform.position);
    }

    private void Spawn(SpawnData critter, Vector3 spawnPoint)
    {
        GameObject spawned = Object.Instantiate(critter.m_prefab, null, false);
        spawned.transform.position = spawnPoint;
        m_spawned.Add(spawned);
    }
}

public class Character : MonoBehaviour
{
    private bool m_tamed;

    public void SetTamed(bool tamed) => m_tamed = tamed;

    public bool IsTamed() => m_tamed;
}

public class CharacterDrop : MonoBehaviour
{
}

public class BaseAI : MonoBehaviour
{
    public float m_walkSpeed = 2f;
    protected Character m_character = null!;
    protected ZSyncAnimation m_animator = null!;
    protected bool m_alerted;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_animator = GetComponent<ZSyncAnimation>();
    }

    public bool IsAlerted() => m_alerted;

    /// <summary>
    /// Gives true for any target in this stub, while the game's BaseAI checks for a navigation path
    /// to it.
    /// </summary>
    private bool HavePath(Vector3 target) => true;

    /// <summary>
    /// Steps toward the point and says whether it is now within distance of it.
    /// </summary>
    private bool MoveTo(float dt, Vector3 point, float distance, bool run)
    {
        Vector3 offset = point - transform.position;
        float left = (float)Math.Sqrt(offset.sqrMagnitude);
        if (left <= distance) return true;
        float step = Math.Min(m_walkSpeed * (run ? 2f : 1f) * dt, left - distance);
        transform.position += offset * (step / left);
        return left - step <= distance;
    }

    protected void IdleMovement(float dt)
    {
        // An idle creature stands still here.
    }
}

public class AnimalAI : BaseAI
{
    private static readonly int Alert = Animator.StringToHash("alert");
#pragma warning disable CS0169 // Set and cleared through reflection, as the plug-in does.
    private Character? m_target;
#pragma warning restore CS0169

    private void Update()
    {
        if (!IsAlerted()) IdleMovement(Time.deltaTime);
    }

    private void SetAlerted(bool alert)
    {
        m_alerted = alert;
        m_animator.SetBool(Alert, alert);
    }
}

public class MonsterAI : BaseAI
{
    public bool m_despawnInDay = true;
    public bool m_eventCreature;

    public void MakeTame()
    {
        m_character.SetTamed(true);
        m_alerted = false;
    }

    public void SetDespawnInDay(bool despawnInDay) => m_despawnInDay = despawnInDay;

    public void SetEventCreature(bool eventCreature) => m_eventCreature = eventCreature;
}

public class Tameable : MonoBehaviour
{
    private const float TamingUpdateInterval = 3f;

    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public EffectList m_tamedEffect = new();
    public EffectList m_sootheEffect = new();
    private Character m_character = null!;
    private MonsterAI m_monsterAI = null!;
    private float m_fedUntil;
    private float m_tamedFor;
    private float m_nextTamingUpdate;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
    }

    private void Update()
    {
        if (Time.time < m_nextTamingUpdate) return;
        m_nextTamingUpdate = Time.time + TamingUpdateInterval;
        TamingUpdate();
    }

    public bool IsHungry() => Time.time >= m_fedUntil;

    private void OnConsumedItem(ItemDrop item)
    {
        m_fedUntil = Time.time + m_fedDuration;
        m_sootheEffect.Create(transform.position);
    }

    private void TamingUpdate()
    {
        if (m_character.IsTamed() || IsHungry() || m_monsterAI.IsAlerted()) return;
        m_tamedFor += TamingUpdateInterval;
        if (m_tamedFor >= m_tamingTime) Tame();
    }

    private void Tame()
    {
        m_monsterAI.MakeTame();
        m_monsterAI.SetDespawnInDay(false);
        m_monsterAI.SetEventCreature(false);
        m_tamedEffect.Create(transform.position);
    }

    private string GetStatusString()
    {
        if (m_character.IsTamed()) return "tamed";
        if (m_monsterAI.IsAlerted()) return "frightened";
        return IsHungry() ? "hungry" : $"fed, {100 * m_tamedFor / m_tamingTime:0}% tamed";
    }

    public string GetHoverText() => $"{Utils.GetPrefabName(gameObject)} ({GetStatusString()})";
}

public class Procreation : MonoBehaviour
{
    public int m_maxCreatures = 4;
    public float m_totalCheckRange = 10f;
    public float m_partnerCheckRange = 3f;
    public float m_updateInterval = 10f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public int m_minOffspringLevel;
    public GameObject m_offspring = null!;
    public float m_spawnOffset = 2f;
    public float m_spawnOffsetMax;
    public bool m_spawnRandomDirection;
    public EffectList m_birthEffects = new();
    public EffectList m_loveEffects = new();
}

public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab = null!;
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
        }
    }

    public ItemData m_itemData = new();

    public bool RemoveOne()
    {
        if (m_itemData.m_stack <= 0) return false;
        if (--m_itemData.m_stack == 0) Object.Destroy(gameObject);
        return true;
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>
    /// True for any view that is not destroyed in this stub, while the game's ZNetView also needs a
    /// network object attached.
    /// </summary>
    public bool IsValid() => this;
}

public class ZSyncAnimation : MonoBehaviour
{
    /// <summary>
    /// Stand-in only: what the animation was given, so that it can be read back.
    /// </summary>
    public readonly Dictionary<int, bool> m_bools = new();
    public readonly List<string> m_triggers = new();

    public void SetBool(int hash, bool value) => m_bools[hash] = value;

    public void SetTrigger(string name) => m_triggers.Add(name);
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab = null!;
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    public void Create(Vector3 position)
    {
        foreach (EffectData effect in m_effectPrefabs)
            Object.Instantiate(effect.m_prefab, null, false).transform.position = position;
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }
}
