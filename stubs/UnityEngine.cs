/*
 * Plain stand-in for the Unity engine, which no registry serves: only the members that the plug-in,
 * the game's stand-ins and the example call. Objects live in one static world; Awake, Update and
 * OnDestroy are sent as the engine sends them, and Time.Advance runs one frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute
{
}

public class Object
{
    private bool destroyed;

    public string name { get; set; } = "";

    public static implicit operator bool(Object? value) => value is not null && !value.destroyed;

    /// <summary>
    /// Copies the object, its components and their serialized fields, then wakes the copy if it
    /// is active.
    /// </summary>
    public static GameObject Instantiate(GameObject original, Transform? parent, bool worldPositionStays)
    {
        var copy = new GameObject(original.name + "(Clone)") { layer = original.layer };
        copy.activeSelf = original.activeSelf;
        copy.transform.position = original.transform.position;
        copy.transform.localScale = original.transform.localScale;
        // Only the original's own components are copied; its child objects are not cloned, unlike
        // Unity, which copies the whole hierarchy.
        foreach (Component component in original.Components.Where(c => c is not Transform))
            CopyFields(component, copy.Add(component.GetType()));
        // Parenting wakes the copy when it lands active in the hierarchy.
        copy.transform.SetParent(parent, worldPositionStays);
        return copy;
    }

    /// <summary>
    /// Destruction happens at once in this stub, so the object tests false and loses its components
    /// right away, unlike Unity, which delays it until after the current Update loop.
    /// </summary>
    public static void Destroy(Object target)
    {
        if (!target) return;
        if (target is GameObject gameObject)
        {
            foreach (Transform child in gameObject.transform.Children.ToList()) Destroy(child.gameObject);
            foreach (Component component in gameObject.Components.ToList()) Destroy(component);
            gameObject.transform.SetParent(null, false);
            GameObject.Live.Remove(gameObject);
        }
        else if (target is Component component)
        {
            if (component is MonoBehaviour { Awoken: true } behaviour) behaviour.Send("OnDestroy");
            component.gameObject.Components.Remove(component);
        }
        target.destroyed = true;
    }

    public static void DestroyImmediate(Object target) => Destroy(target);

    /// <summary>
    /// Unity copies public and [SerializeField] fields; engine objects stay shared references and
    /// plain serializable data is copied so that clones share none.
    /// </summary>
    private static void CopyFields(object from, object to)
    {
        for (Type? type = from.GetType(); type != null && type != typeof(Object); type = type.BaseType)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                        BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if ((field.IsPublic || field.IsDefined(typeof(SerializeField))) && !field.IsNotSerialized &&
                    !field.IsInitOnly)
                    field.SetValue(to, CopyValue(field.GetValue(from)));
            }
        }
    }

    private static object? CopyValue(object? value)
    {
        if (value is null or Object or string || value.GetType().IsValueType) return value;
        if (value is Array array)
        {
            var copy = (Array)array.Clone();
            for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(array.GetValue(i)), i);
            return copy;
        }
        if (!value.GetType().IsSerializable) return value;
        object data = Activator.CreateInstance(value.GetType());
        CopyFields(value, data);
        return data;
    }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> Live = new();
    internal readonly List<Component> Components = new();

    public GameObject(string name)
    {
        this.name = name;
        transform = (Transform)Add(typeof(Transform));
        Live.Add(this);
    }

    public int layer { get; set; }
    public Transform transform { get; }
    public bool activeSelf { get; internal set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        activeSelf = value;
        Wake();
    }

    public T AddComponent<T>() where T : Component
    {
        var component = (T)Add(typeof(T));
        Wake();
        return component;
    }

    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault()!;

    public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component is not null;
    }

    internal Component Add(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        Components.Add(component);
        return component;
    }

    /// <summary>
    /// Sends Awake once to each behaviour that has become active in the hierarchy, children included.
    /// </summary>
    internal void Wake()
    {
        if (!activeInHierarchy) return;
        foreach (MonoBehaviour behaviour in Components.OfType<MonoBehaviour>().Where(b => !b.Awoken).ToList())
        {
            behaviour.Awoken = true;
            behaviour.Send("Awake");
        }
        foreach (Transform child in transform.Children.ToList()) child.gameObject.Wake();
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
}

public sealed class Transform : Component
{
    internal readonly List<Transform> Children = new();

    public Transform? parent { get; private set; }
    public Vector3 position { get; set; }
    public Vector3 localScale { get; set; } = new(1f, 1f, 1f);

    /// <summary>
    /// worldPositionStays is ignored, and position is a single world position that does not follow
    /// the parent, unlike Unity, where moving a parent moves its children.
    /// </summary>
    public void SetParent(Transform? newParent, bool worldPositionStays)
    {
        parent?.Children.Remove(this);
        parent = newParent;
        newParent?.Children.Add(this);
        gameObject.Wake();
    }
}

public class Behaviour : Component
{
}

public class MonoBehaviour : Behaviour
{
    internal bool Awoken;

    /// <summary>
    /// Calls the named message method, private ones included, as the engine does.
    /// </summary>
    internal void Send(string message)
    {
        for (Type? type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
        {
            MethodInfo? method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (method == null) continue;
            method.Invoke(this, null);
            return;
        }
    }
}

public class Collider : Component
{
    public Rigidbody attachedRigidbody => GetComponent<Rigidbody>();
}

public class Rigidbody : Component
{
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public float sqrMagnitude => x * x + y * y + z * z;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

    public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
}

public static class Physics
{
    /// <summary>
    /// An object counts if its transform position lies within the radius, and then all of its
    /// colliders are returned; Unity tests each collider's shape instead.
    /// </summary>
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
        GameObject.Live.Where(o => o.activeInHierarchy && (layerMask & (1 << o.layer)) != 0 &&
                                   (o.transform.position - position).sqrMagnitude <= radius * radius)
            .SelectMany(o => o.Components.OfType<Collider>()).ToArray();
}

public static class LayerMask
{
    // The game's layer names that the plug-in and the example use, at their index.
    private static readonly string[] Layers = { "Default", "character", "item" };

    public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);

    public static int GetMask(params string[] layerNames) =>
        layerNames.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
}

public static class Time
{
    public static float time { get; private set; }
    public static float deltaTime { get; private set; }

    /// <summary>
    /// Stand-in only: runs one frame, moving time on by deltaTime and sending Update to every
    /// active behaviour.
    /// </summary>
    public static void Advance(float frameTime)
    {
        deltaTime = frameTime;
        time += frameTime;
        foreach (MonoBehaviour behaviour in GameObject.Live.Where(o => o.activeInHierarchy)
                     .SelectMany(o => o.Components.OfType<MonoBehaviour>()).ToList())
            if (behaviour && behaviour.Awoken) behaviour.Send("Update");
    }
}

public static class Animator
{
    /// <summary>
    /// Uses string.GetHashCode, which on modern .NET can differ from one process to the next,
    /// unlike Unity's hash, which is the same on every run.
    /// </summary>
    public static int StringToHash(string name) => name.GetHashCode();
}
