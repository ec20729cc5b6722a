/*
 * Lets hares eat while idle. A Harmony prefix on BaseAI.IdleMovement passes each idle tick of an
 * AnimalAI that carries this component to TryFeed. TryFeed rescans for matching items at most once
 * every two seconds, walks toward the nearest reachable one, and reports an eaten item to the
 * Tameable. SetFood must supply the item name before any search can match, and the chosen item is
 * kept between ticks until it is eaten or the next scan replaces it.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace TameRabbits;

/// <summary>
/// Lets an idle, hungry hare look for its food item nearby, walk to it and eat it,
/// which feeds the Tameable component.
/// </summary>
internal sealed class HareFeeding : MonoBehaviour
{
    private const float SearchRange = 10f;
    private const float EatRange = 1f;
    private const float SearchInterval = 2f;

    [SerializeField] private string? foodName;
    private Tameable? tameable;
    private ItemDrop? food;
    private ZNetView? foodView;
    private float nextSearch;

    /// <summary>
    /// These private BaseAI and Tameable methods are bound once through reflection as delegates
    /// that take the instance as their first argument.
    /// </summary>
    private static readonly Func<BaseAI, Vector3, bool> HavePath = AccessTools.MethodDelegate<Func<BaseAI, Vector3, bool>>(
        AccessTools.Method(typeof(BaseAI), "HavePath"));
    private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
        AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
            AccessTools.Method(typeof(BaseAI), "MoveTo"));
    private static readonly Action<Tameable, ItemDrop> OnConsumedItem =
        AccessTools.MethodDelegate<Action<Tameable, ItemDrop>>(
            AccessTools.Method(typeof(Tameable), "OnConsumedItem"));

    internal void SetFood(ItemDrop carrot)
    {
        foodName = carrot.m_itemData.m_shared.m_name;
    }

    private void Awake()
    {
        tameable = GetComponent<Tameable>();
    }

    private bool TryFeed(AnimalAI ai, float dt)
    {
        // Returning false lets the original idle movement run, so alerted or fed hares behave as
        // usual.
        if (ai.IsAlerted() || !tameable!.IsHungry()) return false;
        if (Time.time >= nextSearch)
        {
            nextSearch = Time.time + SearchInterval;
            FindFood(ai);
        }
        // With no valid target, the hare also falls back to normal idle movement.
        if (!food || !foodView || !foodView.IsValid()) return false;
        if (MoveTo(ai, dt, food.transform.position, EatRange, false) && food.RemoveOne())
        {
            OnConsumedItem(tameable, food);
            food = null;
            foodView = null;
        }
        // This returns true whenever a target exists, even while the hare is still walking, so the
        // prefix suppresses the game's own idle wandering.
        return true;
    }

    private void FindFood(AnimalAI ai)
    {
        food = null;
        foodView = null;
        Vector3 origin = transform.position;
        // Distances are compared squared, and 100 matches the 10 m search radius. An item 6 m away
        // scores 36, so a later item 8 m away (64) is skipped, while an equal distance replaces
        // the earlier pick.
        float best = 100f;
        foreach (Collider collider in Physics.OverlapSphere(origin, SearchRange, LayerMask.GetMask("item")))
        {
            Rigidbody? body = collider.attachedRigidbody;
            if (!body || !body.TryGetComponent(out ItemDrop item) ||
                item.m_itemData.m_shared.m_name != foodName ||
                !item.TryGetComponent(out ZNetView view) || !view.IsValid()) continue;
            Vector3 candidatePosition = item.transform.position;
            float distance = (candidatePosition - origin).sqrMagnitude;
            if (distance > best || !HavePath(ai, candidatePosition)) continue;
            food = item;
            foodView = view;
            best = distance;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
    private static class FeedWhileIdle
    {
        /// <summary>
        /// __0 is the frame time handed to IdleMovement, and returning false skips the original
        /// method.
        /// </summary>
        private static bool Prefix(BaseAI __instance, float __0)
        {
            return __instance is not AnimalAI ai ||
                   !ai.TryGetComponent(out HareFeeding feeding) ||
                   !feeding.TryFeed(ai, __0);
        }
    }
}
