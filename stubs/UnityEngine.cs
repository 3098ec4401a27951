// Stand-in for the game engine (UnityEngine): plain objects, components and transforms, nothing drawn.
// AddComponent sends Awake and Destroy sends OnDestroy, found by reflection as the engine does; a
// destroyed object compares equal to null. Everything is active.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;

    public static float Distance(Vector3 a, Vector3 b) =>
        MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
}

public class Object
{
    private bool destroyed;

    public static void Destroy(Object obj)
    {
        obj.destroyed = true;
        if (obj is GameObject gameObject) gameObject.components.ForEach(Destroy);
        else obj.Send("OnDestroy");
    }

    internal void Send(string message) =>
        GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

    private static bool Gone(Object obj) => obj is null || obj.destroyed;
    public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object obj && this == obj;
    public override int GetHashCode() => base.GetHashCode();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();

    public GameObject() => transform = new Transform { gameObject = this };

    public Transform transform { get; }

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        components.Add(component);
        component.Send("Awake");
        return component;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T GetComponentInParent<T>() where T : Component
    {
        for (var node = transform; node != null; node = node.parent)
            if (node.gameObject.components.OfType<T>().FirstOrDefault() is { } found) return found;
        return null;
    }

    public T GetComponentInChildren<T>(bool includeInactive) where T : Component => InChildren<T>(transform);

    private static T InChildren<T>(Transform node) where T : Component =>
        node.gameObject.components.OfType<T>().FirstOrDefault() ?? node.children.Select(InChildren<T>).FirstOrDefault(found => found is not null);
}

public class MonoBehaviour : Component { }

public sealed class Transform
{
    internal readonly List<Transform> children = new();
    private Transform parentNode;

    public GameObject gameObject { get; internal init; }
    public Vector3 position { get; set; }

    public Transform parent
    {
        get => parentNode;
        set
        {
            parentNode?.children.Remove(this);
            parentNode = value;
            value?.children.Add(this);
        }
    }
}
