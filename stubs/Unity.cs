/*
 * Stand-in for the Unity engine: objects, components, a transform tree, behaviours that get Awake,
 * Update and OnDestroy by name, and real time. No rendering; UpdateAll is the host's frame.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    bool destroyed;
    public string name;

    // False for null and for a destroyed object, as Unity does.
    public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }

    public static void Destroy(Object o)
    {
        if (!o) return;
        o.destroyed = true;
        if (o is GameObject go) foreach (var c in go.components.ToArray()) Destroy(c);
        if (!(o is MonoBehaviour b)) return;
        MonoBehaviour.live.Remove(b);
        b.SendMessage("OnDestroy");
    }
}

public class GameObject : Object
{
    internal readonly List<Component> components = new List<Component>();
    public Transform transform { get; }

    public GameObject(string name = "")
    {
        this.name = name;
        transform = AddComponent<Transform>();
    }

    public T GetComponent<T>() where T : Component { return (T)components.Find(c => c is T && c); }

    // Creates the component; a behaviour is awakened at once.
    public T AddComponent<T>() where T : Component, new()
    {
        var c = new T { gameObject = this };
        components.Add(c);
        if (c is MonoBehaviour b)
        {
            MonoBehaviour.live.Add(b);
            b.SendMessage("Awake");
        }
        return c;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform { get { return gameObject.transform; } }

    public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }

    // Calls the method of that name, public or not, when the component has one.
    public void SendMessage(string methodName)
    {
        GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null)?.Invoke(this, null);
    }
}

public class Transform : Component
{
    readonly List<Transform> children = new List<Transform>();

    public void SetParent(Transform parent) { parent.children.Add(this); }

    public Transform Find(string n) { return children.Find(t => t.gameObject.name == n); }
}

public class RectTransform : Transform
{
    public Vector2 sizeDelta;
}

public class MonoBehaviour : Component
{
    internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

    // One frame: every live behaviour's Update.
    public static void UpdateAll()
    {
        foreach (var b in live.ToArray()) if (b) b.SendMessage("Update");
    }
}

public static class Time
{
    static readonly Stopwatch clock = Stopwatch.StartNew();
    public static float unscaledTime { get { return (float)clock.Elapsed.TotalSeconds; } }
}

public static class Mathf
{
    public static int Clamp(int value, int min, int max) { return System.Math.Max(min, System.Math.Min(max, value)); }
}

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
}

public enum KeyCode
{
    None, Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Minus, Equals,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
}
